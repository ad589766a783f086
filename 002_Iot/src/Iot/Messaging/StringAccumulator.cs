using System.Text;

namespace Iot.Messaging {
	/// <summary>String builder whose appends return itself, so they chain.</summary>
	internal class StringAccumulator {
		private StringBuilder text = new StringBuilder();

		public StringAccumulator Append(string value) {
			text.Append(value);
			return this;
		}

		public StringAccumulator Append(char value) {
			text.Append(value);
			return this;
		}

		/// <summary>The text built so far.</summary>
		public string GetText() {
			return text.ToString();
		}
	}
}
