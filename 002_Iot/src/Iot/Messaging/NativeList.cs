using System.Collections;

namespace Iot.Messaging {
	/// <summary>The non-generic list of the protocol classes.</summary>
	internal class NativeList : ArrayList {
		/// <summary>Item at index.</summary>
		public object GetItem(int index) {
			return this[index];
		}

		/// <summary>Number of items.</summary>
		public int GetCount() {
			return Count;
		}

		/// <summary>Removes the item at index.</summary>
		public void RemoveItem(int index) {
			RemoveAt(index);
		}

		/// <summary>Replaces the item at index.</summary>
		public void SetItem(object item, int index) {
			this[index] = item;
		}
	}
}
