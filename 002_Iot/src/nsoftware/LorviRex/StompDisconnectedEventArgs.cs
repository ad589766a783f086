using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP Disconnected event.</summary>
	public class StompDisconnectedEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The status code: 0 for a normal close.
		/// </summary>
		public int StatusCode {
			get { return _StatusCode; }
		}
		internal int _StatusCode = 0;

		/// <summary>
		/// The description of the status code.
		/// </summary>
		public string Description {
			get { return _Description; }
		}
		internal string _Description = null;
	}
}
