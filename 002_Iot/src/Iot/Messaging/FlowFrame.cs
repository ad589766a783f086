/*
 * Wraps the flow frame. It carries session numbers at 0 to 3 (next incoming id, incoming window,
 * next outgoing id, outgoing window) and link numbers at 4 to 8 (handle, delivery count, link
 * credit, available, drain). Every getter returns 0 or false for an absent field, so callers check
 * the Has methods before applying a value to link or session state. Available has a getter and a
 * Has method but no setter. The constructor sets descriptor 19 and type code 192.
 */
using System.Security.Cryptography;

namespace Iot.Messaging {
	/// <summary>
	/// Flow
	/// </summary>
	internal sealed class FlowFrame: AmqpData {
		public long GetNextIncomingId() {
			return UIntOr(GetItem(0), 0L);
		}

		public long GetIncomingWindow() {
			return UIntOr(GetItem(1), 0L);
		}

		public long GetNextOutgoingId() {
			return UIntOr(GetItem(2), 0L);
		}

		public long GetOutgoingWindow() {
			return UIntOr(GetItem(3), 0L);
		}

		/// <summary>
		/// Reads 0 when absent, and there is no HasHandle, so a missing handle cannot be told from
		/// handle 0 here.
		/// </summary>
		public long GetHandle() {
			return UIntOr(GetItem(4), 0L);
		}

		public long GetDeliveryCount() {
			return UIntOr(GetItem(5), 0L);
		}

		/// <summary>
		/// Reads 0 when absent, the same value as a real zero credit; HasLinkCredit separates the
		/// two.
		/// </summary>
		public long GetLinkCredit() {
			return UIntOr(GetItem(6), 0L);
		}

		public long GetAvailable() {
			return UIntOr(GetItem(7), 0L);
		}

		/// <summary>
		/// Reads false when field 8 is absent.
		/// </summary>
		public bool IsDrain() {
			return BooleanOr(GetItem(8), false);
		}

		/// <summary>
		/// Returns whether field 0, the next incoming id, is present.
		/// </summary>
		public bool HasNextIncomingId() {
			return HasItem(0);
		}

		public bool HasNextOutgoingId() {
			return HasItem(2);
		}

		public bool HasOutgoingWindow() {
			return HasItem(3);
		}

		/// <summary>
		/// These report whether fields 5 (delivery count), 6 (link credit) and 7 (available) are present.
		/// </summary>
		public bool HasDeliveryCount() {
			return HasItem(5);
		}

		public bool HasLinkCredit() {
			return HasItem(6);
		}

		public bool HasAvailable() {
			return HasItem(7);
		}

		public void SetNextIncomingId(long nextIncomingId) {
			SetItem(AmqpData.CreateUInt(nextIncomingId), 0);
		}

		public void SetIncomingWindow(long incomingWindow) {
			SetItem(AmqpData.CreateUInt(incomingWindow), 1);
		}

		public void SetNextOutgoingId(long nextOutgoingId) {
			SetItem(AmqpData.CreateUInt(nextOutgoingId), 2);
		}

		public void SetOutgoingWindow(long outgoingWindow) {
			SetItem(AmqpData.CreateUInt(outgoingWindow), 3);
		}

		public void SetHandle(long handle) {
			SetItem(AmqpData.CreateUInt(handle), 4);
		}

		public void SetDeliveryCount(long deliveryCount) {
			SetItem(AmqpData.CreateUInt(deliveryCount), 5);
		}

		public void SetLinkCredit(long linkCredit) {
			SetItem(AmqpData.CreateUInt(linkCredit), 6);
		}

		public void SetDrain(bool drain) {
			SetItem(AmqpData.CreateBoolean(drain), 8);
		}

		public FlowFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(19L));
			SetTypeCode(192);
		}
	}
}
