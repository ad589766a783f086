using System;
using System.Text;

namespace nsoftware.LorviRex {
	/// <summary>
	/// Holds the key text of a LicenseKey. A class named LicenseKey cannot override
	/// License.LicenseKey itself (CS0542), so this base does.
	/// </summary>
	internal abstract class LicenseKeyBase : System.ComponentModel.License {
		private string key;

		protected LicenseKeyBase(string key) {
			this.key = key;
		}

		public override string LicenseKey {
			get { return key; }
		}

		public override void Dispose() {
			key = null;
		}
	}

	/// <summary>
	/// The licence the providers return: the key as bytes in the system default code page with a
	/// trailing NUL, or null for a licence that carries no key.
	/// </summary>
	internal sealed class LicenseKey : LicenseKeyBase {
		public LicenseKey(byte[] key) : base(Decode(key)) {
		}

		private static string Decode(byte[] key) {
			if (key == null) return null;
			string text = Encoding.Default.GetString(key);
			int end = text.IndexOf('\0');
			return end < 0 ? text : text.Substring(0, end);
		}
	}
}
