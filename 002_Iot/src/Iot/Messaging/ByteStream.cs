using System;

/// <summary>
/// Growable byte buffer: the receive and send queues of the connections and the data of STOMP
/// frames. It also serves as a simple in-memory stream (Read reads, Write writes, Close closes).
/// </summary>
internal class ByteStream {
	private byte[] data = new byte[0];
	private int count;
	private int readPosition;

	public ByteStream() {
	}

	public ByteStream(byte[] bytes) : this(bytes, 0, bytes.Length) {
	}

	/// <summary>A stream holding a copy of length bytes of bytes from offset.</summary>
	public ByteStream(byte[] bytes, int offset, int length) {
		WriteBytes(bytes, offset, length);
	}

	/// <summary>Number of bytes held.</summary>
	public int GetLength() {
		return count;
	}

	/// <summary>Copy of all bytes held.</summary>
	public byte[] ToBytes() {
		return GetBytes(0, count);
	}

	/// <summary>The backing array; only the first GetLength() bytes are valid.</summary>
	public byte[] GetBuffer() {
		return data;
	}

	/// <summary>Copy of length bytes from offset.</summary>
	public byte[] GetBytes(int offset, int length) {
		byte[] result = new byte[length];
		Buffer.BlockCopy(data, offset, result, 0, length);
		return result;
	}

	/// <summary>Byte at index.</summary>
	public int GetByte(int index) {
		return data[index];
	}

	/// <summary>Appends bytes.</summary>
	public void WriteBytes(byte[] bytes) {
		WriteBytes(bytes, 0, bytes.Length);
	}

	/// <summary>Writes bytes (stream use); same as WriteBytes.</summary>
	public void Write(byte[] bytes) {
		WriteBytes(bytes);
	}

	/// <summary>Appends one byte.</summary>
	public void WriteByte(byte value) {
		Grow(1);
		data[count++] = value;
	}

	/// <summary>
	/// Appends up to length bytes of bytes from offset; length is clamped to what is left after
	/// offset.
	/// </summary>
	public void WriteBytes(byte[] bytes, int offset, int length) {
		length = Math.Min(length, bytes.Length - offset);
		if (length <= 0) return;
		Grow(length);
		Buffer.BlockCopy(bytes, offset, data, count, length);
		count += length;
	}

	/// <summary>Removes length bytes from offset.</summary>
	public void Remove(int offset, int length) {
		length = Math.Min(length, count - offset);
		if (length <= 0) return;
		Buffer.BlockCopy(data, offset + length, data, offset, count - offset - length);
		count -= length;
		readPosition = Math.Min(readPosition, count);
	}

	/// <summary>Cuts the stream down to its first length bytes.</summary>
	public void Truncate(int length) {
		if (length < count) count = length;
		readPosition = Math.Min(readPosition, count);
	}

	/// <summary>Removes everything.</summary>
	public void Clear() {
		count = 0;
		readPosition = 0;
	}

	/// <summary>Index of the first occurrence of pattern, or -1.</summary>
	public int IndexOf(byte[] pattern) {
		return IndexOf(pattern, 0);
	}

	/// <summary>Index of the first occurrence of pattern at or after start, or -1.</summary>
	public int IndexOf(byte[] pattern, int start) {
		for (int i = Math.Max(start, 0); i <= count - pattern.Length; i++) {
			int j = 0;
			while (j < pattern.Length && data[i + j] == pattern[j]) j++;
			if (j == pattern.Length) return i;
		}
		return -1;
	}

	/// <summary>Reads up to length bytes into buffer at offset; returns the count read, 0 at the end.</summary>
	public int Read(byte[] buffer, int offset, int length) {
		int n = Math.Min(length, count - readPosition);
		if (n <= 0) return 0;
		Buffer.BlockCopy(data, readPosition, buffer, offset, n);
		readPosition += n;
		return n;
	}

	/// <summary>Closes the stream (stream use): the data is dropped.</summary>
	public void Close() {
		data = new byte[0];
		Clear();
	}

	/// <summary>Whether two arrays hold the same bytes.</summary>
	public static bool BytesEqual(byte[] a, byte[] b) {
		if (a == null || b == null) return a == b;
		if (a.Length != b.Length) return false;
		for (int i = 0; i < a.Length; i++)
			if (a[i] != b[i]) return false;
		return true;
	}

	private void Grow(int extra) {
		if (count + extra <= data.Length) return;
		byte[] larger = new byte[Math.Max(count + extra, Math.Max(data.Length * 2, 256))];
		Buffer.BlockCopy(data, 0, larger, 0, count);
		data = larger;
	}
}
