using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqp ConnectionStatus event.</summary>
	public class AmqpConnectionStatusEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The kind of change in the connection state.
		/// </summary>
		public string ConnectionEvent {
			get { return _ConnectionEvent; }
		}
		internal string _ConnectionEvent = null;

		/// <summary>
		/// The status code: 0 for success, otherwise the error code.
		/// </summary>
		public int StatusCode {
			get { return _StatusCode; }
		}
		internal int _StatusCode = 0;

		/// <summary>
		/// The text of the status code.
		/// </summary>
		public string Description {
			get { return _Description; }
		}
		internal string _Description = null;
	}
}
