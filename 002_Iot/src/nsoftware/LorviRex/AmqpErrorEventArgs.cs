using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqp Error event.</summary>
	public class AmqpErrorEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The error code.
		/// </summary>
		public int ErrorCode {
			get { return _ErrorCode; }
		}
		internal int _ErrorCode = 0;

		/// <summary>
		/// The text of the error.
		/// </summary>
		public string Description {
			get { return _Description; }
		}
		internal string _Description = null;
	}
}
