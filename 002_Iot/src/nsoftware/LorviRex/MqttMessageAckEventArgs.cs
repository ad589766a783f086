using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the MQTT MessageAck event.</summary>
	public class MqttMessageAckEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The packet id of the message.
		/// </summary>
		public int PacketId {
			get { return _PacketId; }
		}
		internal int _PacketId = 0;

		/// <summary>
		/// 0 for an outgoing message, 1 for an incoming one.
		/// </summary>
		public int Direction {
			get { return _Direction; }
		}
		internal int _Direction = 0;

		/// <summary>
		/// The index of the message in OutgoingMessages or IncomingMessages.
		/// </summary>
		public int Index {
			get { return _Index; }
		}
		internal int _Index = 0;
	}
}
