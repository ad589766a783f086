/*
 * Builds and reads the attach frame as a list of fields addressed by index, with source and target
 * termini written as nested described lists at indexes 5 and 6. Getters fall back to defaults when
 * a field is absent (name null, handle 0, role false, counts and size 0), so the Has methods are
 * the only way to tell a missing field from a zero one. The constructor sets descriptor 18 and
 * type code 192 before any field is written. The two terminus classes follow the same pattern with
 * their own static descriptor codes.
 */
using System;
using System.Security.Cryptography;

namespace Iot.Messaging {
	/// <summary>
	/// Attach
	/// </summary>
	internal sealed class AttachFrame: AmqpData {
		/// <summary>
		/// Returns null, not an empty string, when field 0 is absent.
		/// </summary>
		public String GetName() {
			return StringOr(GetItem(0), null);
		}

		public long GetHandle() {
			return UIntOr(GetItem(1), 0L);
		}

		public bool GetRole() {
			return BooleanOr(GetItem(2), false);
		}

		public int GetSndSettleMode() {
			return UByteOr(GetItem(3));
		}

		public int GetRcvSettleMode() {
			return UByteOr(GetItem(4));
		}

		public long GetInitialDeliveryCount() {
			return UIntOr(GetItem(9), 0L);
		}

		public long GetMaxMessageSize() {
			return ULongOr(GetItem(10), 0L);
		}

		public bool HasSndSettleMode() {
			return HasItem(3);
		}

		public bool HasRcvSettleMode() {
			return HasItem(4);
		}

		public bool HasInitialDeliveryCount() {
			return HasItem(9);
		}

		public bool HasMaxMessageSize() {
			return HasItem(10);
		}

		public void SetName(String name) {
			SetItem(AmqpData.CreateString(name), 0);
		}

		public void SetHandle(long handle) {
			SetItem(AmqpData.CreateUInt(handle), 1);
		}

		public void SetRole(bool role) {
			SetItem(AmqpData.CreateBoolean(role), 2);
		}

		public void SetSndSettleMode(int sndSettleMode) {
			SetItem(AmqpData.CreateUByte(sndSettleMode), 3);
		}

		public void SetRcvSettleMode(int rcvSettleMode) {
			SetItem(AmqpData.CreateUByte(rcvSettleMode), 4);
		}

		public void SetInitialDeliveryCount(long initialDeliveryCount) {
			SetItem(AmqpData.CreateUInt(initialDeliveryCount), 9);
		}

		public void SetMaxMessageSize(long maxMessageSize) {
			SetItem(AmqpData.CreateULong(maxMessageSize), 10);
		}

		/// <summary>
		/// Each call builds a fresh terminus holding only the address and replaces whatever was at
		/// index 6.
		/// </summary>
		public void SetTargetAddress(String address) {
			TargetTerminus target = new TargetTerminus();
			target.SetAddress(address);
			SetItem(target, 6);
		}

		/// <summary>
		/// Same as the target setter, but at index 5.
		/// </summary>
		public void SetSourceAddress(String address) {
			SourceTerminus src = new SourceTerminus();
			src.SetAddress(address);
			SetItem(src, 5);
		}

		public AttachFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(18L));
			SetTypeCode(192);
		}
	}

	/// <summary>
	/// Nested described list placed in the attach frame's field 5; only its address, field 0, is
	/// ever set.
	/// </summary>
	internal sealed class SourceTerminus: AmqpData {
		public SourceTerminus() : base() {
			SetDescriptor(AmqpData.CreateULong(DescriptorCode));
			SetTypeCode(192);
		}

		public void SetAddress(String address) {
			SetItem(AmqpData.CreateString(address), 0);
		}

		/// <summary>
		/// Public mutable static read by the constructor, so changing it affects every later
		/// instance.
		/// </summary>
		public static long DescriptorCode = 40L;
	}

	internal sealed class TargetTerminus: AmqpData {
		public TargetTerminus() : base() {
			SetDescriptor(AmqpData.CreateULong(DescriptorCode));
			SetTypeCode(192);
		}

		public void SetAddress(String address) {
			SetItem(AmqpData.CreateString(address), 0);
		}

		public static long DescriptorCode = 41L;
	}
}
