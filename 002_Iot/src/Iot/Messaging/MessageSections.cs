/*
 * Holds the header and properties message sections as described lists whose getters and setters
 * share field indexes. Setters clear a field by storing a null item when given a negative number
 * or a null or empty string. The matching getter then returns its default: -1 for numbers, an
 * empty string for text, and 4 for priority. Priority above 255, and TTL or group sequence above
 * 4294967295, throw AmqpException 202 before anything is written.
 */
using System;

namespace Iot.Messaging {
	/// <summary>
	/// Header
	/// </summary>
	internal sealed class HeaderFrame: AmqpData {
		public HeaderFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(DescriptorCode));
			SetTypeCode(192);
		}

		public bool IsDurable() {
			return BooleanOr(GetItem(0), false);
		}

		/// <summary>
		/// An absent priority reads as 4 rather than as a sentinel, so it cannot be told from an
		/// explicit 4.
		/// </summary>
		public int GetPriority() {
			return GetItem(1) == null ? 4 : UByteOr(GetItem(1));
		}

		/// <summary>
		/// -1 means no TTL; the setter maps any negative value back to absent, so -1 survives a set
		/// and read.
		/// </summary>
		public long GetTtl() {
			return UIntOr(GetItem(2), -1L);
		}

		public bool IsFirstAcquirer() {
			return BooleanOr(GetItem(3), false);
		}

		public long GetDeliveryCount() {
			return UIntOr(GetItem(4), -1L);
		}

		public void SetDurable(bool durable) {
			SetItem(AmqpData.CreateBoolean(durable), 0);
		}

		public void SetPriority(int priority) {
			if (priority > 255)
				throw new AmqpException(202, "The maximum valid priority is 255.");
			// Example: SetPriority(-1) clears field 1, and GetPriority then returns 4;
			// SetPriority(256) throws.
			if (priority < 0)
				SetItem(null, 1);
			else
				SetItem(AmqpData.CreateUByte(priority), 1);
		}

		public void SetTtl(long ttl) {
			if (ttl > 4294967295L)
				throw new AmqpException(202, "The maximum valid TTL is 4294967295.");
			if (ttl < 0L)
				SetItem(null, 2);
			else
				SetItem(AmqpData.CreateUInt(ttl), 2);
		}

		public void SetFirstAcquirer(bool firstAcquirer) {
			SetItem(AmqpData.CreateBoolean(firstAcquirer), 3);
		}

		/// <summary>
		/// Writes the delivery count as a uint into field 4.
		/// </summary>
		public void SetDeliveryCount(long deliveryCount) {
			SetItem(AmqpData.CreateUInt(deliveryCount), 4);
		}

		public static long DescriptorCode = 112L;
	}

	/// <summary>
	/// Properties
	/// </summary>
	internal sealed class PropertiesFrame: AmqpData {
		public PropertiesFrame() : base() {
			SetDescriptor(AmqpData.CreateULong(DescriptorCode));
			SetTypeCode(192);
		}

		/// <summary>
		/// Absent or type code 64 gives an empty string. Type codes 161 and 177 come back as plain
		/// text through AsString, and any other type is rendered as JSON. SetMessageId only ever
		/// writes a string.
		/// </summary>
		public String GetMessageId(bool pretty) {
			AmqpData id = GetItem(0);
			if (id == null || id.GetTypeCode() == 64)
				return "";
			if (id.GetTypeCode() == 161 || id.GetTypeCode() == 177)
				return id.AsString();
			return id.ToJson(pretty);
		}

		public String GetTo() {
			return StringOr(GetItem(2), "");
		}

		public String GetSubject() {
			return StringOr(GetItem(3), "");
		}

		public String GetReplyTo() {
			return StringOr(GetItem(4), "");
		}

		public String GetCorrelationId() {
			return StringOr(GetItem(5), "");
		}

		/// <summary>
		/// Content type and encoding are read and written as symbols, unlike the string fields
		/// around them.
		/// </summary>
		public String GetContentType() {
			return SymbolOr(GetItem(6), "");
		}

		public String GetContentEncoding() {
			return SymbolOr(GetItem(7), "");
		}

		/// <summary>
		/// -1 marks an absent timestamp, which matches the setter clearing the field for any
		/// negative value.
		/// </summary>
		public long GetAbsoluteExpiryTime() {
			return TimestampOr(GetItem(8), -1L);
		}

		public long GetCreationTime() {
			return TimestampOr(GetItem(9), -1L);
		}

		public String GetGroupId() {
			return StringOr(GetItem(10), "");
		}

		public long GetGroupSequence() {
			return UIntOr(GetItem(11), -1L);
		}

		public String GetReplyToGroupId() {
			return StringOr(GetItem(12), "");
		}

		/// <summary>
		/// Field 1 is read as binary and converted to text; the setter writes the UTF-8 bytes.
		/// </summary>
		public String GetUserId() {
			if (GetItem(1) == null)
				return "";
			return EncodingHelper.BytesToString(BinaryOr(GetItem(1)));
		}

		public void SetMessageId(String value) {
			// Null and empty both clear the field, so an empty id is never stored and reads back
			// as empty.
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateString(value), 0);
		}

		public void SetUserId(String value) {
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateBinary(EncodingHelper.StringToBytes(value)), 1);
		}

		public void SetTo(String value) {
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateString(value), 2);
		}

		public void SetSubject(String value) {
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateString(value), 3);
		}

		public void SetReplyTo(String value) {
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateString(value), 4);
		}

		public void SetCorrelationId(String value) {
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateString(value), 5);
		}

		public void SetContentType(String value) {
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateSymbol(value), 6);
		}

		public void SetContentEncoding(String value) {
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateSymbol(value), 7);
		}

		public void SetAbsoluteExpiryTime(long value) {
			SetItem(value < 0L ? null : AmqpData.CreateTimestamp(value), 8);
		}

		public void SetCreationTime(long value) {
			SetItem(value < 0L ? null : AmqpData.CreateTimestamp(value), 9);
		}

		public void SetGroupId(String value) {
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateString(value), 10);
		}

		/// <summary>
		/// Example: 4294967295 is stored; 4294967296 throws 202; -1 clears field 11, and the getter
		/// then returns -1.
		/// </summary>
		public void SetGroupSequence(long value) {
			if (value > 4294967295L)
				throw new AmqpException(202, "The maximum valid GroupSequence is 4294967295.");
			if (value < 0L)
				SetItem(null, 11);
			else
				SetItem(AmqpData.CreateUInt(value), 11);
		}

		public void SetReplyToGroupId(String value) {
			SetItem(EncodingHelper.IsNullOrEmpty(value) ? null : AmqpData.CreateString(value), 12);
		}

		public static long DescriptorCode = 115L;
	}
}
