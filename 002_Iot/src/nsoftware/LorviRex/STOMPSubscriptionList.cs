using System;
using System.Collections;
using System.Collections.Generic;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>One current subscription: its id, destination and acknowledgement mode.</summary>
	public class STOMPSubscription {
		private LabeledFlag obj;

		internal STOMPSubscription(LabeledFlag obj) {
			this.obj = obj;
		}

		/// <summary>The subscription id.</summary>
		public string Id {
			get { return obj.GetId(); }
		}

		/// <summary>The subscribed destination.</summary>
		public string Destination {
			get { return obj.GetDestination(); }
		}

		/// <summary>Whether messages on the subscription need acknowledgement.</summary>
		public bool RequireAcks {
			get { return obj.IsAckRequired(); }
		}
	}

	/// <summary>A typed read-only view over the connection's subscription list.</summary>
	public sealed class STOMPSubscriptionList : IEnumerable<STOMPSubscription> {
		private NativeList m_List;
		private bool readOnly;

		internal STOMPSubscriptionList(NativeList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}

		public int Count { get { return m_List.Count; } }

		public bool IsReadOnly { get { return readOnly; } }

		public STOMPSubscription this[int index] {
			get { return new STOMPSubscription((LabeledFlag)m_List[index]); }
		}

		public IEnumerator<STOMPSubscription> GetEnumerator() {
			for (int i = 0; i < m_List.Count; i++) yield return this[i];
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
