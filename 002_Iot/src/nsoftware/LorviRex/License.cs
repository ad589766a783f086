using System;
using System.ComponentModel;

namespace nsoftware.LorviRex {
	/// <summary>
	/// A licence granted in a licence context; it holds the key that Add records for the
	/// component type. The key is not registered anywhere else.
	/// </summary>
	public class License : System.ComponentModel.License {
		private string key;

		public License(LicenseContext context) {
		}

		public void Add(string key, Type type) {
			this.key = key;
		}

		public override string LicenseKey {
			get { return key; }
		}

		public override void Dispose() {
			key = null;
		}
	}
}
