/*
 * Presents a list of native LinkState objects as a list of AMQPLink wrappers, through both the
 * generic and the non-generic list interfaces. Values going in are unwrapped to the native object
 * and values coming out are wrapped again. Lookups therefore compare native objects, so two
 * wrappers over the same link find the same entry. Every member that changes the list checks the
 * read-only flag first, while reads and lookups never do.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace nsoftware.LorviRex {
  using Iot.Messaging;

  #region AMQPLinkList and its Enumerator
  /// <summary>
  /// Same wrapping list as FirewallList, over native links. Read-only enforcement, lookup by
  /// native object and the silent CopyTo limit all apply.
  /// </summary>
  public sealed class AMQPLinkList : ICloneable, IList<AMQPLink>, System.Collections.IList {
    /// <summary>
    /// Stored by reference, not copied, so changes made here show up for the code that passed the
    /// list in.
    /// </summary>
    private System.Collections.IList m_List = null;
    private bool readOnly = false;

    internal AMQPLinkList(System.Collections.IList list, bool readOnly) {
      m_List = list;
      this.readOnly = readOnly;
    }

    public void Add(AMQPLink value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }

    public bool Contains(AMQPLink value) {
      return m_List.Contains(UnwrapHelper(value));
    }

    public int IndexOf(AMQPLink value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    public void Insert(int index, AMQPLink value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    /// <summary>
    /// Presence is checked first because the underlying Remove reports nothing.
    /// </summary>
    public bool Remove(AMQPLink value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      // Contains and Remove both act on the first match, so with duplicates only one entry goes.
      bool found = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return found;
    }

    public void CopyTo(AMQPLink[] array, int index) {
        // Goes through the wrapping enumerator, so WrapHelper only passes each AMQPLink through. A
        // 10-item list copied into a 4-slot array from index 1 fills three slots.
        System.Collections.IEnumerator e = GetEnumerator();
        while (e.MoveNext() && index < array.Length)
          array.SetValue( WrapHelper(e.Current), index++ );
    }

    public System.Collections.Generic.IEnumerator<AMQPLink> GetEnumerator() {
      return new AMQPLinkEnumerator(m_List.GetEnumerator(), new WrapDelegate(Wrap));
    }

    public int Add(object value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      return m_List.Add(UnwrapHelper(value));
    }

    public bool Contains(object value) {
      return m_List.Contains(UnwrapHelper(value));
    }

    public int IndexOf(object value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    public void Insert(int index, object value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    object System.Collections.IList.this[int index] {
      get { return WrapHelper(m_List[index]); }
      set {
        if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    public void Remove(object value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Remove(UnwrapHelper(value));
    }

    public void CopyTo(System.Array array, int index) {
        // Reads the backing list directly, so each element is wrapped here.
        System.Collections.IEnumerator e = m_List.GetEnumerator();
        while (e.MoveNext() && index < array.Length)
          array.SetValue( WrapHelper(e.Current), index++ );
    }

    #region Value/Object Wrapper Helpers

    /// <summary>
    /// Each read makes a new wrapper over the same native link.
    /// </summary>
    private static object Wrap(object o) {
      // Values already wrapped pass through unchanged, which lets the list also hold AMQPLink
      // objects such as the clones that Clone stores. Anything else must be a LinkState or the
      // cast throws.
      if (o is AMQPLink) return o;
      else return new AMQPLink((LinkState)o);
    }

    private static object Unwrap(object o) {
      if (o is LinkState) return o;
      else return ((AMQPLink)o).Unwrap();
    }

    private object WrapHelper(object o) {
      // Null entries stay null in both directions instead of reaching the casts.
      return (o == null) ? null : Wrap(o);
    }

    private object UnwrapHelper(object o) {
      return (o == null) ? null : Unwrap(o);
    }

    #endregion

    #region List members

    public int Count { get { return m_List.Count; } }

    public bool IsSynchronized { get { return m_List.IsSynchronized; } }

    public object SyncRoot { get { return m_List.SyncRoot; } }

    /// <summary>
    /// Appends clones, so the source list keeps its own links.
    /// </summary>
    public void AddRange(AMQPLinkList coll) {
      // Every clone goes through Add, so a read-only target throws on the first element and adds
      // nothing.
      foreach (AMQPLink elem in coll)
        Add((AMQPLink)elem.Clone());
    }

    public void Clear() {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Clear();
    }

    public bool IsFixedSize { get { return m_List.IsFixedSize; } }

    public bool IsReadOnly { get { return readOnly; } }

    public void RemoveAt(int index) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.RemoveAt(index);
    }

    public AMQPLink this[int index] {
      get { return (AMQPLink)WrapHelper(m_List[index]); }
      set {
        if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      // The non-generic path passes the same Wrap delegate to a different enumerator type.
      return new WrappingEnumerator(m_List.GetEnumerator(), new WrapDelegate(Wrap));
    }

    /// <summary>
    /// Deep copy that keeps the read-only flag.
    /// </summary>
    public object Clone() {
      NativeList newList = new NativeList();
      for (int i = 0; i < Count; i++ ) {
        // The copy's backing list holds cloned AMQPLink objects, not native links. Wrap hands them
        // back unchanged.
        newList.Add(this[i].Clone());
      }

      return new AMQPLinkList(newList, readOnly);
    }
    #endregion
  }

  /// <summary>
  /// Wraps each native link on read. After Dispose, any further use throws
  /// NullReferenceException.
  /// </summary>
  public class AMQPLinkEnumerator : System.Collections.Generic.IEnumerator<AMQPLink> {
    /// <summary>
    /// Supplied by the owning list, so this enumerator never needs to know the native type.
    /// </summary>
    private WrapDelegate Wrap;
    private System.Collections.IEnumerator m_Enumerator = null;

    internal AMQPLinkEnumerator(System.Collections.IEnumerator enumerator, WrapDelegate wrap) {
      m_Enumerator = enumerator;
      Wrap = wrap;
    }
    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    #region GenericImplementation
    /// <summary>
    /// A null element gives a null Current rather than a wrapper.
    /// </summary>
    public AMQPLink Current { get { return (AMQPLink)WrapHelper(m_Enumerator.Current); } }
    object System.Collections.IEnumerator.Current { get { return WrapHelper(m_Enumerator.Current); } }
    public bool MoveNext() {
      return m_Enumerator.MoveNext();
    }
    public void Reset() {
      m_Enumerator.Reset();
    }
    public void Dispose() {
      m_Enumerator = null;
    }
    #endregion
  }
  #endregion
}
