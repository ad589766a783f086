using System.Collections;

namespace nsoftware.LorviRex {
	/// <summary>
	/// Enumerator over a native list that wraps each item as it is read. Null items are returned as null.
	/// </summary>
	public class WrappingEnumerator : IEnumerator {
		private IEnumerator m_Enumerator;
		private WrapDelegate Wrap;

		internal WrappingEnumerator(IEnumerator enumerator, WrapDelegate wrap) {
			m_Enumerator = enumerator;
			Wrap = wrap;
		}

		public object Current {
			get {
				object o = m_Enumerator.Current;
				return o == null ? null : Wrap(o);
			}
		}

		public bool MoveNext() {
			return m_Enumerator.MoveNext();
		}

		public void Reset() {
			m_Enumerator.Reset();
		}
	}
}
