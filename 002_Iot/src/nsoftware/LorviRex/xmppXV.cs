/*
 * Exposes native AMQP-side objects (FirewallSettings, DataMessage, LinkState) through public
 * wrapper classes whose properties forward to the wrapped object and rethrow AmqpException as
 * LorviRexException. The list classes present an underlying non-generic IList of native objects as
 * typed lists. They unwrap each element on the way in and build a new wrapper around it on the way
 * out, so wrappers share the native object rather than copying it. A license provider returns a
 * saved runtime key when the license context has one, and otherwise resolves a key and saves it. A
 * design-time type editor passes the same product code as the provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace nsoftware.LorviRex {
  using Iot.Messaging;

  /// <summary>
  /// License provider for the Amqp component. At runtime it prefers the key saved in the license
  /// context; otherwise it resolves a key and stores it in the context so a build can embed it.
  /// </summary>
  internal sealed class AmqpExtraValues : LicenseProvider {
    /// <summary>
    /// Returns a key built from the saved string when running with a saved key: a saved "ABC"
    /// becomes the bytes of "ABC\0" and is also copied onto the instance. In every other case with
    /// a context, it attempts a lookup, saves any key found, and then returns a LicenseKey with
    /// null data whether or not a key was found. It returns null only when context is null.
    /// allowExceptions is never consulted.
    /// </summary>
    public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, Object instance, bool allowExceptions) {
      int vt = 0;
      LicenseKey pr = null;
      if (context != null) {
        if ( context.UsageMode == LicenseUsageMode.Runtime) {
          String val = null;
          // GetSavedLicenseKey can throw SecurityException; it is swallowed, so missing permission
          // behaves exactly like having no saved key.
          try {
            val = context.GetSavedLicenseKey(type, null);
          } catch (System.Security.SecurityException) {}

          if (val != null) {
            // The appended "\0" makes the byte array end in a zero byte; the conversion uses
            // Encoding.Default, whose code page depends on the runtime and platform.
            pr = new LicenseKey(Encoding.Default.GetBytes(val + "\0"));
            // This cast assumes the licensed instance is an Amqp. Any other type throws
            // InvalidCastException, and a null instance throws on the next line.
            Amqp instanceX = (Amqp)instance;
            // The raw key string, without the added zero, is kept on the component as its runtime
            // license.
            instanceX.RuntimeLicense = val;
          }

          if (pr != null)
            return pr;
        }

        // pr is only non-null on the runtime path that has already returned, so this block runs at
        // design time and at runtime when no key was saved.
        if (pr == null) {
          String r = null;
          // Any exception from the lookup is swallowed and treated the same as a null result, so
          // the method still falls through to its final return.
          try {
            // The product code 20 must match the one the about editor passes. vt is filled by
            // reference but not read afterwards.
            r = LicenseKeyLookup.Check(20, type, ref vt);
          } catch (Exception) {}

          if (r != null) {
            context.SetSavedLicenseKey(type, r);
          }
        }
        // No exception is raised for a failed lookup; the caller receives an empty key instead of
        // null.
        return new LicenseKey(null);
      }
      // A null result is what LicenseManager treats as no valid license for the type.
      return null;
    }
  }

/// <summary>
/// ComVisible(false) keeps this editor out of COM type exposure; it only serves design-time
/// property editing.
/// </summary>
[System.Runtime.InteropServices.ComVisible(false)]
  public class AboutAmqpTypeEditor
      : BaseTypeEditor {

    public override Object EditValue(ITypeDescriptorContext context, System.IServiceProvider provider, Object value)
      {
      // All editing goes through the base class with product code 20, the same code GetLicense
      // hands to LicenseKeyLookup.Check.
      return base.EditProductValue(20, context, provider, value);
    }
  }

  /// <summary>
  /// ExpandableObjectConverter lets a property grid expand a Firewall to show its individual
  /// properties.
  /// </summary>
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public class Firewall : System.ICloneable, System.IDisposable, IDescriptiveObject {
    #region Managed Implementation

    /// <summary>
    /// The wrapped settings object, possibly shared with a FirewallList element. Dispose sets it to
    /// null; after that, every property and Clone throw NullReferenceException, while the two
    /// IDescriptiveObject methods return their empty defaults, because a null reference never
    /// passes an `is` test.
    /// </summary>
    private FirewallSettings obj = null;

    /// <summary>
    /// A wrapper made this way owns a new, independent settings object.
    /// </summary>
    public Firewall() {
      obj = new FirewallSettings();
    }

    /// <summary>
    /// Adopts the given settings object without copying, so changes made through this wrapper reach
    /// every other holder of that object, including the list it came from.
    /// </summary>
    internal Firewall(FirewallSettings obj) {
      this.obj = obj;
    }

    /// <summary>
    /// Returns the same instance, not a copy; FirewallList stores this object in its underlying
    /// list.
    /// </summary>
    internal FirewallSettings Unwrap() {
      return obj;
    }

    #endregion
    /// <summary>
    /// DefaultValue only tells designers and serializers which value counts as default; it does not
    /// initialise the setting, which comes from FirewallSettings.
    /// </summary>
    [DefaultValue(false)]
    public bool AutoDetect {
      get {
        // Only AmqpException is translated to LorviRexException. Other exceptions, including the
        // NullReferenceException after Dispose, pass through unwrapped.
        try {
          return obj.GetAutoDetect();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetAutoDetect(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// The native value is an int cast straight to FirewallTypes with no range check, so an unknown
    /// number yields an undefined enum value rather than an exception; the setter casts back the
    /// same way.
    /// </summary>
    [DefaultValue(FirewallTypes.fwNone)]
    public FirewallTypes FirewallType {
      get {
        try {
          return (FirewallTypes)obj.GetFirewallType();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetFirewallType((int)value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// Like every property here, the getter and setter do no checking of their own; any validation
    /// happens inside FirewallSettings.
    /// </summary>
    [DefaultValue("")]
    public string Host {
      get {
        try {
          return obj.GetHost();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetHost(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string Password {
      get {
        try {
          return obj.GetPassword();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetPassword(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// No range check is done in the wrapper; an out-of-range port is passed to SetPort as is.
    /// </summary>
    [DefaultValue(0)]
    public int Port {
      get {
        try {
          return obj.GetPort();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetPort(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string User {
      get {
        try {
          return obj.GetUser();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetUser(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    #region ICloneable Members

    /// <summary>
    /// The settings object is disposed only if it implements IDisposable. Nulling the field makes a
    /// second Dispose a no-op. A wrapper obtained from a list shares the list's element, so
    /// disposing it affects that element too.
    /// </summary>
    public void Dispose() {
      if (obj != null && obj is IDisposable)
        ((IDisposable)obj).Dispose();

      obj = null;
    }

    /// <summary>
    /// The new wrapper holds whatever FirewallSettings.Clone returns, so it does not share the
    /// original's object the way list wrappers do.
    /// </summary>
    public object Clone() {
      return new Firewall((FirewallSettings)obj.Clone());
    }

    #endregion

    #region IDescriptiveObject interface

    /// <summary>
    /// Hidden from IntelliSense; it delegates when the settings object implements
    /// IDescriptiveObject and otherwise returns an empty array.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
      if (obj is IDescriptiveObject)
        return ((IDescriptiveObject)obj).GetDescriptiveProps();
      else return new string[] {};
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
      if (obj is IDescriptiveObject)
        return ((IDescriptiveObject)obj).GetShouldSerialize();
      else return false;
    }

    #endregion
  }


  #region FirewallList and its Enumerator
  /// <summary>
  /// Typed list view over a non-generic IList whose elements may be FirewallSettings or Firewall,
  /// since Wrap and Unwrap pass each kind through. Every read builds a new Firewall around the
  /// stored element, so two reads of the same index give distinct wrappers over one shared settings
  /// object. Every mutating member checks readOnly first.
  /// </summary>
  public sealed class FirewallList : ICloneable, IList<Firewall>, System.Collections.IList {
    private System.Collections.IList m_List = null;
    /// <summary>
    /// Fixed at construction; it guards only this view, and the underlying list itself stays
    /// writable to whoever holds it.
    /// </summary>
    private bool readOnly = false;

    /// <summary>
    /// The given list is kept by reference, not copied.
    /// </summary>
    internal FirewallList(System.Collections.IList list, bool readOnly) {
      m_List = list;
      this.readOnly = readOnly;
    }

    public void Add(Firewall value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }

    /// <summary>
    /// Comparison happens on the unwrapped settings objects, so a wrapper returned by this list's
    /// indexer is found because it holds the same element.
    /// </summary>
    public bool Contains(Firewall value) {
      return m_List.Contains(UnwrapHelper(value));
    }

    public int IndexOf(Firewall value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    public void Insert(int index, Firewall value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    /// <summary>
    /// IList.Remove returns nothing, so Contains is checked first to produce the result. Only the
    /// first matching element is removed, per the IList contract.
    /// </summary>
    public bool Remove(Firewall value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      bool found = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return found;
    }

    /// <summary>
    /// Copying stops when the array is full instead of throwing. With three elements, a four-slot
    /// array and index 2, slots 2 and 3 are filled and the third element is skipped. The enumerator
    /// already yields Firewall objects, so WrapHelper returns them unchanged.
    /// </summary>
    public void CopyTo(Firewall[] array, int index) {
        System.Collections.IEnumerator e = GetEnumerator();
        while (e.MoveNext() && index < array.Length)
          array.SetValue( WrapHelper(e.Current), index++ );
    }

    /// <summary>
    /// Elements are wrapped lazily, each time the enumerator's Current is read.
    /// </summary>
    public System.Collections.Generic.IEnumerator<Firewall> GetEnumerator() {
      return new FirewallEnumerator(m_List.GetEnumerator(), new WrapDelegate(Wrap));
    }

    /// <summary>
    /// Non-generic overload: anything that is neither FirewallSettings nor Firewall fails the cast
    /// in Unwrap with InvalidCastException. Returns the index the underlying list reports.
    /// </summary>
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

    /// <summary>
    /// Index bounds are left to the underlying list.
    /// </summary>
    public void Insert(int index, object value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    /// <summary>
    /// Explicit IList indexer returning object; it wraps and unwraps the same way as the typed
    /// indexer.
    /// </summary>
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

    /// <summary>
    /// Reads the raw list and wraps each element here, with the same stop-when-full rule as the
    /// typed CopyTo.
    /// </summary>
    public void CopyTo(System.Array array, int index) {
        System.Collections.IEnumerator e = m_List.GetEnumerator();
        while (e.MoveNext() && index < array.Length)
          array.SetValue( WrapHelper(e.Current), index++ );
    }

    #region Value/Object Wrapper Helpers

    /// <summary>
    /// Static so it can be handed to the enumerators as a WrapDelegate. An element that is already
    /// a Firewall is returned as is, which is what lets lists built by Clone hold wrappers
    /// directly.
    /// </summary>
    private static object Wrap(object o) {
      if (o is Firewall) return o;
      else return new Firewall((FirewallSettings)o);
    }

    /// <summary>
    /// Settings pass through; any other object must be a Firewall and is reduced to its settings.
    /// </summary>
    private static object Unwrap(object o) {
      if (o is FirewallSettings) return o;
      else return ((Firewall)o).Unwrap();
    }

    /// <summary>
    /// Null elements stay null instead of being wrapped; the same rule holds for unwrapping.
    /// </summary>
    private object WrapHelper(object o) {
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
    /// Adds clones, so later changes to coll's elements do not reach this list. On a read-only list
    /// the first Add throws, and an empty coll changes nothing.
    /// </summary>
    public void AddRange(FirewallList coll) {
      foreach (Firewall elem in coll)
        Add((Firewall)elem.Clone());
    }

    /// <summary>
    /// Like every mutator here, it is refused on a read-only view even when the list is already
    /// empty.
    /// </summary>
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

    /// <summary>
    /// Typed indexer: reading wraps the stored element in a new Firewall, and writing stores its
    /// settings object.
    /// </summary>
    public Firewall this[int index] {
      get { return (Firewall)WrapHelper(m_List[index]); }
      set {
        if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    /// <summary>
    /// The non-generic enumerator uses WrappingEnumerator with the same Wrap delegate, so both
    /// enumeration paths yield Firewall objects.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return new WrappingEnumerator(m_List.GetEnumerator(), new WrapDelegate(Wrap));
    }

    /// <summary>
    /// The new NativeList holds cloned Firewall wrappers rather than settings objects; Wrap and
    /// Unwrap accept both kinds, so the copy behaves like the original. The readOnly flag carries
    /// over.
    /// </summary>
    public object Clone() {
      NativeList newList = new NativeList();
      for (int i = 0; i < Count; i++ ) {
        newList.Add(this[i].Clone());
      }

      return new FirewallList(newList, readOnly);
    }
    #endregion
  }

  /// <summary>
  /// Adapts a non-generic enumerator to IEnumerator&lt;Firewall&gt;; each read of Current wraps the
  /// raw element again.
  /// </summary>
  public class FirewallEnumerator : System.Collections.Generic.IEnumerator<Firewall> {
    private WrapDelegate Wrap;
    internal static byte[] scratchBytes;
    private System.Collections.IEnumerator m_Enumerator = null;

    internal FirewallEnumerator(System.Collections.IEnumerator enumerator, WrapDelegate wrap) {
      m_Enumerator = enumerator;
      Wrap = wrap;
    }
    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    #region GenericImplementation
    public Firewall Current { get { return (Firewall)WrapHelper(m_Enumerator.Current); } }
    object System.Collections.IEnumerator.Current { get { return WrapHelper(m_Enumerator.Current); } }
    /// <summary>
    /// Movement and position are entirely those of the underlying enumerator.
    /// </summary>
    public bool MoveNext() {
      return m_Enumerator.MoveNext();
    }
    public void Reset() {
      m_Enumerator.Reset();
    }
    /// <summary>
    /// Only drops the reference; any later MoveNext, Reset or Current throws
    /// NullReferenceException.
    /// </summary>
    public void Dispose() {
      m_Enumerator = null;
    }
    #endregion
  }
  #endregion

  /// <summary>
  /// Wraps a DataMessage and forwards every property to it, translating AmqpException the same way
  /// Firewall does.
  /// </summary>
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public class AMQPMessage : System.ICloneable, System.IDisposable, IDescriptiveObject {
    #region Managed Implementation

    /// <summary>
    /// Shared with AMQPMessageList elements when created through the internal constructor; set to
    /// null by Dispose.
    /// </summary>
    private DataMessage obj = null;

    public AMQPMessage() {
      obj = new DataMessage();
    }

    internal AMQPMessage(DataMessage obj) {
      this.obj = obj;
    }

    internal DataMessage Unwrap() {
      return obj;
    }

    #endregion
    [DefaultValue(0)]
    public long AbsoluteExpiryTime {
      get {
        try {
          // Native failures surface as LorviRexException. Other exceptions pass through.
          return obj.GetAbsoluteExpiryTime();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetAbsoluteExpiryTime(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string ContentEncoding {
      get {
        try {
          return obj.GetContentEncoding();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetContentEncoding(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string ContentType {
      get {
        try {
          return obj.GetContentType();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetContentType(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string CorrelationId {
      get {
        try {
          return obj.GetCorrelationId();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetCorrelationId(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue(0)]
    public long CreationTime {
      get {
        try {
          return obj.GetCreationTime();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetCreationTime(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue(0)]
    public long DeliveryCount {
      get {
        try {
          return obj.GetDeliveryCount();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetDeliveryCount(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// Boolean properties read through Is-prefixed native getters but write through Set-prefixed
    /// ones.
    /// </summary>
    [DefaultValue(false)]
    public bool Durable {
      get {
        try {
          return obj.IsDurable();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetDurable(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue(false)]
    public bool FirstAcquirer {
      get {
        try {
          return obj.IsFirstAcquirer();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetFirstAcquirer(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string GroupId {
      get {
        try {
          return obj.GetGroupId();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetGroupId(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue(0)]
    public long GroupSequence {
      get {
        try {
          return obj.GetGroupSequence();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetGroupSequence(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// Getter only, so the link name can be read from the message but not assigned through this
    /// wrapper.
    /// </summary>
    [DefaultValue("")]
    public string LinkName {
      get {
        try {
          return obj.GetLinkName();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string MessageId {
      get {
        try {
          return obj.GetMessageId();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetMessageId(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// DefaultValue 4 matches the default priority of an AMQP 1.0 message header.
    /// </summary>
    [DefaultValue(4)]
    public int Priority {
      get {
        try {
          return obj.GetPriority();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetPriority(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string ReplyTo {
      get {
        try {
          return obj.GetReplyTo();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetReplyTo(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string ReplyToGroupId {
      get {
        try {
          return obj.GetReplyToGroupId();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetReplyToGroupId(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// Unlike the other booleans here, the declared default is true.
    /// </summary>
    [DefaultValue(true)]
    public bool Settled {
      get {
        try {
          return obj.IsSettled();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetSettled(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string Subject {
      get {
        try {
          return obj.GetSubject();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetSubject(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string To {
      get {
        try {
          return obj.GetTo();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetTo(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue(0)]
    public long TTL {
      get {
        try {
          return obj.GetTtl();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetTtl(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string UserId {
      get {
        try {
          return obj.GetUserId();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetUserId(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// Reads and writes the body value as text; its interpretation goes together with ValueType.
    /// </summary>
    [DefaultValue("")]
    public string Value {
      get {
        try {
          return obj.GetTypedValueText();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetTypedValueText(value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// Cast without a range check in both directions, as with FirewallType.
    /// </summary>
    [DefaultValue(AMQPValueTypes.mvtNull)]
    public AMQPValueTypes ValueType {
      get {
        try {
          return (AMQPValueTypes)obj.GetValueType();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
      set {
        try {
          obj.SetValueType((int)value);
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    #region ICloneable Members

    /// <summary>
    /// Disposes the DataMessage only if it implements IDisposable, then nulls the field so repeated
    /// calls do nothing.
    /// </summary>
    public void Dispose() {
      if (obj != null && obj is IDisposable)
        ((IDisposable)obj).Dispose();

      obj = null;
    }

    /// <summary>
    /// The copy holds the object returned by DataMessage.Clone rather than sharing this wrapper's
    /// message.
    /// </summary>
    public object Clone() {
      return new AMQPMessage((DataMessage)obj.Clone());
    }

    #endregion

    #region IDescriptiveObject interface

    [EditorBrowsable(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
      if (obj is IDescriptiveObject)
        return ((IDescriptiveObject)obj).GetDescriptiveProps();
      else return new string[] {};
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
      if (obj is IDescriptiveObject)
        return ((IDescriptiveObject)obj).GetShouldSerialize();
      else return false;
    }

    #endregion
  }


  #region AMQPMessageList and its Enumerator
  /// <summary>
  /// Same wrapping list as FirewallList, over DataMessage elements that are exposed as AMQPMessage
  /// wrappers.
  /// </summary>
  public sealed class AMQPMessageList : ICloneable, IList<AMQPMessage>, System.Collections.IList {
    private System.Collections.IList m_List = null;
    private bool readOnly = false;

    internal AMQPMessageList(System.Collections.IList list, bool readOnly) {
      m_List = list;
      this.readOnly = readOnly;
    }

    public void Add(AMQPMessage value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Add(UnwrapHelper(value));
    }

    public bool Contains(AMQPMessage value) {
      return m_List.Contains(UnwrapHelper(value));
    }

    public int IndexOf(AMQPMessage value) {
      return m_List.IndexOf(UnwrapHelper(value));
    }

    public void Insert(int index, AMQPMessage value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      m_List.Insert(index, UnwrapHelper(value));
    }

    /// <summary>
    /// Contains is checked before Remove so that the bool result reflects whether a match existed.
    /// </summary>
    public bool Remove(AMQPMessage value) {
      if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
      bool found = m_List.Contains(UnwrapHelper(value));
      m_List.Remove(UnwrapHelper(value));
      return found;
    }

    /// <summary>
    /// Stops at the end of the array; elements beyond it are skipped without an error.
    /// </summary>
    public void CopyTo(AMQPMessage[] array, int index) {
        System.Collections.IEnumerator e = GetEnumerator();
        while (e.MoveNext() && index < array.Length)
          array.SetValue( WrapHelper(e.Current), index++ );
    }

    public System.Collections.Generic.IEnumerator<AMQPMessage> GetEnumerator() {
      return new AMQPMessageEnumerator(m_List.GetEnumerator(), new WrapDelegate(Wrap));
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
        System.Collections.IEnumerator e = m_List.GetEnumerator();
        while (e.MoveNext() && index < array.Length)
          array.SetValue( WrapHelper(e.Current), index++ );
    }

    #region Value/Object Wrapper Helpers

    /// <summary>
    /// AMQPMessage elements pass through unchanged; anything else must be a DataMessage.
    /// </summary>
    private static object Wrap(object o) {
      if (o is AMQPMessage) return o;
      else return new AMQPMessage((DataMessage)o);
    }

    private static object Unwrap(object o) {
      if (o is DataMessage) return o;
      else return ((AMQPMessage)o).Unwrap();
    }

    private object WrapHelper(object o) {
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
    /// Each element is cloned before Add, which throws on a read-only list.
    /// </summary>
    public void AddRange(AMQPMessageList coll) {
      foreach (AMQPMessage elem in coll)
        Add((AMQPMessage)elem.Clone());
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

    public AMQPMessage this[int index] {
      get { return (AMQPMessage)WrapHelper(m_List[index]); }
      set {
        if (readOnly) throw new System.NotSupportedException("Operation prohibited: list is read-only.");
        m_List[index] = UnwrapHelper(value);
      }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return new WrappingEnumerator(m_List.GetEnumerator(), new WrapDelegate(Wrap));
    }

    /// <summary>
    /// Produces a list of cloned wrappers with the same readOnly flag.
    /// </summary>
    public object Clone() {
      NativeList newList = new NativeList();
      for (int i = 0; i < Count; i++ ) {
        newList.Add(this[i].Clone());
      }

      return new AMQPMessageList(newList, readOnly);
    }
    #endregion
  }

  /// <summary>
  /// Typed enumerator that wraps each raw element as an AMQPMessage when Current is read.
  /// </summary>
  public class AMQPMessageEnumerator : System.Collections.Generic.IEnumerator<AMQPMessage> {
    private WrapDelegate Wrap;
    private System.Collections.IEnumerator m_Enumerator = null;

    internal AMQPMessageEnumerator(System.Collections.IEnumerator enumerator, WrapDelegate wrap) {
      m_Enumerator = enumerator;
      Wrap = wrap;
    }
    protected object WrapHelper(object o) {
      return (o == null) ? null : Wrap(o);
    }

    #region GenericImplementation
    public AMQPMessage Current { get { return (AMQPMessage)WrapHelper(m_Enumerator.Current); } }
    object System.Collections.IEnumerator.Current { get { return WrapHelper(m_Enumerator.Current); } }
    public bool MoveNext() {
      return m_Enumerator.MoveNext();
    }
    public void Reset() {
      m_Enumerator.Reset();
    }
    /// <summary>
    /// After Dispose the enumerator cannot be used again.
    /// </summary>
    public void Dispose() {
      m_Enumerator = null;
    }
    #endregion
  }
  #endregion

  /// <summary>
  /// Read-only view of a LinkState: no property has a setter, so all values come from the native
  /// object.
  /// </summary>
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public class AMQPLink : System.ICloneable, System.IDisposable, IDescriptiveObject {
    #region Managed Implementation

    private LinkState obj = null;

    /// <summary>
    /// The public constructor gives the wrapper a new LinkState of its own; wrappers made with the
    /// internal constructor share an existing one.
    /// </summary>
    public AMQPLink() {
      obj = new LinkState();
    }

    internal AMQPLink(LinkState obj) {
      this.obj = obj;
    }

    internal LinkState Unwrap() {
      return obj;
    }

    #endregion
    [DefaultValue(0)]
    public long Available {
      get {
        try {
          return obj.GetAvailable();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string ChannelName {
      get {
        try {
          // ChannelName is read from the native session name.
          return obj.GetSessionName();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue(0)]
    public long Credit {
      get {
        try {
          // Credit is the link credit as the LinkState reports it.
          return obj.GetLinkCredit();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue(0)]
    public long DeliveryCount {
      get {
        try {
          return obj.GetDeliveryCount();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue("")]
    public string Name {
      get {
        try {
          return obj.GetLinkName();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    [DefaultValue(false)]
    public bool ReadyToSend {
      get {
        try {
          return obj.IsReadyToSend();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// Native int cast to AMQPLinkReceiveModes without validation.
    /// </summary>
    [DefaultValue(AMQPLinkReceiveModes.lrmAutomatic)]
    public AMQPLinkReceiveModes ReceiveMode {
      get {
        try {
          return (AMQPLinkReceiveModes)obj.GetReceiveMode();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    /// <summary>
    /// Native int cast to Roles without validation.
    /// </summary>
    [DefaultValue(Roles.lrSender)]
    public Roles Role {
      get {
        try {
          return (Roles)obj.GetRole();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    #region ICloneable Members

    /// <summary>
    /// Disposes the LinkState when it implements IDisposable; afterwards every property throws
    /// NullReferenceException.
    /// </summary>
    public void Dispose() {
      if (obj != null && obj is IDisposable)
        ((IDisposable)obj).Dispose();

      obj = null;
    }

    /// <summary>
    /// The copy wraps the object returned by LinkState.Clone, not the original.
    /// </summary>
    public object Clone() {
      return new AMQPLink((LinkState)obj.Clone());
    }

    #endregion

    #region IDescriptiveObject interface

    [EditorBrowsable(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
      // Empty array when the LinkState does not implement IDescriptiveObject or has been disposed.
      if (obj is IDescriptiveObject)
        return ((IDescriptiveObject)obj).GetDescriptiveProps();
      else return new string[] {};
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
      if (obj is IDescriptiveObject)
        return ((IDescriptiveObject)obj).GetShouldSerialize();
      else return false;
    }

    #endregion
  }
}
