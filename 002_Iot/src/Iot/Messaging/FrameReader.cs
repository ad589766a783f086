using System;
using System.Globalization;

namespace Iot.Messaging {
	/// <summary>
	/// One Config setting: "name=value" sets it, "name" reads it. The name may carry a parameter
	/// in brackets, "name[parameter]" (for example the link of SenderSettleMode).
	/// </summary>
	internal class FrameReader {
		private string name;
		private string parameter = "";
		private string value;

		public FrameReader(string setting) {
			int equals = setting.IndexOf('=');
			name = equals < 0 ? setting : setting.Substring(0, equals);
			value = equals < 0 ? null : setting.Substring(equals + 1);
			name = name.Trim();
			int open = name.IndexOf('[');
			if (open >= 0 && name.EndsWith("]")) {
				parameter = name.Substring(open + 1, name.Length - open - 2);
				name = name.Substring(0, open).Trim();
			}
		}

		/// <summary>Whether this is the setting named settingName (case-insensitive).</summary>
		public bool IsNamed(string settingName) {
			return string.Equals(name, settingName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Whether the setting is read (no value given).</summary>
		public bool IsQuery() {
			return value == null;
		}

		/// <summary>The value as text.</summary>
		public string GetValue() {
			return value == null ? "" : value;
		}

		/// <summary>The value as text (same as GetValue).</summary>
		public string GetString() {
			return GetValue();
		}

		/// <summary>The parameter in brackets after the name, "" if none.</summary>
		public string GetParameter() {
			return parameter;
		}

		/// <summary>The value as an int.</summary>
		public int GetInt() {
			return (int)Number(int.MinValue, int.MaxValue);
		}

		/// <summary>The value as a long.</summary>
		public long GetLong() {
			return Number(long.MinValue, long.MaxValue);
		}

		/// <summary>The value as a bool: "true" (any case) or "1" is true, anything else false.</summary>
		public bool GetBool() {
			string text = GetValue().Trim();
			return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
		}

		private long Number(long min, long max) {
			long number;
			if (!long.TryParse(GetValue().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < min || number > max)
				throw new AmqpException(202, "Invalid value '" + GetValue() + "' for setting '" + name + "'.");
			return number;
		}
	}
}
