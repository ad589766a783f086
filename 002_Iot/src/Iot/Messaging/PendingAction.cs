/*
 * Holds at most one client event waiting to be raised: a message acknowledgement, a received or
 * sent message, or a subscribe or unsubscribe result. Each Queue method records the event kind in
 * actionType and stores its arguments in fields. Dispatch later raises the matching client event
 * under the shared lock and empties the slot. Queuing replaces any event not yet dispatched, and
 * IsIdle reports whether the slot is free.
 */
namespace Iot.Messaging {
	/* The PendingAction class is a container for external event information. */
	internal sealed class PendingAction {
		private MqttClient client;
		private object syncRoot;
		private int actionType;
		private int packetId;
		private int ackDirection;
		private int ackIndex;
		internal string topic;
		internal int qos;
		/// <summary>
		/// Incoming and outgoing messages share the topic, qos, payload, retain and duplicate
		/// fields.
		/// </summary>
		internal byte[] payload;
		internal bool retain;
		internal bool duplicate;
		internal string subscribedTopic;
		internal int subscribedQos;
		internal int subscribedResult;
		internal string unsubscribedTopic;

		internal PendingAction(MqttClient owner) {
			this.client = owner;
			syncRoot = owner.syncRoot;
		}

		internal void QueueMessageAck(int id, int direction, int index) {
			actionType = 1;
			packetId = id;
			ackDirection = direction;
			this.ackIndex = index;
		}

		internal void QueueMessageIn(int id, string topicName, int qosLevel, byte[] data, bool retainFlag, bool duplicateFlag) {
			actionType = 2;
			packetId = id;
			topic = topicName;
			qos = qosLevel;
			payload = data;
			retain = retainFlag;
			duplicate = duplicateFlag;
		}

		internal void QueueSubscribed(string topicFilter, int qosLevel, int resultCode) {
			actionType = 3;
			subscribedTopic = topicFilter;
			subscribedQos = qosLevel;
			subscribedResult = resultCode;
		}

		internal void QueueUnsubscribed(string topicFilter) {
			actionType = 4;
			this.unsubscribedTopic = topicFilter;
		}

		internal void QueueMessageOut(int id, string topicName, int qosLevel, byte[] data, bool retainFlag, bool duplicateFlag) {
			actionType = 5;
			packetId = id;
			topic = topicName;
			qos = qosLevel;
			payload = data;
			retain = retainFlag;
			duplicate = duplicateFlag;
		}

		internal void Dispatch() {
			lock (syncRoot) {
				int type = actionType;
				// The slot is emptied before the event is raised, so during the handler IsIdle
				// already returns true and a new event can be queued.
				actionType = 0;
				// An actionType of 0 raises nothing, but the pulse still follows.
				switch (type) {
				case 1: /* MessageAck */
					this.client.RaiseMessageAck(packetId, ackDirection, ackIndex);
					break;
				case 2: /* MessageReceivedEvent */
					this.client.RaiseMessageIn(packetId, topic, qos, payload, retain, duplicate);
					break;
				case 3: /* SubscribedEvent */
					this.client.RaiseSubscribed(subscribedTopic, subscribedQos, subscribedResult);
					break;
				case 4: /* UnsubscribedEvent */
					this.client.RaiseUnsubscribed(this.unsubscribedTopic);
					break;
				case 5: /* MessageSentEvent */
					this.client.RaiseMessageOut(packetId, topic, qos, payload, retain, duplicate);
					break;
				}
				// Monitors.PulseAll is called on syncRoot while the lock is still held, after
				// every Dispatch, whatever the event type.
				Monitors.PulseAll(syncRoot);
			}
		}

		internal bool IsIdle() {
			// Zero is the empty-slot value, which Dispatch restores.
			return actionType == 0;
		}
	}
}
