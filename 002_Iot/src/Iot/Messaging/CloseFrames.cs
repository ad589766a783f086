/*
 * Detach, end and close frames, each setting its own descriptor and type code 192 in its
 * constructor. Each reads an optional ErrorCondition through FromDescribedValue, which returns
 * null when the error field is absent or holds a null value.
 */
using System.Security.Cryptography;

namespace Iot.Messaging {
	/// <summary>
	/// Detach
	/// </summary>
	internal sealed class DetachFrame: AmqpData {
		public long GetHandle() {
			return UIntOr(GetItem(0), 0L);
		}

		/// <summary>
		/// Here the error sits at field 2, after the closed flag at 1, while End and Close keep it
		/// at field 0.
		/// </summary>
		public ErrorCondition GetError() {
			return ErrorCondition.FromDescribedValue(GetItem(2));
		}

		public void SetHandle(long handle) {
			SetItem(AmqpData.CreateUInt(handle), 0);
		}

		public void SetClosed(bool closed) {
			SetItem(AmqpData.CreateBoolean(closed), 1);
		}

		public DetachFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(22L));
			SetTypeCode(192);
		}
	}

	/// <summary>
	/// End
	/// </summary>
	internal sealed class EndFrame: AmqpData {
		internal static byte[] SharedBuffer;

		public ErrorCondition GetError() {
			return ErrorCondition.FromDescribedValue(GetItem(0));
		}

		public EndFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(23L));
			SetTypeCode(192);
		}
	}

	/// <summary>
	/// Close
	/// </summary>
	internal sealed class CloseFrame: AmqpData {
		public void SetError(ErrorCondition error) {
			SetItem(error, 0);
		}

		public ErrorCondition GetError() {
			return ErrorCondition.FromDescribedValue(GetItem(0));
		}

		public CloseFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(24L));
			SetTypeCode(192);
		}
	}
}
