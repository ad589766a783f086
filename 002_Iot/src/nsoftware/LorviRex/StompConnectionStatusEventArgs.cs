using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP ConnectionStatus event.</summary>
	public class StompConnectionStatusEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The connection event that occurred.
		/// </summary>
		public string ConnectionEvent {
			get { return _ConnectionEvent; }
		}
		internal string _ConnectionEvent = null;

		/// <summary>
		/// The status code of the event.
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
