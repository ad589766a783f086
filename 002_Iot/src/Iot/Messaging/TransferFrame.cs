/*
 * Wraps the transfer frame fields: handle, delivery id, tag and message format at 0 to 3, settled
 * and more flags at 4 and 5, receiver settle mode at 6, aborted at 9 and batchable at 10. The
 * constructor writes batchable true and message format 0, so a new frame carries both unless they
 * are overwritten. Getters return 0 or false for absent fields.
 */
using System.Security.Cryptography;

namespace Iot.Messaging {
	/// <summary>
	/// Transfer
	/// </summary>
	internal sealed class TransferFrame: AmqpData {
		public long GetHandle() {
			return UIntOr(GetItem(0), 0L);
		}

		public long GetDeliveryId() {
			return UIntOr(GetItem(1), 0L);
		}

		public bool IsSettled() {
			return BooleanOr(GetItem(4), false);
		}

		/// <summary>
		/// False when field 5 is absent, the same as an explicit false.
		/// </summary>
		public bool HasMore() {
			return BooleanOr(GetItem(5), false);
		}

		public int GetRcvSettleMode() {
			return UByteOr(GetItem(6));
		}

		public void SetHandle(long handle) {
			SetItem(AmqpData.CreateUInt(handle), 0);
		}

		public void SetDeliveryId(long deliveryId) {
			SetItem(AmqpData.CreateUInt(deliveryId), 1);
		}

		/// <summary>
		/// The tag is stored as binary as given, with no length check here.
		/// </summary>
		public void SetDeliveryTag(byte[] deliveryTag) {
			SetItem(AmqpData.CreateBinary(deliveryTag), 2);
		}

		public void SetMessageFormat(long messageFormat) {
			SetItem(AmqpData.CreateUInt(messageFormat), 3);
		}

		public void SetSettled(bool settled) {
			SetItem(AmqpData.CreateBoolean(settled), 4);
		}

		public void SetMore(bool more) {
			SetItem(AmqpData.CreateBoolean(more), 5);
		}

		public void SetRcvSettleMode(int rcvSettleMode) {
			SetItem(AmqpData.CreateUByte(rcvSettleMode), 6);
		}

		/// <summary>
		/// Writes field 9, the aborted flag, on this frame.
		/// </summary>
		public void SetAborted(bool aborted) {
			SetItem(AmqpData.CreateBoolean(aborted), 9);
		}

		public void SetBatchable(bool batchable) {
			SetItem(AmqpData.CreateBoolean(batchable), 10);
		}

		public TransferFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(20L));
			SetTypeCode(192);
			SetBatchable(true);
			SetMessageFormat(0L);
		}
	}
}
