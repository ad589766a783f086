using System;
using System.Text;

namespace Iot.Messaging {
	/// <summary>
	/// Big-endian reader and writer over a byte array, for encoding and decoding frames. Writes
	/// append at the end; reads advance a read position (Position) from the start.
	/// </summary>
	internal class ByteBuffer {
		private byte[] data;
		private int count;
		private int position;

		/// <summary>An empty buffer to write to.</summary>
		public ByteBuffer() {
			data = new byte[64];
		}

		/// <summary>A buffer over data (not copied), to read from.</summary>
		public ByteBuffer(byte[] data) {
			this.data = data;
			count = data.Length;
		}

		/// <summary>Number of bytes held.</summary>
		internal int Length {
			get { return count; }
		}

		/// <summary>Read position.</summary>
		internal int Position {
			get { return position; }
		}

		/* ----- Writing ----- */

		/// <summary>Writes the low 8 bits of value.</summary>
		public void WriteByte(int value) {
			Grow(1);
			data[count++] = (byte)value;
		}

		public void WriteByte(char value) {
			WriteByte((int)value);
		}

		public void WriteOctet(byte value) {
			WriteByte(value);
		}

		/// <summary>Writes a 16-bit value.</summary>
		public void WriteInt16(int value) {
			Put(value, 2);
		}

		/// <summary>Writes a 16-bit value (AMQP 0-9-1 short and ushort).</summary>
		public void WriteInt16(long value) {
			Put(value, 2);
		}

		/// <summary>Writes a 32-bit value.</summary>
		public void WriteInt32(int value) {
			Put(value, 4);
		}

		/// <summary>Writes a 32-bit value (AMQP 0-9-1 int and uint).</summary>
		public void WriteInt32(long value) {
			Put(value, 4);
		}

		/// <summary>Writes a 64-bit value.</summary>
		public void WriteInt64(long value) {
			Put(value, 8);
		}

		public void WriteBytes(byte[] bytes) {
			WriteBytes(bytes, 0, bytes.Length);
		}

		public void WriteBytes(byte[] bytes, int offset, int length) {
			Grow(length);
			Buffer.BlockCopy(bytes, offset, data, count, length);
			count += length;
		}

		/// <summary>Writes a long string: 32-bit length, then the UTF-8 bytes.</summary>
		public void WriteLongString(string value) {
			WriteLongString(Encoding.UTF8.GetBytes(value));
		}

		/// <summary>Writes 32-bit length, then the bytes.</summary>
		public void WriteLongString(byte[] bytes) {
			WriteInt32(bytes.Length);
			WriteBytes(bytes);
		}

		/// <summary>Overwrites the byte at index.</summary>
		public void SetByte(int index, byte value) {
			data[index] = value;
		}

		/// <summary>Overwrites the 32-bit value at index.</summary>
		public void SetInt32(int index, int value) {
			for (int i = 3; i >= 0; i--, value >>= 8)
				data[index + i] = (byte)value;
		}

		/// <summary>Empties the buffer.</summary>
		public void Clear() {
			count = 0;
			position = 0;
		}

		/* ----- Contents ----- */

		/// <summary>Number of bytes held.</summary>
		public int GetLength() {
			return count;
		}

		/// <summary>Byte at index.</summary>
		public byte GetByte(int index) {
			return data[index];
		}

		/// <summary>Copy of all bytes held.</summary>
		public byte[] ToBytes() {
			return GetBytes(0, count);
		}

		/// <summary>Copy of length bytes from offset.</summary>
		public byte[] GetBytes(int offset, int length) {
			byte[] result = new byte[length];
			Buffer.BlockCopy(data, offset, result, 0, length);
			return result;
		}

		/* ----- Reading ----- */

		/// <summary>Moves the read position back to the start.</summary>
		public void Rewind() {
			position = 0;
		}

		/// <summary>Sets the read position.</summary>
		public void SetPosition(int index) {
			position = index;
		}

		/// <summary>Read position.</summary>
		public int GetPosition() {
			return position;
		}

		/// <summary>Bytes left to read.</summary>
		public int GetRemaining() {
			return count - position;
		}

		public byte ReadByte() {
			Need(1);
			return data[position++];
		}

		/// <summary>Reads a signed 16-bit value.</summary>
		public int ReadInt16() {
			return (short)Get(2);
		}

		/// <summary>Reads a signed 32-bit value.</summary>
		public int ReadInt32() {
			return (int)Get(4);
		}

		/// <summary>Reads a 64-bit value.</summary>
		public long ReadInt64() {
			return Get(8);
		}

		public byte[] ReadBytes(int length) {
			Need(length);
			byte[] result = GetBytes(position, length);
			position += length;
			return result;
		}

		/// <summary>Reads a long string: 32-bit length, then UTF-8 bytes.</summary>
		public string ReadLongString() {
			return Encoding.UTF8.GetString(ReadBytes(ReadInt32()));
		}

		private void Put(long value, int size) {
			Grow(size);
			for (int i = size - 1; i >= 0; i--, value >>= 8)
				data[count + i] = (byte)value;
			count += size;
		}

		private long Get(int size) {
			Need(size);
			long value = 0;
			for (int i = 0; i < size; i++)
				value = (value << 8) | data[position++];
			return value;
		}

		private void Need(int length) {
			if (length < 0 || length > count - position)
				throw new AmqpException(604, "Malformed data; unexpected end of data.");
		}

		private void Grow(int extra) {
			if (count + extra <= data.Length) return;
			byte[] larger = new byte[Math.Max(count + extra, data.Length * 2)];
			Buffer.BlockCopy(data, 0, larger, 0, count);
			data = larger;
		}
	}
}
