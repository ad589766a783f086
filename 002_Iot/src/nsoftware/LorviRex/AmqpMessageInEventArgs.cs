using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqp MessageIn event.</summary>
	public class AmqpMessageInEventArgs : EventArgs {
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

		/// <summary>
		/// The outcome to settle the message with: 0 accepted (default), 1 rejected, 2 released, 3 modified.
		/// </summary>
		public int State {
			get { return _State; }
			set { _State = value; }
		}
		internal int _State = 0;
	}
}
