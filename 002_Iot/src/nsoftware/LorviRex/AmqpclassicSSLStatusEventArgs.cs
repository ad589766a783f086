using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqpclassic SSLStatus event.</summary>
	public class AmqpclassicSSLStatusEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The status message.
		/// </summary>
		public string Message {
			get { return _Message; }
		}
		internal string _Message = null;
	}
}
