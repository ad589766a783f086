using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the AMQPServer MessageOutcome event.</summary>
	public class AmqpMessageOutcomeEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The session name.
		/// </summary>
		public string SessionName {
			get { return _SessionName; }
		}
		/// <summary>
		/// Backing fields are internal so only this assembly fills them, while handlers get
		/// read-only properties.
		/// </summary>
		internal string _SessionName = null;

		/// <summary>
		/// The session index.
		/// </summary>
		public int SessionIndex {
			get { return _SessionIndex; }
		}
		/// <summary>
		/// An index never assigned reads as 0.
		/// </summary>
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
		/// The direction.
		/// </summary>
		/// <remarks>The possible values are as follows:
		/// <list type="table">
		/// <item><description>0 (mdIncomingMessage - default)</description><description>Incoming message</description></item>
		/// <item><description>1 (mdOutgoingMessage)</description><description>Outgoing message</description></item>
		/// </list></remarks>
		public int Direction {
			get { return _Direction; }
		}
		/// <summary>
		/// Defaults to 0, so a direction never assigned reads as an incoming message.
		/// </summary>
		internal int _Direction = 0;

		/// <summary>
		/// The state.
		/// </summary>
		/// <remarks>The possible values are as follows:
		/// <list type="table">
		/// <item><description>0 (mostAccepted - default)</description><description>Accepted</description></item>
		/// <item><description>1 (mostRejected)</description><description>Rejected</description></item>
		/// <item><description>2 (mostReleased)</description><description>Released</description></item>
		/// <item><description>3 (mostModified)</description><description>Modified</description></item>
		/// <item><description>4 (mostReceived)</description><description>Received</description></item>
		/// </list></remarks>
		public int State {
			get { return _State; }
		}
		/// <summary>
		/// Defaults to 0, the Accepted state; nothing here limits the value to 0 through 4.
		/// </summary>
		internal int _State = 0;
	}
}
