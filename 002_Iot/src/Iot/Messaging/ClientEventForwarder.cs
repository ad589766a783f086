/*
 * Adapts a WebSocket session for an MqttClient by handing every session callback straight to the
 * owning client, and received frames to its byte parser. The session is configured for the mqtt
 * subprotocol as it is built. The silent flag is set only while DisconnectSilently runs, and it
 * suppresses both the disconnection report and any data that arrives during that close.
 */
namespace Iot.Messaging {
	internal sealed class ClientEventForwarder : WebSocketSession {

		internal static char[] Delimiters;

		private MqttClient client = null;
		private bool silent = false;

		/**
		 * The constructor.
		 */
		public ClientEventForwarder(MqttClient owner) : base(null, owner.syncRoot) {
			client = owner;
			Initialize();
		}

		public void DisconnectSilently() {
			silent = true;
			try {
				// The finally block clears the flag even if Disconnect throws, so later
				// disconnections and data are forwarded again.
				this.Disconnect();
			} finally {
				silent = false;
			}
		}

		public override void OnConnected(int code, string description) {
			client.OnConnected(code, description);
		}

		public override void OnDisconnected(int code, string description) {
			base.OnDisconnected(code, description);
			// While the client closes the session itself, it reports the disconnection.
			if (!silent)
				client.OnDisconnected(code, description);
		}

		public override void OnError(int code, string description) {
			client.OnError(code, description);
		}

		public override void OnReadyToSend() {
			client.OnReadyToSend();
		}

		public override void FireSSLStatus(string message) {
			client.FireSSLStatus(message);
		}

		public override void NotifyMessage(int frameType, byte[] data, bool last) {
			// Frames are handed on with their last flag so the client can tell where a message
			// ends; data arriving while silent is dropped.
			if (!silent)
				client.ProcessReceivedBytes(data, last);
		}

		public override void OnConnectionStatus(string text, int code, string info, string detail) {
			client.OnConnectionStatus(text, code, info, detail);
		}

		public override void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
			client.FireSSLServerAuthentication(certEncoded, certSubject, certIssuer, status, accept);
		}

		private void Initialize() {
			this.SetSubProtocol("mqtt");
			SetFrameType(2);
		}
	}
}
