using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the MQTT MessageIn event.</summary>
	public class MqttMessageInEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The packet id of the message (-1 for QoS 0).
		/// </summary>
		public int PacketId {
			get { return _PacketId; }
		}
		internal int _PacketId = 0;

		/// <summary>
		/// The topic of the message.
		/// </summary>
		public string Topic {
			get { return _Topic; }
		}
		internal string _Topic = null;

		/// <summary>
		/// The QoS of the message.
		/// </summary>
		public int QOS {
			get { return _QOS; }
		}
		internal int _QOS = 0;

		/// <summary>
		/// The message payload.
		/// </summary>
		public string Message {
			// Decodes the raw bytes with Charset on every read.
			get { return _MessageB == null ? null : System.Text.Encoding.GetEncoding(string.IsNullOrEmpty(Charset) ? "UTF-8" : Charset).GetString(_MessageB); }
		}
		internal byte[] _MessageB = null;

		/// <summary>
		/// The message payload, as bytes.
		/// </summary>
		public byte[] MessageB {
			get { return _MessageB; }
		}

		/// <summary>
		/// Whether the message was a retained one.
		/// </summary>
		public bool Retained {
			get { return _Retained; }
		}
		internal bool _Retained = false;

		/// <summary>
		/// Whether the message was marked as a redelivery.
		/// </summary>
		public bool Duplicate {
			get { return _Duplicate; }
		}
		internal bool _Duplicate = false;
	}
}
