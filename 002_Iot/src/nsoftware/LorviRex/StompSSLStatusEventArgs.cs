using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP SSLStatus event.</summary>
	public class StompSSLStatusEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The status message from the host.
		/// </summary>
		public string Message {
			get { return _Message; }
		}
		internal string _Message = null;
	}
}
