/*
 * Wraps the open frame: container id and hostname at 0 and 1, which are only written, and max
 * frame size, channel max and idle timeout at 2 to 4. Absent fields read as 4294967295 for frame
 * size, 65535 for channel max and 0 for idle timeout.
 */
using System;
using System.Security.Cryptography;

namespace Iot.Messaging {
	/// <summary>
	/// Open
	/// </summary>
	internal sealed class OpenFrame: AmqpData {
		public long GetMaxFrameSize() {
			return UIntOr(GetItem(2), DefaultMaxFrameSize);
		}

		public int GetChannelMax() {
			return UShortOr(GetItem(3), 65535);
		}

		/// <summary>
		/// 0 when absent, so a missing timeout reads the same as an explicit zero.
		/// </summary>
		public long GetIdleTimeout() {
			return UIntOr(GetItem(4), 0L);
		}

		public void SetContainerId(String containerId) {
			SetItem(AmqpData.CreateString(containerId), 0);
		}

		public void SetHostname(String hostName) {
			SetItem(AmqpData.CreateString(hostName), 1);
		}

		public void SetMaxFrameSize(long maxFrameSize) {
			SetItem(AmqpData.CreateUInt(maxFrameSize), 2);
		}

		public void SetChannelMax(int channelMax) {
			SetItem(AmqpData.CreateUShort(channelMax), 3);
		}

		public void SetIdleTimeout(long idleTimeout) {
			SetItem(AmqpData.CreateUInt(idleTimeout), 4);
		}

		public OpenFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(16L));
			SetTypeCode(192);
		}

		private static long DefaultMaxFrameSize = 4294967295L;
	}
}
