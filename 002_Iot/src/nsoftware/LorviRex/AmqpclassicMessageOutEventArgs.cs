using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqpclassic MessageOut event.</summary>
	public class AmqpclassicMessageOutEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The name of the channel the message was published on.
		/// </summary>
		public string ChannelName {
			get { return _ChannelName; }
		}
		internal string _ChannelName = null;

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

		/// <summary>
		/// The message id of the message.
		/// </summary>
		public string MessageId {
			get { return _MessageId; }
		}
		internal string _MessageId = null;

		/// <summary>
		/// The publish sequence number in publish-confirm mode, otherwise -1.
		/// </summary>
		public long DeliveryTag {
			get { return _DeliveryTag; }
		}
		internal long _DeliveryTag = 0;

		/// <summary>
		/// Whether the server accepted the message.
		/// </summary>
		public bool Accepted {
			get { return _Accepted; }
		}
		internal bool _Accepted = false;
	}
}
