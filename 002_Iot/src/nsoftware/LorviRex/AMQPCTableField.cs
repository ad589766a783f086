using System;
using System.Collections;
using System.Collections.Generic;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>
	/// One field of an AMQP table (an argument, a client or server property). ValueType: 0 boolean,
	/// 1 byte, 2 ubyte, 3 short, 4 ushort, 5 int, 6 uint, 7 long, 8 ulong, 9 float, 10 double,
	/// 11 decimal, 12 sstring, 13 string, 14 array, 15 timestamp, 16 table, 17 null (default).
	/// Array and table values are JSON text.
	/// </summary>
	public class AMQPCTableField {
		private TypedValue obj;

		public AMQPCTableField() {
			obj = new TypedValue();
		}

		public AMQPCTableField(string name, string value, int valueType) {
			obj = new TypedValue(name, value, valueType);
		}

		internal AMQPCTableField(TypedValue obj) {
			this.obj = obj;
		}

		internal TypedValue Unwrap() {
			return obj;
		}

		/// <summary>The field name.</summary>
		public string Name {
			get { return obj.Name(); }
			set { obj.SetName(value); }
		}

		/// <summary>The field value, as text.</summary>
		public string Value {
			get { return obj.Value(); }
			set { obj.SetValue(value); }
		}

		/// <summary>The type of the value (see the class remarks).</summary>
		public int ValueType {
			get { return obj.TypeCode(); }
			set { obj.SetTypeCode(value); }
		}
	}

	/// <summary>
	/// A typed view over a table-field list of the connection. Items are wrapped on read; a
	/// read-only list refuses changes.
	/// </summary>
	public sealed class AMQPCTableFieldList : IEnumerable<AMQPCTableField> {
		private NativeList m_List;
		private bool readOnly;

		internal AMQPCTableFieldList(NativeList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}

		public int Count { get { return m_List.Count; } }

		public bool IsReadOnly { get { return readOnly; } }

		public AMQPCTableField this[int index] {
			get { return new AMQPCTableField((TypedValue)m_List[index]); }
		}

		public void Add(AMQPCTableField value) {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Add(value.Unwrap());
		}

		public void Clear() {
			if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
			m_List.Clear();
		}

		public IEnumerator<AMQPCTableField> GetEnumerator() {
			for (int i = 0; i < m_List.Count; i++) yield return this[i];
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
