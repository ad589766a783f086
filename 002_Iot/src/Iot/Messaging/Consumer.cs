/*
 * Pairs a consumer tag with its no-ack flag, both set by the constructor.
 */
using System;

namespace Iot.Messaging{
    internal sealed class Consumer {
		internal String tag;
		internal bool noAck;

		public Consumer(String consumerTag, bool noack) {
			tag = consumerTag;
			noAck = noack;
		}

		public String GetTag() {
			return tag;
		}

		public bool GetNoAck() {
			return noAck;
		}
	}
}
