using System.Collections;
using System.Threading;

namespace Iot.Messaging {
	/// <summary>Waiting and waking on a lock object, the current thread, and Hashtable helpers.</summary>
	internal static class Monitors {
		/// <summary>
		/// Waits on lockObject for up to milliseconds (Monitor.Wait), releasing its lock meanwhile
		/// so that other threads can take it and pulse it.
		/// </summary>
		public static void Sleep(object lockObject, int milliseconds) {
			lock (lockObject) Monitor.Wait(lockObject, milliseconds);
		}

		/// <summary>Wakes every thread waiting on lockObject (Monitor.PulseAll).</summary>
		public static void PulseAll(object lockObject) {
			lock (lockObject) Monitor.PulseAll(lockObject);
		}

		/// <summary>The current thread, compared with ConnectionBase.waitingThread.</summary>
		public static object GetCurrentThread() {
			return Thread.CurrentThread;
		}

		/// <summary>Enumerator over the keys of table.</summary>
		public static IEnumerator GetKeys(Hashtable table) {
			return table.Keys.GetEnumerator();
		}

		/// <summary>Value stored under key.</summary>
		public static object GetValue(Hashtable table, object key) {
			return table[key];
		}

		/// <summary>Stores value under key.</summary>
		public static void SetValue(Hashtable table, string key, string value) {
			table[key] = value;
		}
	}
}
