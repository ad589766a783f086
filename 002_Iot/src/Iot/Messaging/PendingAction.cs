namespace Iot.Messaging {
	/* The PendingAction class is a container for external event information. */
	internal sealed class PendingAction {
		private MqttClient client;
		private object syncRoot;
		private int actionType;
		private int packetId;
		private int ackType;
		private int ackResult;
		internal string topic;
		internal int qos;
		internal byte[] payload;
		internal bool retain;
		internal bool duplicate;
		internal string filterTopic;
		internal int filterQos;
		internal int filterFlag;
		internal string unsubscribeTopic;

		internal PendingAction(MqttClient owner) {
			this.client = owner;
			syncRoot = owner.sa;
		}

		internal void QueueAck(int id, int type, int result) {
			actionType = 1;
			packetId = id;
			ackType = type;
			this.ackResult = result;
		}

		internal void QueuePublish(int id, string topicName, int qosLevel, byte[] data, bool retainFlag, bool duplicateFlag) {
			actionType = 2;
			packetId = id;
			topic = topicName;
			qos = qosLevel;
			payload = data;
			retain = retainFlag;
			duplicate = duplicateFlag;
		}

		internal void QueueSubscribe(string topicFilter, int qosLevel, int flag) {
			actionType = 3;
			filterTopic = topicFilter;
			filterQos = qosLevel;
			filterFlag = flag;
		}

		internal void QueueUnsubscribe(string topicFilter) {
			actionType = 4;
			this.unsubscribeTopic = topicFilter;
		}

		internal void QueueRepublish(int id, string topicName, int qosLevel, byte[] data, bool retainFlag, bool duplicateFlag) {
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
				actionType = 0;
				switch (type) {
				case 1: /* MessageAck */
					this.client.RaiseMessageAck(packetId, ackType, ackResult);
					break;
				case 2: /* MessageReceivedEvent */
					this.client.RaiseMessageIn(packetId, topic, qos, payload, retain, duplicate);
					break;
				case 3: /* SubscribedEvent */
					this.client.RaiseSubscribed(filterTopic, filterQos, filterFlag);
					break;
				case 4: /* UnsubscribedEvent */
					this.client.RaiseUnsubscribed(this.unsubscribeTopic);
					break;
				case 5: /* MessageSentEvent */
					this.client.RaiseMessageOut(packetId, topic, qos, payload, retain, duplicate);
					break;
				}
				Monitors.Q(syncRoot);
			}
		}

		internal bool IsIdle() {
			return actionType == 0;
		}
	}
}
