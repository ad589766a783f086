using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Iot.Messaging {
	/// <summary>
	/// Conversions shared by the protocol classes. Text on the wire is UTF-8 (StringToBytes, BytesToString); AMQP 0-9-1
	/// short strings, HTTP text and file names map one byte to one char (Latin-1: StringToLatin1Bytes, Latin1BytesToString); AMQP
	/// symbols are ASCII (StringToAsciiBytes). Hex text is upper case; FromHex reads either case.
	/// </summary>
	internal static class EncodingHelper {
		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		public static bool IsNullOrEmpty(string value) {
			return value == null || value.Length == 0;
		}

		/// <summary>UTF-8 bytes of a string.</summary>
		public static byte[] StringToBytes(string value) {
			return Encoding.UTF8.GetBytes(value);
		}

		/// <summary>String from UTF-8 bytes; null gives "".</summary>
		public static string BytesToString(byte[] data) {
			return data == null ? "" : Encoding.UTF8.GetString(data);
		}

		/// <summary>UTF-8 text of length bytes of data from offset.</summary>
		public static string BytesToString(byte[] data, int offset, int length) {
			return Encoding.UTF8.GetString(data, offset, length);
		}

		/// <summary>One byte per char (Latin-1), so the byte count equals value.Length.</summary>
		public static byte[] StringToLatin1Bytes(string value) {
			return Latin1.GetBytes(value);
		}

		/// <summary>One char per byte (Latin-1).</summary>
		public static string Latin1BytesToString(byte[] data) {
			return Latin1.GetString(data);
		}

		/// <summary>ASCII bytes (AMQP symbols).</summary>
		public static byte[] StringToAsciiBytes(string value) {
			return Encoding.ASCII.GetBytes(value);
		}

		/// <summary>Hex text of the bytes, two upper-case digits per byte.</summary>
		public static string ToHex(byte[] data) {
			StringBuilder sb = new StringBuilder(data.Length * 2);
			foreach (byte b in data) sb.Append(b.ToString("X2"));
			return sb.ToString();
		}

		/// <summary>Bytes of hex text (two digits per byte).</summary>
		public static byte[] FromHex(string hex) {
			if (hex.Length % 2 != 0) throw new AmqpException(202, "Hex text must have an even number of digits.");
			byte[] data = new byte[hex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data[i]))
					throw new AmqpException(202, "Invalid hex text '" + hex + "'.");
			return data;
		}

		/// <summary>
		/// Whether the bytes are hex text: not empty, an even count, only hex digits. Such a long
		/// string is sent as the binary it encodes (AmqpConnection2.EncodeValue).
		/// </summary>
		public static bool IsHex(byte[] data) {
			if (data.Length == 0 || data.Length % 2 != 0) return false;
			foreach (byte b in data) {
				bool digit = (b >= '0' && b <= '9') || (b >= 'A' && b <= 'F') || (b >= 'a' && b <= 'f');
				if (!digit) return false;
			}
			return true;
		}

		/// <summary>Base64 text of the bytes.</summary>
		public static string Base64Encode(byte[] data) {
			return Convert.ToBase64String(data);
		}

		/// <summary>Hash of the data; algorithm 7 is SHA-1.</summary>
		public static byte[] ComputeHash(int algorithm, byte[] data) {
			if (algorithm != 7) throw new ArgumentException("Unsupported hash algorithm " + algorithm + ".");
			using (SHA1 sha = SHA1.Create()) return sha.ComputeHash(data);
		}

		/// <summary>Java-style substring from start up to, not including, end.</summary>
		public static string Slice(string value, int start, int end) {
			return value.Substring(start, end - start);
		}

		/// <summary>Substring from start to the end.</summary>
		public static string Substring(string value, int start) {
			return value.Substring(start);
		}

		/// <summary>Splits at every separator; empty parts are kept.</summary>
		public static string[] Split(string value, string separator) {
			return value.Split(new string[] { separator }, StringSplitOptions.None);
		}

		/// <summary>Integer value of the text; empty or blank text gives 0.</summary>
		public static int ParseInt(string value) {
			value = value.Trim();
			return value.Length == 0 ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
		}

		/// <summary>Long value of the text; empty or blank text gives 0.</summary>
		public static long ParseLong(string value) {
			value = value.Trim();
			return value.Length == 0 ? 0 : long.Parse(value, CultureInfo.InvariantCulture);
		}

		/// <summary>Case-insensitive equality.</summary>
		public static bool EqualsIgnoreCase(string a, string b) {
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>A new unique message id.</summary>
		public static string NewGuid() {
			return Guid.NewGuid().ToString();
		}

		/// <summary>Big-endian integer of length bytes from offset.</summary>
		public static int BytesToInt(byte[] data, int offset, int length) {
			return (int)BytesToLong(data, offset, length);
		}

		/// <summary>Big-endian long of length bytes from offset.</summary>
		public static long BytesToLong(byte[] data, int offset, int length) {
			long value = 0;
			for (int i = 0; i < length; i++)
				value = (value << 8) | data[offset + i];
			return value;
		}

		/// <summary>The low byteCount bytes of value, big-endian.</summary>
		public static byte[] LongToBytes(long value, int byteCount) {
			byte[] data = new byte[byteCount];
			for (int i = byteCount - 1; i >= 0; i--) {
				data[i] = (byte)value;
				value >>= 8;
			}
			return data;
		}

		/// <summary>Copy of length bytes of data from offset.</summary>
		public static byte[] CopyBytes(byte[] data, int offset, int length) {
			byte[] copy = new byte[length];
			Array.Copy(data, offset, copy, 0, length);
			return copy;
		}
	}
}
