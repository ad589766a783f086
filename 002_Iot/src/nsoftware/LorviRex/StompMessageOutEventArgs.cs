using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP MessageOut event.</summary>
	public class StompMessageOutEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The destination the message was sent to.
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
	}
}
