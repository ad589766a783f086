using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP Subscribed event.</summary>
	public class StompSubscribedEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The id of the new subscription.
		/// </summary>
		public string Id {
			get { return _Id; }
		}
		internal string _Id = null;

		/// <summary>
		/// The subscribed destination.
		/// </summary>
		public string Destination {
			get { return _Destination; }
		}
		internal string _Destination = null;

		/// <summary>
		/// Whether messages on the subscription need acknowledgement.
		/// </summary>
		public bool RequireAcks {
			get { return _RequireAcks; }
		}
		internal bool _RequireAcks = false;
	}
}
