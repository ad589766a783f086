using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP Unsubscribed event.</summary>
	public class StompUnsubscribedEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The id of the removed subscription.
		/// </summary>
		public string Id {
			get { return _Id; }
		}
		internal string _Id = null;

		/// <summary>
		/// The destination of the removed subscription.
		/// </summary>
		public string Destination {
			get { return _Destination; }
		}
		internal string _Destination = null;
	}
}
