/*
 * Adds topic, payload and acknowledgement tracking to MqttPacket for PUBLISH packets. Inbound
 * packets are decoded from bytes and read back with ReadPayload. Outbound packets are built and
 * framed in their constructor. SetAckState records both a new state and the time it changed.
 */
namespace Iot.Messaging {
	internal sealed class PublishPacket : MqttPacket {
		private string topic;
		private int ackState;
		private long ackTime;

		/* ----- Constructors ----- */
		public PublishPacket(byte[] data) : base(data) {
			// The base constructor leaves the position at the variable header, so the topic is
			// read first, then the packet ID, which is present only when QoS is above 0.
			topic = ReadString();
			if (this.GetQos() > 0)
				SetPacketId(ReadUInt16());
			// The starting ack state depends only on QoS: 0x06 for QoS 2 and 0x05 otherwise.
			ackState = (this.GetQos() == 2 ? 0x06 : 0x05);
			SkipFixedHeader();
		}

		public PublishPacket(bool duplicate, int qos, bool retain, string topicName, int id, byte[] payload) : base(3) {
			// The duplicate flag is always cleared at QoS 0.
			this.SetDuplicate((qos == 0 ? false : duplicate));
			SetQos(qos);
			this.SetRetain(retain);
			WriteString(topicName);
			if (qos > 0)
				WritePacketId(id);
			this.WriteBytes(payload);
			// The packet is framed here, so ToBytes returns it without framing again. The ID is
			// stored even at QoS 0, although it is written only when QoS is above 0.
			this.WriteFixedHeader();
			SetPacketId(id);
			topic = topicName;
			ackState = -1;
		}

		/* ----- Inbound Methods ----- */

		/**
		 * Gets the topic.
		 */
		public string GetTopic() {
			return topic;
		}

		/**
		 * Returns the acknowledgement state of the packet.
		 */
		public int GetAckState() {
			return ackState;
		}

		public bool HasDuplicateFlag() {
			return IsDuplicate();
		}

		public bool IsRetained() {
			return base.IsRetained();
		}
		
		public long GetTimestamp() {
			return ackTime;
		}

		/**
		 * Returns the message payload.
		 */
		public byte[] ReadPayload() {
			// Recomputes the payload size from the remaining length. For example, a length of 20
			// with topic a/b at QoS 1 gives 20 - (3 + 2) - 2 = 13 bytes. An empty array is
			// returned when the lengths cannot fit.
			SkipFixedHeader();
			int length = this.GetRemainingLength(); //packet length
			if (length < 2)
				return new byte[0];
			int topicLength = ReadUInt16(); //topic length
			if (topicLength > length - 2)
				return new byte[0];
			ReadBytes(topicLength);
			length -= topicLength + 2;

			if (this.GetQos() > 0) {
				if (length < 2)
					return new byte[0];
				ReadUInt16(); //packet ID
				length -= 2;
			}
			return ReadBytes(length);
		}

		public void SetAckState(int state) {
			ackState = state;
			ackTime = Clock.CurrentTimeMillis();
		}
	}
}
