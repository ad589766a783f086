using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqp MessageOut event.</summary>
	public class AmqpMessageOutEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The session name.
		/// </summary>
		public string SessionName {
			get { return _SessionName; }
		}
		internal string _SessionName = null;

		/// <summary>
		/// The session index.
		/// </summary>
		public int SessionIndex {
			get { return _SessionIndex; }
		}
		internal int _SessionIndex = 0;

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

		/// <summary>
		/// The message ID.
		/// </summary>
		public string MessageId {
			get { return _MessageId; }
		}
		internal string _MessageId = null;
	}
}
