using System.Collections;

namespace Iot.Messaging {
	/// <summary>The non-generic list of the protocol classes.</summary>
	internal class NativeList : ArrayList {
		/// <summary>Item at index.</summary>
		public object J(int index) {
			return this[index];
		}

		/// <summary>Number of items.</summary>
		public int Q() {
			return Count;
		}

		/// <summary>Removes the item at index.</summary>
		public void p(int index) {
			RemoveAt(index);
		}

		/// <summary>Replaces the item at index.</summary>
		public void q(object item, int index) {
			this[index] = item;
		}
	}
}
