/*
 * Wraps the begin frame fields: remote channel at 0, next outgoing id, incoming and outgoing
 * windows at 1 to 3, and handle max at 4. Absent fields read as 0, except handle max, which
 * defaults to 4294967295, the largest uint.
 */
using System.Security.Cryptography;

namespace Iot.Messaging {
	/// <summary>
	/// Begin
	/// </summary>
	internal sealed class BeginFrame: AmqpData {
		/// <summary>
		/// There is no setter for field 0; it is only read.
		/// </summary>
		public int GetRemoteChannel() {
			return UShortOr(GetItem(0), 0);
		}

		public long GetNextOutgoingId() {
			return UIntOr(GetItem(1), 0L);
		}

		public long GetIncomingWindow() {
			return UIntOr(GetItem(2), 0L);
		}

		public long GetOutgoingWindow() {
			return UIntOr(GetItem(3), 0L);
		}

		public long GetHandleMax() {
			return UIntOr(GetItem(4), DefaultHandleMax);
		}

		public void SetNextOutgoingId(long nextOutgoingId) {
			SetItem(AmqpData.CreateUInt(nextOutgoingId), 1);
		}

		public void SetIncomingWindow(long incomingWindow) {
			SetItem(AmqpData.CreateUInt(incomingWindow), 2);
		}

		public void SetOutgoingWindow(long outgoingWindow) {
			SetItem(AmqpData.CreateUInt(outgoingWindow), 3);
		}

		public void SetHandleMax(long handleMax) {
			SetItem(AmqpData.CreateUInt(handleMax), 4);
		}

		public BeginFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(17L));
			SetTypeCode(192);
		}

		private static long DefaultHandleMax = 4294967295L;
	}
}
