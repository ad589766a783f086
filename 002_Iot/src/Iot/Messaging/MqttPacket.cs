/*
 * Models one MQTT control packet held in a ByteBuffer, with a decoding path and an encoding path.
 * For decoding, ParsePacket waits until a stream holds a whole packet, cuts it out and builds a
 * MqttPacket, or a PublishPacket for type 3. The constructor then splits the first byte into type
 * and flags and decodes the variable-length remaining length. For encoding, the int constructor
 * writes the first byte, callers append the body, and WriteFixedHeader inserts the encoded length
 * between the first byte and the body.
 */
namespace Iot.Messaging {
	internal class MqttPacket : PacketBase {
		private ByteBuffer buffer = null;
		private int packetType = 0;
		private int flags = 0;
		private int remainingLength = -1;
		private int lengthByteCount = 0;
		private int packetId = -1;

		/* ----- Constructors ----- */
		public MqttPacket(byte[] data) {
			buffer = new ByteBuffer(data);

			// The high nibble is the packet type and the low nibble holds the flags: bit 3 is
			// duplicate, bits 1 and 2 are QoS, and bit 0 is retain.
			packetType = (data[0] & 0xf0) >> 4;
			flags = data[0] & 0x0f;
			int[] lengthBytes = new int[1];
			this.remainingLength = DecodeRemainingLength(data, lengthBytes);
			this.lengthByteCount = lengthBytes[0];

			SkipFixedHeader();
			// The condition is true for types 4, 5, 6, 7, 9 and 11, which are the types whose
			// variable header begins with a packet ID. SkipFixedHeader then rewinds the read
			// position to just past the fixed header, so later reads start at the variable header
			// again.
			if (!(
			!(packetType != 4 && packetType != 5 && packetType != 6 && packetType != 7 && packetType != 9)
			? false :
			!(packetType == 11)
			)) {
				packetId = ReadUInt16();
				SkipFixedHeader();
			}
		}

		public MqttPacket(int type) {
			packetType = type;
			flags = 0;

			this.remainingLength = -1;
			this.lengthByteCount = 0;
			buffer = new ByteBuffer();
			// A length of -1 marks the packet as not yet framed, and ToBytes uses it to decide
			// whether to build the header.
			buffer.WriteByte((packetType << 4 | flags) & 255);
		}

		/* ----- Messages Common Methods ----- */

		/**
		 * Returns the message type.
		 */
		public int GetPacketType() {
			return packetType;
		}

		/**
		 * Gets the duplicate flag.<br>
		 * This value is only valid when decoding a message.
		 */
		public bool IsDuplicate() {
			return !((flags & 8) == 0);
		}

		/**
		 * Gets the retain flag.<br>
		 * This value is only valid when decoding a message.
		 */
		public bool IsRetained() {
			return !((flags & 1) == 0);
		}

		public int GetQos() {
			return (flags & 6) >> 1;
		}

		/**
		 * Gets the remaining length.<br>
		 * This value is only valid when decoding a message.
		 */
		public int GetRemainingLength() {
			return this.remainingLength;
		}

		public int GetPacketId() {
			return packetId;
		}

		public void SetDuplicate(bool duplicate) {
			if (duplicate) flags |= 8; else flags &= ~8;
			// Each setter rewrites byte 0 of the buffer, so the encoded first byte always matches
			// the flags field.
			buffer.SetByte(0, (byte)((this.packetType << 4 | flags) & 255));
		}

		public void SetRetain(bool retain) {
			if (retain) flags |= 1; else flags &= ~1;
			buffer.SetByte(0, (byte)((this.packetType << 4 | flags) & 255));
		}

		public void SetQos(int qos) {
			flags &= ~6;
			// Bits 1 and 2 are cleared first. For example, QoS 2 sets flags to 4 and QoS 0 leaves
			// both bits clear.
			if (qos > 0) flags |= (qos << 1);
			buffer.SetByte(0, (byte)((packetType << 4 | flags) & 255));
		}

		public void SetPacketId(int id) {
			packetId = id;
		}

		public void WriteBytes(byte[] data) {
			buffer.WriteBytes(data);
		}

		public void WriteString(string text) {
			byte[] bytes = EncodingHelper.StringToBytes(text);
			// Strings carry a 2-byte length prefix, and ReadString reads that same layout back.
			buffer.WriteInt16(bytes.Length);
			buffer.WriteBytes(bytes);
		}

		public void WriteByte(int value) {
			buffer.WriteByte(value);
		}

		public void WritePacketId(int id) {
			buffer.WriteInt16(id);
		}

		public byte[] ToBytes() {
			// Framing happens once, so all body writes must come before the first ToBytes. Once
			// remainingLength is set, the header is not rebuilt.
			if (this.remainingLength < 0) {
				this.WriteFixedHeader();
			}
			return buffer.ToBytes();
		}

		public void SkipFixedHeader() {
			// The position is one type byte plus however many length bytes were decoded.
			buffer.SetPosition(this.lengthByteCount + 1);
		}

		public byte ReadByte() {
			return buffer.ReadByte();
		}

		public string ReadString() {
			int length = buffer.ReadInt16();
			byte[] bytes = buffer.ReadBytes(length);
			return EncodingHelper.BytesToString(bytes);
		}

		public int ReadUInt16() {
			// Masking turns a signed 16-bit read into 0 to 65535.
			return buffer.ReadInt16() & 0xffff;
		}

		public byte[] ReadBytes(int count) {
			return buffer.ReadBytes(count);
		}

		/* ----- Messages Common Static Methods ----- */

		public static string GetPacketTypeName(int type) {
			// Types outside 1 to 14 get UNKNOWN, so PacketTypeNames is never indexed out of range.
			if (!(type < 1
			? false
			: type <= 14)) return "UNKNOWN"; else return PacketTypeNames[type];
		}

		public static MqttPacket ParsePacket(ByteStream stream) {
			byte[] header;
			int[] lengthBytes;
			int length;
			int total;
			int type;
			MqttPacket packet;

			bool ok = stream.GetLength() >= 2;
			if (!ok)
				return null;

			// At most 5 bytes are needed: the type byte plus up to 4 length bytes.
			header = (stream.GetLength() > 5
			? stream.GetBytes(0, 5)
			: stream.ToBytes());

			lengthBytes = new int[1];
			length = DecodeRemainingLength(header, lengthBytes);
			ok = !(length == -1);
			if (!ok)
				return null;

			total = 1 + lengthBytes[0] + length;
			// Each null return leaves the stream untouched, so the caller can retry once more
			// bytes have arrived.
			ok = total <= stream.GetLength();
			if (!ok)
				return null;

			type = ((header[0] & 0xf0) >> 4);
			packet = null;
			ok = !(type == 3);
			if (!ok) {
				packet = new PublishPacket(stream.GetBytes(0, total));
			}
			else {
				packet = new MqttPacket(stream.GetBytes(0, total));
			}

			// Only a complete packet is consumed, and any following packet stays at the front of
			// the stream.
			stream.Remove(0, total);
			return packet;
		}

		/// <summary>
		/// Decodes base 128, low group first: each byte adds its low 7 bits times 128 to the power
		/// of its position, and a set high bit means another byte follows. For example, 0xC1 0x02
		/// gives 65 + 2 × 128 = 321 with 2 length bytes. The method returns -1 if the data ends
		/// while a continuation bit is still set.
		/// </summary>
		private static int DecodeRemainingLength(byte[] data, int[] lengthBytes) {
			byte digit;
			int value = 0;
			int multiplier = 1;
			int index = 1;
			bool more;

			do {
				more = index < data.Length;
				if (!more)
					return -1;
				digit = data[index];
				index++;
				value += (digit & 0x7f) * multiplier;
				multiplier *= 128;
				more = !((digit & 0x80) == 0);
			} while (more);

			more = lengthBytes == null;
			if (!more)
				lengthBytes[0] = index - 1;

			return value;
		}

		protected internal void WriteFixedHeader() {

			// The buffer holds only the first byte and the body at this point, so everything after
			// byte 0 counts toward the length.
			this.remainingLength = buffer.GetLength() - 1;
			byte firstByte = buffer.GetByte(0);
			byte[] body = buffer.GetBytes(1, this.remainingLength);

			this.lengthByteCount = 0;
			long remaining = this.remainingLength;
			byte[] encoded = new byte[4];
			byte digit = 0;

			bool test;
			do {
				// Encodes in the same base-128 order that DecodeRemainingLength reads. For
				// example, a 200-byte body gives 72 with the high bit set (0xC8), then 1, so the
				// header is C8 01 and 2 bytes long. The loop stops after 4 bytes.
				digit = (byte)(remaining % 128);
				remaining /= 128;
				test = remaining <= 0;
				if (!test)
					digit |= 0x80;
				encoded[lengthByteCount++] = digit;

				test = remaining > 0 && this.lengthByteCount < 4;
			} while (test);

			// The buffer is rebuilt as first byte, length bytes, then body.
			buffer.Clear();
			buffer.WriteOctet(firstByte);
			buffer.WriteBytes(encoded, 0, this.lengthByteCount);
			buffer.WriteBytes(body);
		}

		private static string[] PacketTypeNames = {
			"", "CONNECT", "CONNACK", "PUBLISH", "PUBACK", "PUBREC", "PUBREL",
			"PUBCOMP", "SUBSCRIBE", "SUBACK", "UNSUBSCRIBE", "UNSUBACK", "PINGREQ",
			"PINGRESP", "DISCONNECT"
		};
	}
}
