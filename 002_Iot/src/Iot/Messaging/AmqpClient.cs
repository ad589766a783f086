using System.Text;

namespace Iot.Messaging {
	/// <summary>
	/// Text helpers of the Amqp component's event arguments.
	/// </summary>
	internal static class AmqpClient {
		internal static class TextConverter {
			/// <summary>
			/// Decodes data with the named charset (UTF-8 when none is given).
			/// </summary>
			public static string GetString(byte[] data, string charset) {
				if (data == null) return null;
				return Encoding.GetEncoding(charset == null ? "UTF-8" : charset).GetString(data);
			}
		}
	}
}
