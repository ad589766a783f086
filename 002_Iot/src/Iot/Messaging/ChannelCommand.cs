using System;

namespace Iot.Messaging{
	/// <summary>
	/// Holds one pending connection event; state is 0 when idle and 1 to 5 after message-in,
	/// message-outcome, error, link-ready-to-send or message-out is queued, until Dispatch fires it.
	/// </summary>
	internal sealed class ChannelCommand {
		private AmqpConnection connection;

		private object connectionLock;
		private int state;

		private String sessionName;
		private String linkName;
		private String messageId;
		private int[] result;
		private int direction;

		private int messageOutcome;
		private int errorCode;
		private String errorDescription;

		internal ChannelCommand(AmqpConnection owner) {
			connection = owner;
			// Keeps the connection's shared object so commands built from one connection use the
			// same state.
			connectionLock=owner.syncRoot;
		}

		internal void QueueMessageIn(String sessionName, String linkName, String messageId, int[] result) {
			state=1;
			this.sessionName = sessionName;
			this.linkName = linkName;
			this.messageId = messageId;
			this.result = result;
		}

		internal void QueueMessageOutcome(String sessionName, String linkName, String messageId, int direction, int messageOutcome) {
			state=2;
			this.sessionName = sessionName;
			this.linkName = linkName;
			this.messageId = messageId;
			this.direction = direction;
			this.messageOutcome = messageOutcome;
		}

		/// <summary>
		/// Error uses its own errorDescription field, so sessionName from an earlier message-in or
		/// message-outcome is not overwritten.
		/// </summary>
		internal void QueueError(int code, String description) {
			state=3;
			this.errorCode = code;
			errorDescription = description;
		}

		/// <summary>
		/// Link-ready-to-send stores its argument in linkName and leaves sessionName, messageId and
		/// the other fields as a previous Queue call left them.
		/// </summary>
		internal void QueueLinkReadyToSend(String name) {
			state=4;
			linkName = name;
		}

		internal void QueueMessageOut(String sessionName, String linkName, String messageId) {
			state=5;
			this.sessionName = sessionName;
			this.linkName = linkName;
			this.messageId = messageId;
		}

		/// <summary>
		/// Fires the stored event through the connection on the calling (owner) thread: MessageIn,
		/// MessageOutcome, Error, LinkReadyToSend or MessageOut. Then returns to idle and wakes the thread that stored it.
		/// </summary>
		internal void Dispatch() {
			lock (connectionLock) {
				switch (state) {
				case 1:
					connection.OnMessageIn(sessionName, linkName, messageId, result);
					break;
				case 2:
					connection.OnMessageOutcome(sessionName, linkName, messageId, direction, messageOutcome);
					break;
				case 3:
					connection.OnError(errorCode, errorDescription);
					break;
				case 4:
					connection.NotifyLinkReadyToSend(linkName);
					break;
				case 5:
					connection.OnMessageOut(sessionName, linkName, messageId);
					break;
				default:
					return;
				}
				state = 0;
				Monitors.PulseAll(connectionLock);
			}
		}

		internal bool IsIdle() {
			return state == 0;
		}
	} //class
} //namespace
