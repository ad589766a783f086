using System;
using System.Globalization;
using System.Text;

namespace Iot.Messaging {
	/// <summary>Builds the text of a log line: formatted text, plain text and hex dumps.</summary>
	internal class LogEntry {
		private StringBuilder text = new StringBuilder();

		/// <summary>
		/// Appends format with each %s or %d replaced by the next argument; %% gives a percent sign.
		/// </summary>
		public void AppendFormat(string format, params object[] args) {
			int next = 0;
			for (int i = 0; i < format.Length; i++) {
				char ch = format[i];
				if (ch == '%' && i + 1 < format.Length) {
					char kind = format[i + 1];
					if (kind == '%') {
						text.Append('%');
						i++;
						continue;
					}
					if ((kind == 's' || kind == 'd') && next < args.Length) {
						text.Append(Convert.ToString(args[next++], CultureInfo.InvariantCulture));
						i++;
						continue;
					}
				}
				text.Append(ch);
			}
		}

		public void Append(string value) {
			text.Append(value);
		}

		/// <summary>Appends a hex dump of data, 16 bytes a line, with offsets and printable characters.</summary>
		public void AppendHexDump(byte[] data) {
			for (int offset = 0; offset < data.Length; offset += 16) {
				int n = Math.Min(16, data.Length - offset);
				text.Append(offset.ToString("X4")).Append(": ");
				for (int i = 0; i < 16; i++)
					text.Append(i < n ? data[offset + i].ToString("X2") + " " : "   ");
				text.Append(' ');
				for (int i = 0; i < n; i++) {
					byte b = data[offset + i];
					text.Append(b >= 32 && b < 127 ? (char)b : '.');
				}
				text.Append("\r\n");
			}
		}

		/// <summary>The text built so far.</summary>
		public string GetText() {
			return text.ToString();
		}

		/// <summary>The text built so far (same as GetText).</summary>
		public string ToText() {
			return text.ToString();
		}
	}
}
