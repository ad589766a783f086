using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqp Connected event.</summary>
	public class AmqpConnectedEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The status code: 0 when the connection succeeded, otherwise the error code.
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
