using System;
using System.Collections;

namespace Iot.Messaging {
	/// <summary>
	/// The runtime keys given to the components (constructor argument or RuntimeLicense), recorded
	/// per product code and component type. It makes no key: Check returns only what Init recorded.
	/// </summary>
	internal static class LicenseKeyLookup {
		private static readonly Hashtable keys = new Hashtable();

		/// <summary>
		/// Records the key for the product and type; a null or empty key records nothing.
		/// </summary>
		public static void Init(int productCode, Type type, string key) {
			if (key == null || key.Length == 0) return;
			lock (keys) keys[Name(productCode, type)] = key;
		}

		/// <summary>
		/// The key recorded for the product and type, or null when none was given. length receives
		/// the length of the key (0 when there is none).
		/// </summary>
		public static string Check(int productCode, Type type, ref int length) {
			string key;
			lock (keys) key = (string)keys[Name(productCode, type)];
			length = key == null ? 0 : key.Length;
			return key;
		}

		private static string Name(int productCode, Type type) {
			return productCode + ":" + type.FullName;
		}
	}
}
