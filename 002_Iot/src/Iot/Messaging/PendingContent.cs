namespace Iot.Messaging {
	/// <summary>
	/// One AMQP 0-9-1 frame by its frame type: 1 method, 2 content header bytes, 3 content body
	/// bytes, 4 or 8 heartbeat, 0 when made with no arguments.
	/// </summary>
	internal sealed class PendingContent : PacketBase {
		int frameType=0;
		int channelId = 0;
		int payloadSize = 0;
		MethodArguments method = null;
		byte[] headerBytes =null;
		byte[] bodyBytes = null;

		public PendingContent() {}

		public PendingContent(int channelId, MethodArguments method) {
			this.channelId = channelId;
			frameType=1;
			this.method = method;
		}

		public bool IsMethodFrame() {
			return frameType == 1;
		}

		public bool IsHeaderFrame() {
			return frameType == 2;
		}

		public bool IsBodyFrame() {
			return frameType == 3;
		}
		public bool IsHeartbeat() {
			return frameType == 4 || frameType == 8;
		}
		public int GetChannelId() {
			return channelId;
		}

		public void SetChannelId(int id) {
			channelId = id;
		}

		public int GetFrameType() {
			return frameType;
		}

		/// <summary>
		/// Writes the frame type directly, so the Is checks follow any value set here, including ones
		/// outside 0 to 8.
		/// </summary>
		public void SetFrameType(int value) {
			frameType = value;
		}

		public int GetPayloadSize() {
		return payloadSize;
	}

		public void SetPayloadSize(int size) {
			payloadSize = size;
		}

		public void SetMethod(MethodArguments method) {
			frameType = 1;
			this.method = method;
		}

		public MethodArguments GetMethod() {
			return method;
		}

		/// <summary>
		/// true selects 8 and false 4; IsHeartbeat treats both as heartbeats.
		/// </summary>
		public void SetHeartbeat(bool rabbitMqCompatible) {
			frameType = rabbitMqCompatible ? 8 : 4;
		}

		/// <summary>
		/// Setting bytes only moves the frame type; the method or header stored earlier stay in
		/// their fields.
		/// </summary>
		public void SetHeaderBytes(byte[] data) {
			frameType = 2;
			headerBytes = data;
		}

		public byte[] GetHeaderBytes() {
			return headerBytes;
		}

		public void SetBodyBytes(byte[] data) {
			frameType = 3;
			bodyBytes = data;
		}

		public byte[] GetBodyBytes() {
			return bodyBytes;
		}
	} //class
} // namespace
