/*
 * Presents a backing list of PublishPacket objects as MQTTMessage wrappers, through both the
 * generic and the non-generic list interfaces. Values are unwrapped to the packet on the way in
 * and wrapped again on every read. The static WrapHelper is shared with the enumerator, so the
 * list and its enumerator convert the same way. Each mutating member first checks the read-only
 * flag and throws NotSupportedException when it is set.
 */
using System;
using System.Collections.Generic;
using Iot.Messaging;

namespace nsoftware.LorviRex {
  /// <summary>
  /// The wrapping list of IncomingMessages and OutgoingMessages, over the client's own list of
  /// packets (as AMQPMessageList); each read makes a new MQTTMessage over the same packet.
  /// </summary>
  public sealed class MQTTMessageList : IList<MQTTMessage>, System.Collections.IList {
    /// <summary>
    /// This is the list passed to the constructor itself, not a copy, so changes are visible to its
    /// owner.
    /// </summary>
    private System.Collections.IList m_List = null;
    private bool readOnly = false;

    internal MQTTMessageList(System.Collections.IList list, bool readOnly) {
      m_List = list;
      this.readOnly = readOnly;
    }

    public void Add(MQTTMessage value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }

    public bool Contains(MQTTMessage value) {
      return m_List.Contains(UnwrapHelper(value));
    }

    public int IndexOf(MQTTMessage value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    public void Insert(int index, MQTTMessage value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    public bool Remove(MQTTMessage value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      // found is checked before removing because Remove on the backing list returns nothing. Only
      // the first match goes.
      bool found = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return found;
    }

    public void CopyTo(MQTTMessage[] array, int index) {
      // Copies from the backing list and stops quietly when the array is full: 3 packets copied
      // from index 1 into a 3-slot array fill slots 1 and 2.
      System.Collections.IEnumerator e = m_List.GetEnumerator();
      while (e.MoveNext() && index < array.Length)
        array[index++] = (MQTTMessage)WrapHelper(e.Current);
    }

    public IEnumerator<MQTTMessage> GetEnumerator() {
      return new MQTTMessageEnumerator(m_List.GetEnumerator());
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      // Returns the generic enumerator, so both enumeration paths wrap through WrapHelper.
      return GetEnumerator();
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

    public void Remove(object value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Remove(UnwrapHelper(value));
    }

    public void CopyTo(System.Array array, int index) {
      System.Collections.IEnumerator e = m_List.GetEnumerator();
      while (e.MoveNext() && index < array.Length)
        array.SetValue(WrapHelper(e.Current), index++);
    }

    object System.Collections.IList.this[int index] {
      get { return WrapHelper(m_List[index]); }
      set {
        if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    public MQTTMessage this[int index] {
      get { return (MQTTMessage)WrapHelper(m_List[index]); }
      set {
        if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    public int Count { get { return m_List.Count; } }

    public bool IsSynchronized { get { return m_List.IsSynchronized; } }

    public object SyncRoot { get { return m_List.SyncRoot; } }

    public bool IsFixedSize { get { return m_List.IsFixedSize; } }

    /// <summary>
    /// Set only by the constructor. The backing list's own read-only state is not consulted.
    /// </summary>
    public bool IsReadOnly { get { return readOnly; } }

    public void Clear() {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      // Clear and RemoveAt act on the backing list directly, since they take no element to unwrap.
      m_List.Clear();
    }

    public void RemoveAt(int index) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.RemoveAt(index);
    }

    internal static object WrapHelper(object o) {
      // Null and already wrapped values come back unchanged. Anything else must be a PublishPacket
      // or the cast throws InvalidCastException.
      if (o == null || o is MQTTMessage) return o;
      return new MQTTMessage((PublishPacket)o);
    }

    private static object UnwrapHelper(object o) {
      if (o == null || o is PublishPacket) return o;
      // Packets pass through, so lookups accept either form and compare packets.
      return ((MQTTMessage)o).Unwrap();
    }
  }

  /// <summary>
  /// Wraps each packet on read.
  /// </summary>
  public class MQTTMessageEnumerator : IEnumerator<MQTTMessage> {
    private System.Collections.IEnumerator m_Enumerator = null;

    internal MQTTMessageEnumerator(System.Collections.IEnumerator enumerator) {
      m_Enumerator = enumerator;
    }

    /// <summary>
    /// No wrap delegate is kept; conversion calls MQTTMessageList.WrapHelper directly.
    /// </summary>
    public MQTTMessage Current { get { return (MQTTMessage)MQTTMessageList.WrapHelper(m_Enumerator.Current); } }
    object System.Collections.IEnumerator.Current { get { return MQTTMessageList.WrapHelper(m_Enumerator.Current); } }
    public bool MoveNext() {
      return m_Enumerator.MoveNext();
    }
    public void Reset() {
      m_Enumerator.Reset();
    }
    public void Dispose() {
      // Once the reference is cleared, Current, MoveNext and Reset throw NullReferenceException.
      m_Enumerator = null;
    }
  }
}
