/*
 * Wraps one native MessageSegment and exposes only its name, turning the native AmqpException into
 * LorviRexException. The public constructor creates a fresh native object, while the internal one
 * adopts an existing one.
 */
using System;
using System.ComponentModel;

namespace nsoftware.LorviRex {
  using Iot.Messaging;

  /// <summary>
  /// Read-only, designer-visible view of a native session, like AMQPLink.
  /// </summary>
  [TypeConverter(typeof(ExpandableObjectConverter))]
  public class AMQPSession : System.ICloneable, System.IDisposable, IDescriptiveObject {
    #region Managed Implementation

    private MessageSegment obj = null;

    public AMQPSession() {
      obj = new MessageSegment();
    }

    internal AMQPSession(MessageSegment obj) {
      this.obj = obj;
    }

    internal MessageSegment Unwrap() {
      return obj;
    }

    #endregion
    /// <summary>
    /// The session name.
    /// </summary>
    [DefaultValue("")]
    public string Name {
      get {
        try {
          return obj.GetName();
        } catch (AmqpException e) {
          throw new LorviRexException(e);
        }
      }
    }

    #region ICloneable Members

    public void Dispose() {
      // After Dispose, Name and Clone dereference null and throw NullReferenceException.
      obj = null;
    }

    public object Clone() {
      // Wraps the native object's own Clone result rather than sharing this wrapper's object.
      return new AMQPSession((MessageSegment)obj.Clone());
    }

    #endregion

    #region IDescriptiveObject interface

    [EditorBrowsable(EditorBrowsableState.Never)]
    public string[] GetDescriptiveProps() {
      // No properties are listed, and GetShouldSerialize returns false.
      return new string[] {};
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool GetShouldSerialize() {
      return false;
    }

    #endregion
  }
}
