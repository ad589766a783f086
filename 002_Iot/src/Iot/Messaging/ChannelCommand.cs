using System;

namespace Iot.Messaging{
	/// <summary>
	/// Holds one pending channel command; state is 0 when idle and 1 to 5 after declare, consume,
	/// cancel, bind or unbind, until Dispatch fires it.
	/// </summary>
	internal sealed class ChannelCommand {
		private AmqpConnection connection;

		private object sharedState;
		private int state;

		private String channel;
		private String routingKey;
		private String exchange;
		private int[] bindingProperties;
		private int messageType;

		private int addresseesMode;
		private int channelMode;
		private String cancelChannel;

		internal ChannelCommand(AmqpConnection sf) {
			connection = sf;
			// Keeps the connection's shared object so commands built from one connection use the
			// same state.
			sharedState=sf.syncRoot;
		}

		internal void PrepareDeclare(String channel, String routingKey, String exchange, int[] bindingProperties) {
			state=1;
			this.channel = channel;
			this.routingKey = routingKey;
			this.exchange = exchange;
			this.bindingProperties = bindingProperties;
		}

		internal void PrepareConsume(String channel, String routingKey, String exchange, int messageType, int addresseesMode) {
			state=2;
			this.channel = channel;
			this.routingKey = routingKey;
			this.exchange = exchange;
			this.messageType = messageType;
			this.addresseesMode = addresseesMode;
		}

		/// <summary>
		/// Cancel uses its own cancelChannel field, so channel from an earlier declare or consume
		/// is not overwritten.
		/// </summary>
		internal void PrepareCancel(int channelMode, String channel) {
			state=3;
			this.channelMode = channelMode;
			cancelChannel = channel;
		}

		/// <summary>
		/// Bind stores its argument in routingKey and leaves channel, exchange and the other fields
		/// as a previous Prepare call left them.
		/// </summary>
		internal void PrepareBind(String channel) {
			state=4;
			routingKey = channel;
		}

		internal void PrepareUnbind(String channel, String routingKey, String exchange) {
			state=5;
			this.channel = channel;
			this.routingKey = routingKey;
			this.exchange = exchange;
		}

		/// <summary>
		/// Fires the stored event through the connection on the calling (owner) thread: declare is
		/// MessageIn, consume MessageOutcome, cancel Error, bind LinkReadyToSend and unbind
		/// MessageOut. Then returns to idle and wakes the thread that stored it.
		/// </summary>
		internal void Dispatch() {
			lock (sharedState) {
				switch (state) {
				case 1:
					connection.OnMessageIn(channel, routingKey, exchange, bindingProperties);
					break;
				case 2:
					connection.OnMessageOutcome(channel, routingKey, exchange, messageType, addresseesMode);
					break;
				case 3:
					connection.OnError(channelMode, cancelChannel);
					break;
				case 4:
					connection.NotifyLinkReadyToSend(routingKey);
					break;
				case 5:
					connection.OnMessageOut(channel, routingKey, exchange);
					break;
				default:
					return;
				}
				state = 0;
				Monitors.PulseAll(sharedState);
			}
		}

		internal bool IsIdle() {
			return state == 0;
		}
	} //class
} //namespace
