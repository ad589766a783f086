/*
 * Reads and writes the disposition fields: role, first and last delivery ids, settled flag,
 * outcome state and batchable, at indexes 0 to 5. The constructor sets batchable to true, so every
 * new frame carries it unless it is overwritten.
 */
using System.Security.Cryptography;

namespace Iot.Messaging {
	/// <summary>
	/// Disposition
	/// </summary>
	internal sealed class DispositionFrame: AmqpData {
		public long GetFirst() {
			return UIntOr(GetItem(1), 0L);
		}

		public long GetLast() {
			return UIntOr(GetItem(2), 0L);
		}

		public bool IsSettled() {
			return BooleanOr(GetItem(3), false);
		}

		/// <summary>
		/// Fills a new DeliveryOutcome from field 4 through CopyFrom; GetOutcomeKind then maps the
		/// copied descriptor.
		/// </summary>
		public DeliveryOutcome GetState() {
			DeliveryOutcome state = new DeliveryOutcome();
			state.CopyFrom(GetItem(4));
			return state;
		}

		/// <summary>
		/// There is no SetLast, so frames built here carry only a first id; HasLast tells a range
		/// from a single id on read.
		/// </summary>
		public bool HasLast() {
			return HasItem(2);
		}

		public void SetRole(bool role) {
			SetItem(AmqpData.CreateBoolean(role), 0);
		}

		public void SetFirst(long first) {
			SetItem(AmqpData.CreateUInt(first), 1);
		}

		public void SetSettled(bool settled) {
			SetItem(AmqpData.CreateBoolean(settled), 3);
		}

		public void SetState(DeliveryOutcome state) {
			SetItem(state, 4);
		}

		public void SetBatchable(bool batchable) {
			SetItem(AmqpData.CreateBoolean(batchable), 5);
		}

		public DispositionFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(21L));
			SetTypeCode(192);
			SetBatchable(true);
		}
	}
}
