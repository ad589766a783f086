using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP MessageIn event.</summary>
	public class StompMessageInEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The message-id header of the message.
		/// </summary>
		public string MessageId {
			get { return _MessageId; }
		}
		internal string _MessageId = null;

		/// <summary>
		/// The id of the subscription the message arrived on.
		/// </summary>
		public string SubscriptionId {
			get { return _SubscriptionId; }
		}
		internal string _SubscriptionId = null;

		/// <summary>
		/// The destination of the message.
		/// </summary>
		public string Destination {
			get { return _Destination; }
		}
		internal string _Destination = null;

		/// <summary>
		/// The message body.
		/// </summary>
		public string Data {
			// Decodes the raw bytes with Charset on every read.
			get { return _DataB == null ? null : System.Text.Encoding.GetEncoding(string.IsNullOrEmpty(Charset) ? "UTF-8" : Charset).GetString(_DataB); }
		}
		internal byte[] _DataB = null;

		/// <summary>
		/// The message body, as bytes.
		/// </summary>
		public byte[] DataB {
			get { return _DataB; }
		}

		/// <summary>
		/// The content type of the message.
		/// </summary>
		public string ContentType {
			get { return _ContentType; }
		}
		internal string _ContentType = null;

		/// <summary>
		/// True acknowledges the message, false sends a NACK (client acknowledgement only).
		/// </summary>
		public bool Ack {
			get { return _Ack; }
			set { _Ack = value; }
		}
		internal bool _Ack = false;
	}
}
