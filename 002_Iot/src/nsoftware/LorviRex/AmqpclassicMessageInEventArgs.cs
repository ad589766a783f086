using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqpclassic MessageIn event.</summary>
	public class AmqpclassicMessageInEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The name of the channel the message arrived on.
		/// </summary>
		public string ChannelName {
			get { return _ChannelName; }
		}
		internal string _ChannelName = null;

		/// <summary>
		/// The consumer tag; empty for a fetched message.
		/// </summary>
		public string ConsumerTag {
			get { return _ConsumerTag; }
		}
		internal string _ConsumerTag = null;

		/// <summary>
		/// The delivery tag the server assigned.
		/// </summary>
		public long DeliveryTag {
			get { return _DeliveryTag; }
		}
		internal long _DeliveryTag = 0;

		/// <summary>
		/// Whether the message was delivered before.
		/// </summary>
		public bool Redelivered {
			get { return _Redelivered; }
		}
		internal bool _Redelivered = false;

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
		/// For a fetched message, the number of messages left in the queue.
		/// </summary>
		public int MessageCount {
			get { return _MessageCount; }
		}
		internal int _MessageCount = 0;

		/// <summary>
		/// How the message is acknowledged: 0 ack (default), 1 none, 2 ack multiple, 3 reject, 4 reject and requeue.
		/// </summary>
		public int Accept {
			get { return _Accept; }
			set { _Accept = value; }
		}
		internal int _Accept = 0;
	}
}
