using System;

namespace Iot.Messaging {
	/// <summary>Time in milliseconds and array copying.</summary>
	internal static class Clock {
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>Current time in milliseconds since 1970-01-01 UTC.</summary>
		public static long CurrentTimeMillis() {
			return (DateTime.UtcNow.Ticks - Epoch.Ticks) / TimeSpan.TicksPerMillisecond;
		}

		/// <summary>Copies length bytes from source at sourceOffset to target at targetOffset.</summary>
		public static void CopyBytes(byte[] source, int sourceOffset, byte[] target, int targetOffset, int length) {
			Buffer.BlockCopy(source, sourceOffset, target, targetOffset, length);
		}
	}
}
