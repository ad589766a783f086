using System;
using System.Collections;
using System.Collections.Generic;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>A STOMP frame header: a name and a value.</summary>
	public class STOMPHeader {
		private FrameHeader obj;

		public STOMPHeader() : this("", "") {
		}

		public STOMPHeader(string name, string value) {
			obj = new FrameHeader(name, value);
		}

		internal STOMPHeader(FrameHeader obj) {
			this.obj = obj;
		}

		internal FrameHeader Unwrap() {
			return obj;
		}

		/// <summary>The header name.</summary>
		public string Name {
			get { return obj.GetName(); }
			set { obj.SetName(value); }
		}

		/// <summary>The header value.</summary>
		public string Value {
			get { return obj.GetValue(); }
			set { obj.SetValue(value); }
		}
	}

	/// <summary>
	/// A typed view over the connection's header list. Items are wrapped on read; a read-only list
	/// refuses changes.
	/// </summary>
	public sealed class STOMPHeaderList : IEnumerable<STOMPHeader> {
		private NativeList m_List;
		private bool readOnly;

		internal STOMPHeaderList(NativeList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}

		public int Count { get { return m_List.Count; } }

		public bool IsReadOnly { get { return readOnly; } }

		public STOMPHeader this[int index] {
			get { return new STOMPHeader((FrameHeader)m_List[index]); }
		}

		public void Add(STOMPHeader value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(value.Unwrap());
		}

		public void Clear() {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}

		public IEnumerator<STOMPHeader> GetEnumerator() {
			for (int i = 0; i < m_List.Count; i++) yield return this[i];
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
