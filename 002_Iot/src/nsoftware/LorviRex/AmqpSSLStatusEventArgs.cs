using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the AMQPServer SSLStatus event.</summary>
	public class AmqpSSLStatusEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The status message from the host.
		/// </summary>
		public string Message {
			// Read-only for handlers, and null until the component sets it.
			get { return _Message; }
		}
		internal string _Message = null;
	}
}
