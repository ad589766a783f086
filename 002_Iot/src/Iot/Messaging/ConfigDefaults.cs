using System;
using System.Security.Cryptography;
using System.Text;

namespace Iot.Messaging {
	/// <summary>Answers Config("NodeID").</summary>
	internal static class ConfigDefaults {
		/// <summary>A stable id of this machine: hex of a hash of the machine name.</summary>
		public static string GetSystemId() {
			using (SHA1 sha = SHA1.Create()) {
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
				return BitConverter.ToString(hash, 0, 8).Replace("-", "");
			}
		}
	}
}
