using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqpclassic MessageReturned event.</summary>
	public class AmqpclassicMessageReturnedEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The name of the channel the message was published on.
		/// </summary>
		public string ChannelName {
			get { return _ChannelName; }
		}
		internal string _ChannelName = null;

		/// <summary>
		/// The reply code the server gave.
		/// </summary>
		public int ReplyCode {
			get { return _ReplyCode; }
		}
		internal int _ReplyCode = 0;

		/// <summary>
		/// The reply text the server gave.
		/// </summary>
		public string ReplyText {
			get { return _ReplyText; }
		}
		internal string _ReplyText = null;

		/// <summary>
		/// The exchange the message was published to.
		/// </summary>
		public string ExchangeName {
			get { return _ExchangeName; }
		}
		internal string _ExchangeName = null;

		/// <summary>
		/// The routing key the message was published with.
		/// </summary>
		public string RoutingKey {
			get { return _RoutingKey; }
		}
		internal string _RoutingKey = null;
	}
}
