/*
 * Keeps open transaction ids in a plain list in insertion order. Duplicates are allowed. IndexOf
 * finds the first match and gives -1 when the id is absent, a value that RemoveAt rejects.
 */
using System;
using System.Collections.Generic;

namespace Iot.Messaging {
	/// <summary>
	/// The ids of the open transactions.
	/// </summary>
	internal sealed class TransactionIdList {
		private List<string> items = new List<string>();

		public void Add(string id) {
			items.Add(id);
		}

		public int IndexOf(string id) {
			return items.IndexOf(id);
		}

		public void RemoveAt(int index) {
			items.RemoveAt(index);
		}

		public int GetCount() {
			return items.Count;
		}

		public string GetItem(int index) {
			return items[index];
		}

		public void Clear() {
			items.Clear();
		}
	}
}
