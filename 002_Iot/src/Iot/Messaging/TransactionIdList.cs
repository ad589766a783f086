using System;
using System.Collections.Generic;

namespace Iot.Messaging {
	/// <summary>
	/// The ids of the open transactions: J adds, u finds, R removes at, d counts, e reads, f clears.
	/// </summary>
	internal sealed class TransactionIdList {
		private List<string> items = new List<string>();

		public void J(string id) {
			items.Add(id);
		}

		public int u(string id) {
			return items.IndexOf(id);
		}

		public void R(int index) {
			items.RemoveAt(index);
		}

		public int d() {
			return items.Count;
		}

		public string e(int index) {
			return items[index];
		}

		public void f() {
			items.Clear();
		}
	}
}
