/*
 * Represents one message as optional header, annotations, properties, application properties, body
 * and footer sections, held as AmqpData or frame objects. Outgoing bytes are built lazily:
 * GetBytes encodes header, properties and body once and caches them, and ReadBytes then streams
 * that cache forward from readOffset. Incoming data takes the other path: AddFrame collects
 * frames, and ParseSections joins their payloads and decodes each section into its field. The body
 * is read and written as text through valueType, a code from 0 to 19 that selects the conversion,
 * and direction 1 or 2 locks all section setters through EnsureEditable.
 */
using System;

namespace Iot.Messaging {

internal sealed class DataMessage : PacketBase {
	/// <summary>
	/// Each property and header getter returns a neutral value (0 or empty text) when its section
	/// is missing, so reading never creates one.
	/// </summary>
	public long GetAbsoluteExpiryTime() {
		return properties == null ? 0L : properties.GetAbsoluteExpiryTime();
	}

	public string GetContentEncoding() {
		return properties == null ? "" : properties.GetContentEncoding();
	}

	/// <summary>
	/// Reset sets this to empty text, and after that only CopyFrom changes it; GetLinkName returns
	/// it as is.
	/// </summary>
	private string linkName = null;
	public string GetContentType() {
		return properties == null ? "" : properties.GetContentType();
	}

	public string GetCorrelationId() {
		return properties == null ? "" : properties.GetCorrelationId();
	}

	public long GetCreationTime() {
		return properties == null ? 0L : properties.GetCreationTime();
	}

	public string GetGroupId() {
		return properties == null ? "" : properties.GetGroupId();
	}

	public string GetLinkName() {
		return linkName;
	}

	public string GetMessageId() {
		// Unlike the other property getters, the message id depends on the JSON format flag from
		// IsSimplifiedJsonFormat, which is true when no connection is set.
		return properties == null ? "" : properties.GetMessageId(IsSimplifiedJsonFormat());
	}

	public string GetReplyTo() {
		return properties == null ? "" : properties.GetReplyTo();
	}

	public string GetReplyToGroupId() {
		return properties == null ? "" : properties.GetReplyToGroupId();
	}

	public string GetSubject() {
		return properties == null ? "" : properties.GetSubject();
	}

	public string GetTo() {
		return properties == null ? "" : properties.GetTo();
	}

	public string GetUserId() {
		return properties == null ? "" : properties.GetUserId();
	}

	public long GetDeliveryCount() {
		return header == null ? 0L : header.GetDeliveryCount();
	}

	public bool IsDurable() {
		return header != null && header.IsDurable();
	}

	public bool IsFirstAcquirer() {
		return header != null && header.IsFirstAcquirer();
	}

	public long GetGroupSequence() {
		return properties == null ? 0L : properties.GetGroupSequence();
	}

	public long GetTtl() {
		return header == null ? 0L : header.GetTtl();
	}

	public int GetPriority() {
		// Without a header the priority reads as 4 rather than 0, unlike the other numeric header
		// getters.
		return header == null ? 4 : header.GetPriority();
	}

	public bool IsSettled() {
		return settled;
	}

	public void SetAbsoluteExpiryTime(long value) {
		// Each setter below checks EnsureEditable first, then creates the properties or header
		// section on first write, so a message has no such section until something is set in it.
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetAbsoluteExpiryTime(value);
	}

	public void SetContentEncoding(String value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetContentEncoding(value);
	}

	public void SetContentType(String value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetContentType(value);
	}

	public void SetCorrelationId(String value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetCorrelationId(value);
	}

	public void SetCreationTime(long value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetCreationTime(value);
	}

	public void SetGroupId(string value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetGroupId(value);
	}

	public void SetMessageId(string value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetMessageId(value);
	}

	public void SetReplyTo(string value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetReplyTo(value);
	}

	public void SetReplyToGroupId(string value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetReplyToGroupId(value);
	}

	public void SetSubject(string value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetSubject(value);
	}

	public void SetTo(string value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetTo(value);
	}

	public void SetUserId(string value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetUserId(value);
	}

	public void SetGroupSequence(long value) {
		EnsureEditable();
		if (properties == null) properties = new PropertiesFrame();
		properties.SetGroupSequence(value);
	}

	public void SetDeliveryCount(long value) {
		EnsureEditable();
		if (header == null) header = new HeaderFrame();
		header.SetDeliveryCount(value);
	}

	public void SetDurable(bool value) {
		EnsureEditable();
		if (header == null) header = new HeaderFrame();
		header.SetDurable(value);
	}

	public void SetFirstAcquirer(bool value) {
		EnsureEditable();
		if (header == null) header = new HeaderFrame();
		header.SetFirstAcquirer(value);
	}

	public void SetTtl(long value) {
		EnsureEditable();
		if (header == null) header = new HeaderFrame();
		header.SetTtl(value);
	}

	public void SetPriority(int value) {
		EnsureEditable();
		if (header == null) header = new HeaderFrame();
		header.SetPriority(value);
	}

	public void SetSettled(bool value) {
		// Settled and direction skip EnsureEditable, so they can change on a locked message;
		// setting direction to 1 or 2 locks every section setter.
		settled = value;
	}

	public void SetDirection(int value) {
		direction = value;
	}

	public string GetTypedValueText() {
		string text;
		// With no body the text is empty whatever valueType holds; otherwise valueType, not the
		// body's own encoding, picks the accessor.
		if (body == null) text = ""; else
		switch (valueType) {
		case 0: text = ""; break;
		case 1: text = body.AsBoolean() ? "true" : "false"; break;
		case 2: text = body.AsUByte() + ""; break;
		case 3: text = body.AsUShort() + ""; break;
		case 4: text = body.AsUInt() + ""; break;
		// The cast to ulong prints the stored bits unsigned, so a value above long.MaxValue, kept
		// as a negative long by ParseULong, reads back in its unsigned form.
		case 5: text = (ulong)body.AsULong() + ""; break;
		// The sbyte cast shows the byte as signed, so a stored 255 prints as -1.
		case 6: text = (sbyte) body.AsByte() + ""; break;
		case 7: text = body.AsShort() + ""; break;
		case 8: text = body.AsInt() + ""; break;
		case 9: text = body.AsLong() + ""; break;
		case 10: text = body.AsFloat() + ""; break;
		case 11: text = body.AsDouble() + ""; break;
		// Decimal and binary values (cases 12 and 16) are shown as hex text, the form
		// SetTypedValueText reads back with FromHex.
		case 12: text = EncodingHelper.ToHex(body.AsDecimal()); break;
		case 13: text = body.AsChar() + ""; break;
		case 14: text = body.AsTimestamp() + ""; break;
		case 15: text = body.AsUuid(); break;
		case 16: text = EncodingHelper.ToHex(body.AsBinary()); break;
		case 17: text = body.AsString(); break;
		case 18: text = body.AsSymbol(); break;
		// Any other structure yields the body's JSON with its section descriptor removed.
		case 19: text = GetDescriptorText(); break;
		default: throw new AmqpException(202, "Invalid value type.");
		}
		return text;
	}

	public void SetTypedValueText(String value) {
		// The text is parsed according to the current valueType, so SetValueType must be called
		// first; the value type itself is not changed here.
		EnsureEditable();
		switch (valueType) {

		case 0:
			body = WrapAsValue(AmqpData.CreateNull());
			break;
		case 1:
			bool flag = ParseBoolean(value);
			body = WrapAsValue(AmqpData.CreateBoolean(flag));
			break;
		case 2:
			// Integer types parse a long and keep only the low bits of their width: for type 2,
			// "300" gives 300 & 255 = 44, and for type 7, "40000" keeps 40000, which the short
			// cast turns into -25536.
			int number = (int)(EncodingHelper.ParseLong(value) & 255);
			body = WrapAsValue(AmqpData.CreateUByte(number));
			break;
		case 3:
			number = (int)(EncodingHelper.ParseLong(value) & 65535);
			body = WrapAsValue(AmqpData.CreateUShort(number));
			break;
		case 4:
			long longValue = EncodingHelper.ParseLong(value) & 4294967295L;
			body = WrapAsValue(AmqpData.CreateUInt(longValue));
			break;
		case 5:
			longValue = ParseULong(value);
			body = WrapAsValue(AmqpData.CreateULong(longValue));
			break;
		case 6:
			// Type 6 masks to one byte, so "-1" becomes 255 before CreateByte.
			byte byteValue = (byte)(EncodingHelper.ParseLong(value) & 255);
			body = WrapAsValue(AmqpData.CreateByte(byteValue));
			break;
		case 7:
			short shortValue = (short)(EncodingHelper.ParseLong(value) & 65535);
			body = WrapAsValue(AmqpData.CreateShort(shortValue));
			break;
		case 8:
			number = (int)(EncodingHelper.ParseLong(value) & 4294967295L);
			body = WrapAsValue(AmqpData.CreateInt(number));
			break;
		case 9:
			longValue = EncodingHelper.ParseLong(value);
			body = WrapAsValue(AmqpData.CreateLong(longValue));
			break;
		case 10:
			// Float and double use Single.Parse and Double.Parse with the current culture and
			// throw FormatException on text they cannot read.
			body = WrapAsValue(AmqpData.CreateFloat(ParseFloat(value)));
			break;
		case 11:
			body = WrapAsValue(AmqpData.CreateDouble(ParseDouble(value)));
			break;
		case 12:
			byte[] bytes = EncodingHelper.FromHex(value);

			body = WrapAsValue(AmqpData.CreateDecimal(bytes));
			break;
		case 13:
			// Only the first character is used; an empty value throws IndexOutOfRangeException.
			char character = value[0];

			body = WrapAsValue(AmqpData.CreateChar(character));
			break;
		case 14:
			long timestamp = EncodingHelper.ParseLong(value);
			body = WrapAsValue(AmqpData.CreateTimestamp(timestamp));
			break;
		case 15:
			body = WrapAsValue(AmqpData.CreateUuid(value));
			break;
		case 16:
			bytes = EncodingHelper.FromHex(value);
			body = WrapAsValue(AmqpData.CreateBinary(bytes));
			break;
		case 17:
			body = WrapAsValue(AmqpData.CreateString(value));
			break;
		case 18:
			body = WrapAsValue(AmqpData.CreateSymbol(value));
			break;
		case 19:
			// Type 19 does not go through WrapAsValue: the text is treated as JSON and
			// WrapValueJson chooses the descriptor.
			LoadTypedValue(value);
			break;
		default:
			throw new AmqpException(202, "Invalid value type.");
		}
	}

	public int GetValueType() {
		return valueType;
	}

	public void SetValueType(int value) {
		// Only 0 through 19 are accepted, matching the cases of GetTypedValueText and
		// SetTypedValueText.
		if (value < 0 || value > 19) throw new AmqpException(202, "Invalid value type.");
		valueType = value;
	}

	public string GetDescriptorText() {
		// Needs a body; the JSON form follows IsSimplifiedJsonFormat, and StripDescriptor then
		// drops the section descriptor.
		return StripDescriptor(body.ToJson(IsSimplifiedJsonFormat()));
	}

	public void LoadTypedValue(string json) {
		// The old body is replaced by a fresh one decoded from the wrapped JSON; this method
		// itself does not call EnsureEditable.
		body = new AmqpData();
		json = WrapValueJson(json);
		body.FromJson(json);
	}

	/// <summary>
	/// encoded caches the output of BuildBytes for GetBytes and ReadBytes, and readOffset counts
	/// how many of those bytes ReadBytes has already handed out.
	/// </summary>
	private byte[] encoded = null;
	private int readOffset = 0;
	private AmqpConnection connection = null;
	private MessageSegment session = null;
	private LinkState link = null;
	private int sequence = 0;
	/// <summary>
	/// Frames given to AddFrame, kept in order; ParseSections joins their payloads into one stream.
	/// </summary>
	private NativeList frames = new NativeList();
	private HeaderFrame header = null;
	private AmqpData deliveryAnnotations = null;
	private AmqpData messageAnnotations = null;
	private PropertiesFrame properties = null;
	private AmqpData applicationProperties = null;
	private AmqpData body = null;
	private AmqpData footer = null;
	private bool receivedSettled = false;
	private long deliveryId = 0L;
	private int valueType = 0;
	/// <summary>
	/// settled is the local flag set by SetSettled, separate from receivedSettled; direction 0
	/// allows edits while 1 and 2 block them.
	/// </summary>
	private bool settled = true;
	private int direction = 0;
	/// <summary>
	/// Reset gives the defaults: settled, direction 0, value type 0 and no sections.
	/// </summary>
	public DataMessage() {
		Reset();
	}

	public MessageSegment GetSession() {
		return session;
	}

	public LinkState GetLink() { return link; }

	public void SetConnection(AmqpConnection value) {
		connection = value;
	}

	public void SetSession(MessageSegment value) {
		session = value;
	}

	public void SetLink(LinkState value) {
		link = value;
	}

	public void SetSequence(int value) {
		sequence = value;
	}

	public Frame GetFrame(int index) {
			return (Frame)frames.GetItem(index);
	}

	public void AddFrame(Frame frame) {
		frames.Add(frame);
	}

	public int GetFrameCount() {
		return frames.GetCount();
	}

	public void SetReceivedSettled(bool value) {
		receivedSettled = value;
	}

	public bool IsReceivedSettled() {
		return receivedSettled;
	}

	public long GetDeliveryId() {
		return deliveryId;
	}

	public void SetDeliveryId(long value) {
		deliveryId = value;
	}

	public bool IsSimplifiedJsonFormat() {
		// With no connection the simplified format is assumed.
		return connection == null || connection.IsSimplifiedJsonFormat();
	}

	/// <summary>
	/// Copies link name, header, properties, body, value type, settled flag and connection only. Annotations, footer,
	/// direction and session and link references stay as they were, and a section missing in the source is not
	/// cleared here.
	/// </summary>
	public void CopyFrom(DataMessage other) {
		linkName = other.linkName;
		if (other.header != null) {
			header = new HeaderFrame();
			header.CopyFrom(other.header);
		}
		if (other.properties != null) {
			properties = new PropertiesFrame();
			properties.CopyFrom(other.properties);
		}
		if (other.body != null) {
			body = other.body.Clone();
		}
		valueType = other.valueType;
		settled = other.settled;
		connection = other.connection;
	}

	public void Reset() {
		header = null;
		deliveryAnnotations = null;
		messageAnnotations = null;
		properties = null;
		applicationProperties = null;
		body = null;
		footer = null;
		linkName = "";
		// Dropping the cached bytes and the offset makes the next GetBytes re-encode and ReadBytes
		// start again from zero.
		encoded = null;
		readOffset = 0;
		session = null;
		link = null;
		sequence = 0;
		frames = new NativeList();
		receivedSettled = false;
		deliveryId = 0L;
		valueType = 0;
		settled = true;
		direction = 0;
		connection = null;
	}

	private byte[] BuildBytes() {
		ByteBuffer buffer = new ByteBuffer();
		// Only header, properties and body are written, in that order; annotations, application
		// properties and footer never reach the output.
		if (header != null) buffer.WriteBytes(header.Encode());
		if (properties != null) {
			// Unless the value type is 16 (binary), the content type and content encoding are
			// cleared on the shared properties object before encoding, so this changes the
			// message's own properties too.
			if (valueType != 16) {
				properties.SetContentType(null);
				properties.SetContentEncoding(null);
			}
			buffer.WriteBytes(properties.Encode());
		}
		if (body != null) buffer.WriteBytes(body.Encode());
		return buffer.ToBytes();
	}

	public int GetReadOffset() {
		return readOffset;
	}

	public byte[] GetBytes() {
		// The bytes are built once; edits after this call do not change what GetBytes or ReadBytes
		// return until Reset clears the cache.
		if (encoded == null) encoded = BuildBytes();
		return encoded;
	}

	public long GetByteLength() {
		return GetBytes().Length;
	}

	public long GetRemainingBytes() {
		return GetByteLength() - readOffset;
	}

	public int ReadBytes(byte[] buffer, int count) {
		// GetRemainingBytes encodes on first use, so encoded is filled before the copy below. Each
		// call copies the smaller of count and what is left: with 10 bytes and count 4, calls
		// return 4, 4, 2 and then -1.
		if (!(GetRemainingBytes() > 0L)) return -1; else {
			int length = (int)(GetRemainingBytes() > count ? count : GetRemainingBytes());
			Clock.CopyBytes(encoded, readOffset, buffer, 0, length);
			readOffset += length;
			return length;
		}
	}

	public void ParseSections() {
		ByteBuffer buffer = new ByteBuffer();
		int index = 0;
		// Payloads of all frames are joined into one buffer before decoding, so sections are read
		// from the combined stream rather than frame by frame.
		while (index < GetFrameCount()) {
			buffer.WriteBytes(GetFrame(index).Payload());
			index++;
		}
		buffer.Rewind();
		// Decoding runs until the buffer is empty; a section of a kind seen before replaces the
		// earlier one, and fields for sections absent from the stream keep their values.
		while ((buffer.GetRemaining() > 0)) {
			AmqpData section = new AmqpData();
			section.Decode(buffer);
			long descriptor = section.GetDescriptor().AsULong();
			if (descriptor == HeaderDescriptor) {
				header = new HeaderFrame();
				header.CopyFrom(section);
			} else if (descriptor == DeliveryAnnotationsDescriptor) {
				deliveryAnnotations = section;
			} else if (descriptor == MessageAnnotationsDescriptor) {
				messageAnnotations = section;
			} else if (descriptor == PropertiesDescriptor) {
				properties = new PropertiesFrame();
				properties.CopyFrom(section);
			} else if (descriptor == ApplicationPropertiesDescriptor) {
				applicationProperties = section;
			} else if (descriptor == ValueDescriptor || descriptor == DataDescriptor || descriptor == SequenceDescriptor) {
				body = section;
				// The body's wire type code sets valueType, so GetTypedValueText later picks the
				// matching accessor.
				valueType = GetValueTypeCode(section);
			} else if (descriptor == FooterDescriptor) {
				footer = section;
			} else {
				// Any descriptor outside the known sections stops parsing with error 601; sections
				// already decoded stay assigned.
				throw new AmqpException(601, "Malformed data.");
			}
		}
	}

	private string StripDescriptor(string json) {
		// Parses the JSON into a tree only to test which members exist.
		TableWriter reader = new TableWriter(null, new Object());
		reader.SetKeepTree(true);
		reader.SetInput(json);
		reader.Parse();
		if (reader.HasElement("/json/descriptor")) {
			// With a descriptor but no type member, only the value member's text is returned.
			if (!reader.HasElement("/json/type")) {
				reader.Select("/json/value");
				return reader.GetText();
			} else {
				reader.Select("/json/descriptor");
				string descriptor = reader.GetMemberText();
				// Otherwise the descriptor's member text plus the following comma is cut from the
				// original string at its first occurrence, keeping everything around it.
				int position = json.IndexOf(descriptor + ",");
				return (EncodingHelper.Slice(json, 0, position) + EncodingHelper.Substring(json, position + descriptor.Length + 1));
			}
		}
		// JSON without a descriptor is returned unchanged.
		return json;
	}

	private string WrapValueJson(string json) {
		TableWriter reader = new TableWriter(null, new Object());
		reader.Config("ShowXTextForComplexElement=true");
		reader.SetKeepTree(true);
		reader.SetInput(json);
		reader.Parse();
		TableWriter writer = new TableWriter(null, new Object());
		writer.WriteStartObject();
		// Input that already has a type member keeps it: list maps to the sequence descriptor
		// (118), binary to the data descriptor (117), and any other type to the value descriptor
		// (119).
		if (reader.TrySelect("json/type")) {
			string type = reader.GetText();
			if (type.Equals("list")) {
				WriteDescriptor(writer, SequenceDescriptor);
			} else if (type.Equals("binary")) {
				WriteDescriptor(writer, DataDescriptor);
			} else {
				WriteDescriptor(writer, ValueDescriptor);
			}
			writer.WriteProperty("type", type, 6);
			reader.Select("/json/value");
			writer.WriteProperty("value", reader.GetText(), 6);
		} else {
			// A bare root value is wrapped as a value section by its kind: 5 becomes null, 4
			// boolean and 2 a string holding the original text; any other kind throws error 202.
			WriteDescriptor(writer, ValueDescriptor);
			reader.Select("/");
			int kind = reader.GetKind();
			if (kind == 5) {
				WriteTypedValue(writer, "null", "null", 5);
			} else if (kind == 4) {
				WriteTypedValue(writer, "boolean", json, 4);
			} else if (kind == 2) {
				WriteTypedValue(writer, "string", json, 6);
			} else {
				throw new AmqpException(202, "Invalid JSON.");
			}
		}
		writer.WriteEndObject();
		return writer.GetOutput();
	}

	private void WriteDescriptor(TableWriter writer, long descriptor) {
		// Writes the descriptor as a nested object whose type is "ulong" and whose value is the
		// number as text, e.g. "119" for ValueDescriptor.
		TableWriter inner = new TableWriter(null, new Object());
		inner.WriteStartObject();
		inner.WriteProperty("type", "ulong", 2);
		inner.WriteProperty("value", descriptor + "", 3);
		inner.WriteEndObject();
		writer.WriteProperty("descriptor", inner.GetOutput(), 6);
	}

	private void WriteTypedValue(TableWriter writer, String type, String value, int kind) {
		writer.WriteProperty("type", type, 2);
		writer.WriteProperty("value", value, kind);
	}

	/// <summary>
	/// Editing is refused by direction, not by the settled flag.
	/// </summary>
	private void EnsureEditable() {
		if (direction == 1) throw new AmqpException(605, "Outgoing messages cannot be edited.");
		if (direction == 2) throw new AmqpException(605, "Incoming messages cannot be edited.");
	}

	private AmqpData WrapAsValue(AmqpData value) {
		// Every scalar body, binary included, is tagged with ValueDescriptor (119) while keeping
		// the type code and value bytes of the value built by AmqpData.
		AmqpData wrapped = new AmqpData();
		wrapped.SetDescriptor(AmqpData.CreateULong(ValueDescriptor));
		wrapped.SetTypeCode(value.GetTypeCode());
		wrapped.SetValueBytes(value.GetValueBytes());
		return wrapped;
	}

	private float ParseFloat(string value) {
		return Single.Parse(value);
	}

	private double ParseDouble(string value) {
		return Double.Parse(value);
	}

	private bool ParseBoolean(string value) {
		return Boolean.Parse(value); 
	}

	private long ParseULong(string value) {
		// When IsNullOrEmpty(value) is true the result is 0. Otherwise the text is parsed as unsigned, and
		// values above long.MaxValue keep their bits as a negative long.
		return (EncodingHelper.IsNullOrEmpty(value) ? 0 : (long) Convert.ToUInt64(value));
	}

	private int GetValueTypeCode(AmqpData value) {
		// Maps a wire type code to a value type from 0 to 19. Several codes fold into one, e.g.
		// 65, 66 and 86 all give 1, and any code not listed gives 19, which is read back as
		// descriptor JSON.
		int code = value.GetTypeCode();
		switch (code) {
		case 64: return 0;
		case 65:
		case 66:
		case 86: return 1;
		case 80: return 2;
		case 96: return 3;
		case 67:
		case 82:
		case 112: return 4;
		case 68:
		case 83:
		case 128: return 5;
		case 81: return 6;
		case 97: return 7;
		case 84:
		case 113: return 8;
		case 85:
		case 129: return 9;
		case 114: return 10;
		case 130: return 11;
		case 116:
		case 132:
		case 148: return 12;
		case 115: return 13;
		case 131: return 14;
		case 152: return 15;
		case 160:
		case 176: return 16;
		case 161:
		case 177: return 17;
		case 163:
		case 179: return 18;
	}
		return 19;
	}

	/// <summary>
	/// Section descriptors that ParseSections dispatches on; 117, 118 and 119 mark the three body
	/// forms, and a body under any of them sets valueType from its type code.
	/// </summary>
	private static long HeaderDescriptor = 112L;

	private static long DeliveryAnnotationsDescriptor = 113L;

	private static long MessageAnnotationsDescriptor = 114L;

	private static long PropertiesDescriptor = 115L;

	private static long ApplicationPropertiesDescriptor = 116L;

	private static long DataDescriptor = 117L;

	private static long SequenceDescriptor = 118L;

	private static long ValueDescriptor = 119L;

	private static long FooterDescriptor = 120L;
}
}
