using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqp LinkReadyToSend event.</summary>
	public class AmqpLinkReadyToSendEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The link name.
		/// </summary>
		public string LinkName {
			get { return _LinkName; }
		}
		internal string _LinkName = null;

		/// <summary>
		/// The link index.
		/// </summary>
		public int LinkIndex {
			get { return _LinkIndex; }
		}
		internal int _LinkIndex = 0;
	}
}
