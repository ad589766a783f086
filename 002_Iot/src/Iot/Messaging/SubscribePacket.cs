/*
 * Builds framed SUBSCRIBE packets (type 8) and UNSUBSCRIBE packets (type 10) from a delimited
 * topic list and a comma-separated QoS list. The constructor parses and validates every filter and
 * QoS value and writes the packet ID. It then writes each filter, followed by a QoS byte for
 * SUBSCRIBE only, and frames the packet. Invalid input throws AmqpException with a numeric code.
 * ReadAcknowledgement later takes the matching acknowledgement packet and keeps its bytes after
 * the packet ID.
 */
using System;

namespace Iot.Messaging {

	internal sealed class SubscribePacket : MqttPacket {
		private bool isUnsubscribe = false;
		
		private string requestedQos = "";
		private string topicsText = "";
		private string[] topicFilters = null;
		private int[] qosLevels = null;
		private byte[] returnPayload = null;

		/* ----- Outbound Constructors ----- */
		public SubscribePacket(int type, int id, string topics, string qosText, string delimiter) : base(type) {
			SetQos(1); /* Reserved must be 1 for SUBSCRIBE and UNSUBSCRIBE. */
			SetPacketId(id);
			WritePacketId(id);
			topicFilters = this.ParseTopicFilters(topics, delimiter);
			// The QoS text is parsed and range-checked for both types, so UNSUBSCRIBE input must
			// also hold valid QoS values.
			qosLevels = this.ParseQosValues(qosText);

			int qos;
			int index;

			// For SUBSCRIBE, a single QoS value is applied to every filter. For example, topics
			// a;b;c with QoS 1 give [1, 1, 1]. Any other count mismatch throws.
			bool ok = (type != 8 || topicFilters.Length == qosLevels.Length);
			if (!ok) {
				ok = !(qosLevels.Length == 1);
				if (!ok) {
					qos = qosLevels[0];
					qosLevels = new int[topicFilters.Length];
					for (index = 0; index < topicFilters.Length; index++) {
						qosLevels[index] = qos;
					}
				}
				else {
					throw new AmqpException(202, "Topic filter count must match requested topic QoS value count.");
				}
			}
			
			for (index = 0; index < topicFilters.Length; index++) {
				WriteString(topicFilters[index]);
				// Only the low two bits of the QoS value are written, which already passed the
				// range check.
				if (type == 8) WriteByte(qosLevels[index] & 0x03);
			}
			this.WriteFixedHeader();
			isUnsubscribe = (type == 10);
			requestedQos = qosText;
			topicsText = topics;
		}

		/* ----- Inbound Methods ----- */
		public string GetTopicsText() {
			return topicsText;
		}

		public string[] GetTopicFilters() {
			return topicFilters;
		}

		public int[] GetQosLevels() {
			return qosLevels;
		}

		public byte[] GetReturnPayload() {
			return returnPayload;
		}

		/* ----- Private/Internal Methods ----- */
		public void ReadAcknowledgement(MqttPacket packet) {
			int length = packet.GetRemainingLength();
			// This skips the 2-byte packet ID, and the rest is the return payload. For example, a
			// remaining length of 5 leaves 3 bytes, while an acknowledgement with length 2 yields
			// an empty array.
			packet.ReadUInt16();
			length -= 2;
			returnPayload = packet.ReadBytes(length);
		}

		private string[] ParseTopicFilters(string topics, string delimiter) {
			string[] filters;
			int index;

			// Null and empty topic text are both rejected before splitting.
			bool ok = (topics != null && topics.Length != 0);
			if (!ok)
				throw new AmqpException(503, "Must supply at least one topic filter.");
			filters = this.SplitTopics(topics, delimiter);

			for (index = 0; index < filters.Length; ++index) {
				ValidateTopicFilter(filters[index]);
			}
			return filters;
		}

		private int[] ParseQosValues(string text) {
			string[] parts = EncodingHelper.Split(text, ",");
			int[] levels = new int[parts.Length];
			int index;
			for (index = 0; index < parts.Length; ++index) {
				levels[index] = EncodingHelper.ParseInt(parts[index]);
				bool ok = !(levels[index] > 2 || levels[index] < 0);
				if (!ok) {
					throw new AmqpException(505, "Invalid QoS '" + levels[index] + "' in '" + text + "'; must be 0, 1, or 2.");
				}
			}
			return levels;
		}

		private string[] SplitTopics(string text, string delimiter) {
			NativeList parts = new NativeList();

			int index;
			// A delimiter at index 0 adds nothing, so leading, trailing and repeated delimiters
			// produce no empty filters.
			while ((index = text.IndexOf(delimiter)) >= 0) {
				if (index > 0) {
					parts.Add(EncodingHelper.Slice(text, 0, index));
					text = EncodingHelper.Substring(text, index);
				}
				text = EncodingHelper.Substring(text, delimiter.Length);
			}

			if (text.Length > 0)
				parts.Add(text);

			return (string[])parts.ToArray(typeof(string));
		}

		private void ValidateTopicFilter(string filter) {
			int byteLength = EncodingHelper.StringToBytes(filter).Length;
			// The limit is on the encoded byte count, which must fit the 2-byte length prefix
			// written by WriteString.
			bool ok = !(byteLength < 1 || byteLength > 0xffff);
			if (!ok) {
				throw new AmqpException(503, "Topic filter must be between '1' and '65535' characters long.");
			}

			ok = !(filter.Contains("#"));
			if (!ok) {
				// A lone # is accepted at once. Otherwise the first # must be the last character
				// and must follow a slash: sport/# passes, while sport# and #/a throw.
				ok = !(filter.Length == 1);
				if (!ok) return;
				int hashIndex = filter.IndexOf("#");
				ok = (filter.Length - 1 == hashIndex && filter[hashIndex - 1] == '/');
				if (!ok) {
					throw new AmqpException(503, "Invalid usage of '#' wildcard in topic filter.");
				}
			}

			char[] chars = filter.ToCharArray();
			int count = chars.Length;
			for (int position = 0 ; position < count ; position++)
			{
				char previous = (position - 1 >= 0 ? chars[position - 1] : '\0');
				char next = (position + 1 < count ? chars[position + 1] : '\0');

				ok = !(chars[position] == '+');
				if (!ok) {
					// A + must fill a whole level, with a slash or the string edge on each side:
					// a/+/b passes and a+ throws.
					ok = ((previous == '/' || previous == '\0') && (next == '/' || next == '\0'));
					if (!ok) {
						throw new AmqpException(503, "Invalid usage of '+' wildcard in topic filter.");
					}
				}
			}			
		}
	}
}
