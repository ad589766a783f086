using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP Error event.</summary>
	public class StompErrorEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The error code.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}
		internal int _ErrorCode = 0;

		/// <summary>
		/// The description of the error.
		/// </summary>
		public string Description {
			get { return _Description; }
		}
		internal string _Description = null;

		/// <summary>
		/// The body of the ERROR frame, if any.
		/// </summary>
		public string Data {
			// Decodes the raw bytes with Charset on every read.
			get { return _DataB == null ? null : System.Text.Encoding.GetEncoding(string.IsNullOrEmpty(Charset) ? "UTF-8" : Charset).GetString(_DataB); }
		}
		internal byte[] _DataB = null;

		/// <summary>
		/// The body of the ERROR frame, if any, as bytes.
		/// </summary>
		public byte[] DataB {
			get { return _DataB; }
		}
	}
}
