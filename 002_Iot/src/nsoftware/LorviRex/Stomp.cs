/*
 * Exposes a STOMP client connection as a Windows Forms designer component. Each property and
 * method forwards to the StompConnection held in obj, and AmqpException failures from obj are
 * rethrown as LorviRexStompException, or as LorviRexException for the header and subscription
 * lists. The connection is built with this instance and a shared syncObj. The public Fire methods
 * turn raw callback arguments into event-args objects, run the matching handler (marshalled onto
 * the InvokeThrough control's thread when needed), and report handler exceptions back through
 * OnError and obj.SetError. Licensing is settled in the constructor or deferred: any method call
 * or Connected assignment made while rtk_pass is false first runs LicenseKeyLookup.Init with the
 * current rtk.
 */
using System;
using System.ComponentModel;
using System.Security.Permissions;
using System.Threading;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Iot.Messaging;
using nsoftware.LorviRex;

namespace nsoftware.LorviRex {
/// <summary>
///   The STOMP component provides methods to connect to and interact with STOMP servers.
/// </summary>
[DefaultEvent("OnUnsubscribed")] 
[LicenseProviderAttribute(typeof(StompExtraValues))]
public class Stomp : System.ComponentModel.Component, Iot.Messaging.IStompComponent, Iot.Messaging.IComponentInvoker {
	/// <summary>
	/// Every public property and method delegates to this connection. It is created in the
	/// constructor and disposed, but not cleared, in MyDispose.
	/// </summary>
	private Iot.Messaging.StompConnection obj;
	/// <summary>
	/// Given to the connection at construction. The Fire methods hold it as a lock while waiting
	/// for a marshalled handler to finish.
	/// </summary>
	private object syncObj;
	/// <summary>
	/// Runtime license key. It comes from the constructor argument, the RuntimeLicense setter or a
	/// cached lookup in the RuntimeLicense getter, and the deferred license check passes it to
	/// LicenseKeyLookup.Init.
	/// </summary>
	private string rtk;
	/// <summary>
	/// Static key passed to LicenseManager.LockContext and UnlockContext. While it holds the lock,
	/// only code presenting this same object can change LicenseManager.CurrentContext, which keeps
	/// the temporarily swapped context in place during validation.
	/// </summary>
	private static readonly object licenseManagerLock = new object();
	
	private static object httpCtx = null;
	/// <summary>
	/// Holds the License returned by LicenseManager.Validate in the constructor's last branch, so
	/// MyDispose can release it. It stays null on every other licensing path.
	/// </summary>
	private System.ComponentModel.License lob;

	
	private static object GetHttpContextBase() { return null; }
	
	/// <summary>
	/// Returns httpCtx when it is set, otherwise the result of GetHttpContextBase, which is null.
	/// Any exception also yields null. The constructor's swapped-context licensing branch is taken
	/// only when this result is non-null.
	/// </summary>
	private static object GetHttpContext()
	{
		try {	
			return Stomp.httpCtx == null ? GetHttpContextBase() : Stomp.httpCtx;
		}
		catch { return null;}
	}
	


	/// <summary>
	/// Each shorter constructor forwards to the two-argument one, passing null for the missing
	/// container or runtime key, so all setup and licensing happen in one place.
	/// </summary>
	public Stomp() : this(null,null) { }


	public Stomp(string rtk) : this(null,rtk) { }

	public Stomp(System.ComponentModel.IContainer container) : this(container,null) { }

	
	
	
	#region STOMPAttributes

	/// <summary>
	/// True once licensing is settled for this instance. While it is false, the next public method
	/// call or Connected assignment runs LicenseKeyLookup.Init and then sets it.
	/// </summary>
	private bool rtk_pass = false;
	/// <summary>
	/// Adds the component to the container first, then configures the connection, then takes
	/// exactly one licensing path. The paths are: licensing disabled, an explicit runtime key, a
	/// swapped license context when GetHttpContext is non-null at runtime, or plain
	/// LicenseManager.Validate. LicenseManager.Validate throws LicenseException when no license can
	/// be granted.
	/// </summary>
	public Stomp(System.ComponentModel.IContainer container, string rtk) {
		
		if (container != null)   container.Add(this); 
      
		try {   
			syncObj = new object();
			obj = new Iot.Messaging.StompConnection(this, syncObj);
			// Local port 0 and timeout 60 equal the DefaultValue attributes on LocalPort and
			// Timeout, so a freshly dropped component has nothing for the designer to serialize
			// for them.
			obj.SetLocalPort(0);
			obj.SetRemoteHost("");
			obj.SetConnectionTimeout(60);
		}
		catch (Iot.Messaging.AmqpException e) { }
		// When licensing is disabled the component is treated as already licensed and no
		// validation runs in the constructor.
		if (Iot.Messaging.ComponentBase.IsLicensingDisabled()) {
			rtk_pass = true;
			return;
		}

		// Any non-null key takes this branch. The instance is marked licensed immediately, without
		// asking LicenseManager, and the key is kept in rtk for later reads of RuntimeLicense.
		if (rtk != (string)null) {
			this.rtk = rtk;
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
			
		}
		else if (Stomp.GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
			// Locking on the LicenseManager type serializes this context swap across all instances
			// in the process. The finally block unlocks and restores the caller's original context
			// even when Validate throws, so LicenseManager is left as it was found. The License
			// returned on this path is not stored in lob.
			lock(typeof(LicenseManager)) {
				LicenseContext currentContext = LicenseManager.CurrentContext;
				try {
					LicenseManager.CurrentContext = new Iot.Messaging.LicenseContextImpl();
					LicenseManager.LockContext(licenseManagerLock);
					LicenseManager.Validate(typeof(Stomp), this);
				}
				catch (Exception e) {}
				finally {
					LicenseManager.UnlockContext(licenseManagerLock);
					LicenseManager.CurrentContext = currentContext;
				}
			}
		}
		else
			lob = LicenseManager.Validate(typeof(Stomp), this);
	}

	/// <summary>
	/// Disposes the license first and clears lob, so a repeated call skips it. obj is disposed on
	/// every call that finds it non-null.
	/// </summary>
	private void MyDispose() {
		if (lob != null) {
			lob.Dispose();
			lob = null;
		}
		if (obj!=null) obj.Dispose();
	}

	/// <summary>
	///   Runtime license key (derived automatically from the development license).  
	/// </summary>
	///
	[Description("Runtime license key (derived automatically from the development license).")]
	[Category("STOMP")]
	[Browsable(false)]
	[DefaultValue("")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	public string RuntimeLicense {
		// Returns rtk as soon as it is non-empty. Otherwise it asks LicenseKeyLookup.Check for a
		// key and caches the answer in rtk, so later reads skip the lookup. Exceptions from the
		// lookup are discarded, and a null result is reported as an empty string.
		get { 
			
			try { if(rtk?.Length > 0) return rtk;
				else {
					int offset = 0;
					rtk = Iot.Messaging.LicenseKeyLookup.Check(30, typeof(Stomp), ref offset);
				}

			}
			catch(Exception e) {}
			return ((rtk == null) ? "" : rtk) ; 
		}
		// Null and empty values leave rtk unchanged. Assigning "-" first stores it, since its
		// length is 1, and the second test then clears rtk to null. The next read therefore
		// performs a fresh lookup instead of returning "-".
		set { if(value?.Length > 0) rtk = value; if(value == "-") rtk = null;} 
		
	}

	

	/// <summary>
	/// Overridden to properly dispose of the license before finalization.
	/// </summary>
	protected override void Dispose(bool disposing) {
		// MyDispose runs whether disposing is true or false. base.Dispose sits in finally, so when
		// disposing is true the component still leaves its container and raises Disposed even if
		// releasing the license or connection throws.
		try {
		   MyDispose();
		}
		finally {
			base.Dispose(disposing);
		}
	}
	
	/// <summary>
	/// The getter returns a fixed string and the setter ignores assignments, so the designer can
	/// write the property back without effect. The Editor attribute routes editing to
	/// AboutStompTypeEditor.
	/// </summary>
	[ParenthesizePropertyName(true)]
	[DefaultValue("IP*Works! IoT 2016 - www.vendor.example")]
	[Description("Information about the component. Click to visit the product web page.")]
	[Editor(typeof(AboutStompTypeEditor), typeof(UITypeEditor))]
	public string About
	{
		get { return "IP*Works! IoT 2016 [Build 7134]"; }
		set {}
	}

	#endregion

	#region STOMPEvents

	/// <summary>
	/// Every add and remove accessor below is MethodImplOptions.Synchronized, so it locks on this
	/// instance. Concurrent subscriptions from different threads therefore cannot lose updates to
	/// the private delegate fields.
	/// </summary>
	[Description("Fired immediately after a connection completes (or fails).")]
	public event OnConnectedHandler OnConnected {
		[MethodImpl(MethodImplOptions.Synchronized)] add { connectedHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { connectedHandler -= value; }
	}
	/// <summary>
	/// Each event has its own delegate type taking the sender and a dedicated args class. The Fire
	/// methods always pass this component as the sender.
	/// </summary>
	public delegate void OnConnectedHandler(object sender,StompConnectedEventArgs e);
	[Description("Fired to indicate changes in connection state.")]
	public event OnConnectionStatusHandler OnConnectionStatus {
		[MethodImpl(MethodImplOptions.Synchronized)] add { connectionStatusHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { connectionStatusHandler -= value; }
	}
	public delegate void OnConnectionStatusHandler(object sender,StompConnectionStatusEventArgs e);
	[Description("Fired when a connection is closed.")]
	public event OnDisconnectedHandler OnDisconnected {
		[MethodImpl(MethodImplOptions.Synchronized)] add { disconnectedHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { disconnectedHandler -= value; }
	}
	public delegate void OnDisconnectedHandler(object sender,StompDisconnectedEventArgs e);
	[Description("Fired when a component or protocol error occurs.")]
	public event OnErrorHandler OnError {
		[MethodImpl(MethodImplOptions.Synchronized)] add { errorHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { errorHandler -= value; }
	}
	public delegate void OnErrorHandler(object sender,StompErrorEventArgs e);
	[Description("Fired once for each log message.")]
	public event OnLogHandler OnLog {
		[MethodImpl(MethodImplOptions.Synchronized)] add { logHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { logHandler -= value; }
	}
	public delegate void OnLogHandler(object sender,StompLogEventArgs e);
	[Description("Fired when a message has been received.")]
	public event OnMessageInHandler OnMessageIn {
		[MethodImpl(MethodImplOptions.Synchronized)] add { messageInHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { messageInHandler -= value; }
	}
	public delegate void OnMessageInHandler(object sender,StompMessageInEventArgs e);
	[Description("Fired after a message has been sent.")]
	public event OnMessageOutHandler OnMessageOut {
		[MethodImpl(MethodImplOptions.Synchronized)] add { messageOutHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { messageOutHandler -= value; }
	}
	public delegate void OnMessageOutHandler(object sender,StompMessageOutEventArgs e);
	[Description("Fired when the component is ready to send data.")]
	public event OnReadyToSendHandler OnReadyToSend {
		[MethodImpl(MethodImplOptions.Synchronized)] add { readyToSendHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { readyToSendHandler -= value; }
	}
	public delegate void OnReadyToSendHandler(object sender,StompReadyToSendEventArgs e);
	[Description("Fires when the component receives a receipt from the server.")]
	public event OnReceiptInHandler OnReceiptIn {
		[MethodImpl(MethodImplOptions.Synchronized)] add { receiptInHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { receiptInHandler -= value; }
	}
	public delegate void OnReceiptInHandler(object sender,StompReceiptInEventArgs e);
	[Description("Fires when the component sends a STOMP frame that includes a 'receipt' header.")]
	public event OnReceiptOutHandler OnReceiptOut {
		[MethodImpl(MethodImplOptions.Synchronized)] add { receiptOutHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { receiptOutHandler -= value; }
	}
	public delegate void OnReceiptOutHandler(object sender,StompReceiptOutEventArgs e);
	[Description("Fired after the server presents its certificate to the client.")]
	public event OnSSLServerAuthenticationHandler OnSSLServerAuthentication {
		[MethodImpl(MethodImplOptions.Synchronized)] add { sslServerAuthenticationHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { sslServerAuthenticationHandler -= value; }
	}
	public delegate void OnSSLServerAuthenticationHandler(object sender,StompSSLServerAuthenticationEventArgs e);
	[Description("Shows the progress of the secure connection.")]
	public event OnSSLStatusHandler OnSSLStatus {
		[MethodImpl(MethodImplOptions.Synchronized)] add { sslStatusHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { sslStatusHandler -= value; }
	}
	public delegate void OnSSLStatusHandler(object sender,StompSSLStatusEventArgs e);
	[Description("Fired when the component has subscribed to a message destination on the server.")]
	public event OnSubscribedHandler OnSubscribed {
		[MethodImpl(MethodImplOptions.Synchronized)] add { subscribedHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { subscribedHandler -= value; }
	}
	public delegate void OnSubscribedHandler(object sender,StompSubscribedEventArgs e);
	[Description("Fired when the component has unsubscribed from a message destination on the server.")]
	public event OnUnsubscribedHandler OnUnsubscribed {
		[MethodImpl(MethodImplOptions.Synchronized)] add { unsubscribedHandler += value; }
		[MethodImpl(MethodImplOptions.Synchronized)] remove { unsubscribedHandler -= value; }
	}
	public delegate void OnUnsubscribedHandler(object sender,StompUnsubscribedEventArgs e);


	/// <summary>
	/// Backing multicast delegates for the events above. A null field means no subscriber, and the
	/// matching Fire method then returns without building event args or touching any in/out array.
	/// </summary>
	private OnConnectedHandler connectedHandler;
	private OnConnectionStatusHandler connectionStatusHandler;
	private OnDisconnectedHandler disconnectedHandler;
	private OnErrorHandler errorHandler;
	private OnLogHandler logHandler;
	private OnMessageInHandler messageInHandler;
	private OnMessageOutHandler messageOutHandler;
	private OnReadyToSendHandler readyToSendHandler;
	private OnReceiptInHandler receiptInHandler;
	private OnReceiptOutHandler receiptOutHandler;
	private OnSSLServerAuthenticationHandler sslServerAuthenticationHandler;
	private OnSSLStatusHandler sslStatusHandler;
	private OnSubscribedHandler subscribedHandler;
	private OnUnsubscribedHandler unsubscribedHandler;
 
	/// <summary>
	/// Raised for connection completion or failure with a status code and description. Like every
	/// Fire method, it fills the args with the connection's current charset and runs the handler.
	/// Any exception the handler throws becomes an AmqpException with code -1 and an "External
	/// application error: " prefix. That error goes to OnError and is then recorded on the
	/// connection.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireConnected(int statusCode, string description) {
		if (connectedHandler != null) {
			
			StompConnectedEventArgs e = new StompConnectedEventArgs();
			e.Charset = obj.GetCharset();
			e._StatusCode = statusCode;
			e._Description = description;
			try {
				// When InvokeThrough is a control owned by another thread, the handler is queued
				// with BeginInvoke while syncObj is held. Completion is polled through
				// Monitors.Sleep on syncObj until IsCompleted, and EndInvoke then rethrows any
				// handler exception into the catch below. Otherwise the handler runs directly on
				// the calling thread.
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(connectedHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else connectedHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				// The error handler is called directly rather than through InvokeThrough, so it
				// runs on the thread that raised the original event, not on the control's thread.
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				// SetError runs whether or not an OnError handler exists, so the connection learns
				// about the failed handler in both cases.
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// Forwards a connection-state change: the event name plus status code and description.
	/// Dispatch and handler-error routing match FireConnected.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
		if (connectionStatusHandler != null) {
			
			StompConnectionStatusEventArgs e = new StompConnectionStatusEventArgs();
			e.Charset = obj.GetCharset();
			e._ConnectionEvent = connectionEvent;
			e._StatusCode = statusCode;
			e._Description = description;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(connectionStatusHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else connectionStatusHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// Raised when the connection closes, with the status code and description passed by the
	/// caller. Handler failures are reported as in FireConnected.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireDisconnected(int statusCode, string description) {
		if (disconnectedHandler != null) {
			
			StompDisconnectedEventArgs e = new StompDisconnectedEventArgs();
			e.Charset = obj.GetCharset();
			e._StatusCode = statusCode;
			e._Description = description;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(disconnectedHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else disconnectedHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// Unlike the other Fire methods, a failure inside the OnError handler is not passed to OnError
	/// again, which would re-enter the same handler. It goes only to obj.SetError. The raw data
	/// bytes are handed to the args unchanged.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireError(int errorCode, string description, byte[] data) {
		if (errorHandler != null) {
			
			StompErrorEventArgs e = new StompErrorEventArgs();
			e.Charset = obj.GetCharset();
			e._ErrorCode = errorCode;
			e._Description = description;
			e._DataB = data;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(errorHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else errorHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// Called once per log entry with its level, text and log type. A throwing log handler is
	/// reported through OnError like any other event.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireLog(int logLevel, string message, string logType) {
		if (logHandler != null) {
			
			StompLogEventArgs e = new StompLogEventArgs();
			e.Charset = obj.GetCharset();
			e._LogLevel = logLevel;
			e._Message = message;
			e._LogType = logType;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(logHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else logHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// ack is a one-element in/out slot. ack[0] seeds e._Ack, the handler may change it, and the
	/// final value is copied back for the caller. The array must have at least one element: an
	/// empty one throws IndexOutOfRangeException before any handler runs. With no subscriber, ack
	/// keeps the caller's value.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireMessageIn(string messageId, string subscriptionId, string destination, byte[] data, string contentType, bool[] ack) {
		if (messageInHandler != null) {
			
			StompMessageInEventArgs e = new StompMessageInEventArgs();
			e.Charset = obj.GetCharset();
			e._MessageId = messageId;
			e._SubscriptionId = subscriptionId;
			e._Destination = destination;
			e._DataB = data;
			e._ContentType = contentType;
			e._Ack = ack[0];			
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(messageInHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else messageInHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
			// The copy-back sits outside the try, so a handler that sets Ack and then throws still
			// has its choice returned to the connection.
			ack[0] = e._Ack;
       }
	}
	
	
	/// <summary>
	/// Reports an outgoing message's destination, bytes and content type. Nothing is copied back
	/// from the args, so the caller's inputs come back unchanged whatever the handler sets.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireMessageOut(string destination, byte[] data, string contentType) {
		if (messageOutHandler != null) {
			
			StompMessageOutEventArgs e = new StompMessageOutEventArgs();
			e.Charset = obj.GetCharset();
			e._Destination = destination;
			e._DataB = data;
			e._ContentType = contentType;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(messageOutHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else messageOutHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// The args carry only the charset. The handler receives a bare signal, and failures follow the
	/// same OnError and SetError route.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireReadyToSend() {
		if (readyToSendHandler != null) {
			
			StompReadyToSendEventArgs e = new StompReadyToSendEventArgs();
			e.Charset = obj.GetCharset();
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(readyToSendHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else readyToSendHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// Passes the receipt id from an incoming server receipt to the handler. Errors are routed as
	/// in the other Fire methods.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireReceiptIn(string receiptId) {
		if (receiptInHandler != null) {
			
			StompReceiptInEventArgs e = new StompReceiptInEventArgs();
			e.Charset = obj.GetCharset();
			e._ReceiptId = receiptId;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(receiptInHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else receiptInHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// Passes the receipt id attached to an outgoing frame. This is the outbound counterpart of
	/// FireReceiptIn, with identical dispatch.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireReceiptOut(string receiptId) {
		if (receiptOutHandler != null) {
			
			StompReceiptOutEventArgs e = new StompReceiptOutEventArgs();
			e.Charset = obj.GetCharset();
			e._ReceiptId = receiptId;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(receiptOutHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else receiptOutHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// accept works like the ack slot in FireMessageIn. accept[0] seeds e._Accept, and the possibly
	/// changed value is copied back after the handler, even if it threw. A handler can thus accept
	/// or reject the server certificate described by the encoded bytes, subject, issuer and status.
	/// An empty array throws before dispatch.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
		if (sslServerAuthenticationHandler != null) {
			
			StompSSLServerAuthenticationEventArgs e = new StompSSLServerAuthenticationEventArgs();
			e.Charset = obj.GetCharset();
			e._CertEncodedB = certEncoded;
			e._CertSubject = certSubject;
			e._CertIssuer = certIssuer;
			e._Status = status;
			e._Accept = accept[0];			
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(sslServerAuthenticationHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else sslServerAuthenticationHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
			accept[0] = e._Accept;
       }
	}
	
	
	/// <summary>
	/// Relays one progress message from secure connection setup to the handler.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireSSLStatus(string message) {
		if (sslStatusHandler != null) {
			
			StompSSLStatusEventArgs e = new StompSSLStatusEventArgs();
			e.Charset = obj.GetCharset();
			e._Message = message;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(sslStatusHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else sslStatusHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// Reports the id and destination of a new subscription and whether acknowledgements are
	/// required.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireSubscribed(string id, string destination, bool requireAcks) {
		if (subscribedHandler != null) {
			
			StompSubscribedEventArgs e = new StompSubscribedEventArgs();
			e.Charset = obj.GetCharset();
			e._Id = id;
			e._Destination = destination;
			e._RequireAcks = requireAcks;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(subscribedHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else subscribedHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	
	
	/// <summary>
	/// Reports the id and destination of a removed subscription.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireUnsubscribed(string id, string destination) {
		if (unsubscribedHandler != null) {
			
			StompUnsubscribedEventArgs e = new StompUnsubscribedEventArgs();
			e.Charset = obj.GetCharset();
			e._Id = id;
			e._Destination = destination;
			try {
				if (invoker != null && invoker.InvokeRequired) { lock(syncObj) { IAsyncResult ar = invoker.BeginInvoke(unsubscribedHandler, new object[] {this, e}); while (!ar.IsCompleted) Iot.Messaging.Monitors.Sleep(syncObj, 10); invoker.EndInvoke(ar); } }
				else unsubscribedHandler(this, e);
			}
			catch (Exception ex){
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					StompErrorEventArgs errArgs = new StompErrorEventArgs();
					errArgs._ErrorCode = handlerError.GetCode();
					errArgs._Description = handlerError.GetDescription();
					errorHandler(this, errArgs);
				}
				obj.SetError(handlerError);
			}
       }
	}
	

	#endregion

	#region STOMPProperties

	/// <summary>
	/// Each read wraps the connection's current FirewallSettings in a new Firewall object, so
	/// repeated reads return distinct wrapper instances, and a null setting stays null. The setter
	/// unwraps the value and passes null straight through.
	/// </summary>
	[Category("STOMP")]
	[Browsable(true)]
	[Description("A set of properties related to firewall access.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	public Firewall Firewall { 
		get { 
		try {
			Iot.Messaging.FirewallSettings val = obj.GetFirewall();
		return (val != null) ? new Firewall(val) : null; }
		catch (Iot.Messaging.AmqpException ex) {
		// Connection exceptions are rethrown as LorviRexStompException. Exceptions of any other
		// type pass through this wrapper unchanged.
		throw new LorviRexStompException(ex);
		}


		}
		set {
		try {
		obj.SetFirewall((value != null) ? value.Unwrap() : null);}
		catch (Iot.Messaging.AmqpException ex) {
		throw new LorviRexStompException(ex);
		}

		}
	}
		 
	/// <summary>
	/// Designer serialization hook. Firewall content is written only while the getter returns
	/// non-null, and evaluating it reads through obj, so it can throw LorviRexStompException.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	bool ShouldSerializeFirewall() {
		return (Firewall != null);
	}

	/// <summary>
	/// This getter wraps failures in LorviRexException, not in the STOMP-specific type the other
	/// properties throw.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	[Browsable(false)]
	[Category("STOMP")]
	[Description("User-defined headers added to outgoing messages.")]
	public STOMPHeaderList Headers { 
		// Builds a new STOMPHeaderList over obj.CustomHeaders() on every read, passing false as
		// the second argument where ParsedHeaders passes true.
		get { 
		try {
			return new STOMPHeaderList(obj.CustomHeaders(), false);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexException(e);
		}

		}
	}
		 

	[Browsable(false)]
	[Category("STOMP")]
	[Description("Headers parsed from incoming messages.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public STOMPHeaderList ParsedHeaders { 
		// Wraps obj.MessageHeaders() in a new list on each access. Like Headers and Subscriptions,
		// it surfaces failures as LorviRexException rather than LorviRexStompException.
		get { 
		try {
			return new STOMPHeaderList(obj.MessageHeaders(), true);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexException(e);
		}

		}
	}
		 

	[Category("STOMP")]
	[Browsable(true)]
	[Description("Instructs the component to unconditionally accept the server certificate that matches the supplied certificate.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	[Editor(typeof(CertificateUITypeEditor), typeof(UITypeEditor))]
	public Certificate SSLAcceptServerCert { 
		// Same wrap-on-read and unwrap-on-write pattern as Firewall: each read returns a new
		// Certificate over the connection's handle, and null maps to null in both directions.
		get { 
		try {
			Iot.Messaging.CertificateHandle val = obj.GetSSLAcceptServerCert();
		return (val != null) ? new Certificate(val) : null; }
		catch (Iot.Messaging.AmqpException ex) {
		throw new LorviRexStompException(ex);
		}


		}
		set {
		try {
		obj.SetSSLAcceptServerCert((value != null) ? value.Unwrap() : null);}
		catch (Iot.Messaging.AmqpException ex) {
		throw new LorviRexStompException(ex);
		}

		}
	}
		 
	/// <summary>
	/// The accepted server certificate is serialized only when one is set. Evaluating the getter
	/// reads through obj.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	bool ShouldSerializeSSLAcceptServerCert() {
		return (SSLAcceptServerCert != null);
	}

	[Category("STOMP")]
	[Browsable(true)]
	[Description("The certificate to be used during SSL negotiation.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	[Editor(typeof(CertificateUITypeEditor), typeof(UITypeEditor))]
	public Certificate SSLCert { 
		// Each read wraps the connection's local certificate handle in a new Certificate.
		// Assigning null clears it on the connection.
		get { 
		try {
			Iot.Messaging.CertificateHandle val = obj.GetSSLCert();
		return (val != null) ? new Certificate(val) : null; }
		catch (Iot.Messaging.AmqpException ex) {
		throw new LorviRexStompException(ex);
		}


		}
		set {
		try {
		obj.SetSSLCert((value != null) ? value.Unwrap() : null);}
		catch (Iot.Messaging.AmqpException ex) {
		throw new LorviRexStompException(ex);
		}

		}
	}
		 
	[EditorBrowsable(EditorBrowsableState.Never)]
	bool ShouldSerializeSSLCert() {
		return (SSLCert != null);
	}

	/// <summary>
	/// Exposed without a setter. ShouldSerializeSSLServerCert returns false, so the designer never
	/// persists this connection-time value.
	/// </summary>
	[Category("STOMP")]
	[Browsable(true)]
	[Description("The server certificate for the last established connection.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	[ReadOnly(true)]
	public Certificate SSLServerCert { 
		get { 
		try {
			Iot.Messaging.CertificateHandle val = obj.GetSSLServerCert();
		return (val != null) ? new Certificate(val) : null; }
		catch (Iot.Messaging.AmqpException ex) {
		throw new LorviRexStompException(ex);
		}


		}
	}
		 
	[EditorBrowsable(EditorBrowsableState.Never)]
	bool ShouldSerializeSSLServerCert() {
		return false;
	}

	[Browsable(false)]
	[Category("STOMP")]
	[Description("Collection of current subscriptions.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public STOMPSubscriptionList Subscriptions { 
		// Returns a fresh STOMPSubscriptionList over obj.Subscriptions() on every read. Failures
		// are wrapped in LorviRexException.
		get { 
		try {
			return new STOMPSubscriptionList(obj.Subscriptions(), true);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexException(e);
		}

		}
	}
		 

	[Browsable(false)]
	[Category("STOMP")]
	[Description("Triggers a connection or disconnection.")]
	[DefaultValue(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool Connected { 
		get { 
		try {
			return obj.IsConnected();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		// Assigning Connected runs the same deferred license check as the public methods before
		// SetConnected is called. Reading it does not.
		set {
			if (!rtk_pass) {     
				Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
				rtk_pass = true;
			}
		try {
			obj.SetConnected(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Browsable(false)]
	[Category("STOMP")]
	[Description("The content type of the outgoing message.")]
	[DefaultValue("text/plain")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string ContentType { 
		get { 
		try {
			return obj.ContentType();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetContentType(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Browsable(false)]
	[Category("STOMP")]
	[Description("Specifies the server-to-component heartbeat timing.")]
	[DefaultValue(0)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int IncomingHeartbeat { 
		get { 
		try {
			return obj.IncomingHeartbeat();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetIncomingHeartbeat(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Category("STOMP")]
	[Browsable(true)]
	[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
	[DefaultValue("")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string LocalHost { 
		get { 
		try {
			return obj.GetLocalHost();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetLocalHost(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Category("STOMP")]
	[Browsable(true)]
	[Description("The TCP port in the local host where IPPort binds.")]
	[DefaultValue(0)]
	public int LocalPort { 
		get { 
		try {
			return obj.GetLocalPort();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetLocalPort(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Browsable(false)]
	[Category("STOMP")]
	[Description("Specifies the component-to-server heartbeat timing.")]
	[DefaultValue(0)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int OutgoingHeartbeat { 
		get { 
		try {
			return obj.OutgoingHeartbeat();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetOutgoingHeartbeat(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Category("STOMP")]
	[Browsable(false)]
	[Description("A password if authentication is to be used.")]
	[DefaultValue("")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string Password { 
		get { 
		try {
			return obj.Password();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetPassword(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Browsable(false)]
	[Category("STOMP")]
	[Description("Indicates whether the component is ready to send data.")]
	[DefaultValue(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[ReadOnly(true)]
	public bool ReadyToSend { 
		get { 
		try {
			return obj.GetReadyToSend();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Category("STOMP")]
	[Browsable(true)]
	[Description("The address of the remote host. Domain names are resolved to IP addresses.")]
	[DefaultValue("")]
	public string RemoteHost { 
		get { 
		try {
			return obj.GetRemoteHost();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetRemoteHost(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Category("STOMP")]
	[Browsable(false)]
	[Description("The port of the STOMP server (default is 61613). The default port for SSL is 61612.")]
	[DefaultValue(61613)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public int RemotePort { 
		get { 
		try {
			return obj.GetRemotePort();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetRemotePort(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	/// <summary>
	/// Backed by obj.SendReceipts and SetSendReceipts, although the property is named
	/// RequestReceipts.
	/// </summary>
	[Category("STOMP")]
	[Browsable(false)]
	[Description("Whether the component should request that the server provide message receipts.")]
	[DefaultValue(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool RequestReceipts { 
		get { 
		try {
			return obj.SendReceipts();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetSendReceipts(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Category("STOMP")]
	[Browsable(false)]
	[Description("Whether TLS/SSL is enabled.")]
	[DefaultValue(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool SSLEnabled { 
		get { 
		try {
			return obj.GetSSLEnabled();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetSSLEnabled(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	/// <summary>
	/// Forwards to the connection timeout, which the constructor initializes to 60 to match this
	/// DefaultValue.
	/// </summary>
	[Category("STOMP")]
	[Browsable(true)]
	[Description("A timeout for the component.")]
	[DefaultValue(60)]
	public int Timeout { 
		get { 
		try {
			return obj.GetConnectionTimeout();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetConnectionTimeout(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Browsable(false)]
	[Category("STOMP")]
	[Description("Specifies the Id of the transaction that outgoing messages are associated with.")]
	[DefaultValue("")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string TransactionId { 
		get { 
		try {
			return obj.TransactionId();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetTransactionId(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	[Category("STOMP")]
	[Browsable(false)]
	[Description("A username if authentication is to be used.")]
	[DefaultValue("")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string User { 
		get { 
		try {
			return obj.Username();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
		set {
			
		try {
			obj.SetUsername(value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		}
	}
		 

	/// <summary>
	/// Read only by the Fire methods. When it is null, or when the control belongs to the current
	/// thread, handlers run synchronously on the raising thread; otherwise they are marshalled to
	/// the control's thread.
	/// </summary>
	[Browsable(true)]
	[Description("If set to a valid Control, all event calls are synchronized through it.")]
	[DefaultValue((string)null)] 
	public Control InvokeThrough { 
		 get { return invoker; } 
		set { invoker = value; } 
	}
	private Control invoker;

	/// <summary>
	/// Forwards straight to the connection's sync object, with no license check and no exception
	/// wrapping.
	/// </summary>
	[Browsable(false)]
	[Description("Gets or sets an object that can be used to synchronize access to this component.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public object SyncRoot {
		get { return obj.GetSyncObject(); }
		set { obj.SetSyncObject(value); }
	}
	
	#endregion
 
	#region STOMPMethods

	/// <summary>
	/// Every method below begins with the same deferred license check. If the instance is not yet
	/// licensed, LicenseKeyLookup.Init runs with the current rtk before obj is called. Init sits
	/// outside the try, so its exceptions are not wrapped, rtk_pass stays false and the next call
	/// retries. The id is forwarded to obj.Abort.
	/// </summary>
	public void AbortTransaction(string id) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.Abort(id);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// Forwards one key and value to the connection's header set. AmqpException becomes
	/// LorviRexStompException.
	/// </summary>
	public void AddHeader(string key, string value) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.AddHeader(key, value);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// Forwards the caller's transaction id to obj.Begin. CommitTransaction and AbortTransaction
	/// pass an id the same way to obj.Commit and obj.Abort.
	/// </summary>
	public void BeginTransaction(string id) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.Begin(id);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	public void CommitTransaction(string id) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.Commit(id);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// The license check runs even for the "NodeID" request. Every other string goes to obj.Config,
	/// and its result is returned unchanged.
	/// </summary>
	public string Config(string configurationString) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		// This branch comes before the try block, so a "NodeID" lookup is never wrapped in
		// LorviRexStompException.
		if (configurationString == "NodeID") {
			return Iot.Messaging.ConfigDefaults.GetSystemId();
		}
		else
		{
		try {
			return obj.Config(configurationString);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}
		}

		
	}

	/// <summary>
	/// Uses the host and port given as arguments, passing them straight to obj.Connect instead of
	/// reading the RemoteHost and RemotePort properties here.
	/// </summary>
	public void Connect(string host, int port) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.Connect(host, port);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// Sends a disconnect frame through the connection, whereas Interrupt calls obj.Shutdown.
	/// </summary>
	public void Disconnect() {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.SendDisconnectFrame();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// Lets the connection process pending work on the calling thread. Any events it raises arrive
	/// through the Fire methods.
	/// </summary>
	public void DoEvents() {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.DoEvents();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	public void Interrupt() {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.Shutdown();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// Forwards to obj.Reset after the license check.
	/// </summary>
	public void Reset() {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.Reset();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// Calls obj.ClearCustomHeaders, the clearing counterpart of AddHeader.
	/// </summary>
	public void ResetHeaders() {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.ClearCustomHeaders();
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// Sends raw bytes through obj.SendBytes. SendMessage below sends a string through
	/// obj.SendText.
	/// </summary>
	public void SendData(string destination, byte[] data) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.SendBytes(destination, data);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	public void SendMessage(string destination, string message) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.SendText(destination, message);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// Returns whatever string obj.Subscribe produces for the destination, unchanged.
	/// </summary>
	public string Subscribe(string destination, bool requireAcks) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			return obj.Subscribe(destination, requireAcks);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	/// <summary>
	/// Forwards the subscription id to obj.Unsubscribe.
	/// </summary>
	public void Unsubscribe(string id) {
		if (!rtk_pass) {     
			Iot.Messaging.LicenseKeyLookup.Init(30, typeof(Stomp), rtk);
			rtk_pass = true;
		}
		try {
			obj.Unsubscribe(id);
		}
		
		catch (Iot.Messaging.AmqpException e) {
		throw new LorviRexStompException(e);
		}

		
	}

	#endregion
}


/// <summary>
/// License provider named by Stomp's LicenseProviderAttribute, so the constructor's
/// LicenseManager.Validate calls obtain their License from GetLicense. As an IExtenderProvider, it
/// claims only Stomp instances.
/// </summary>
public class StompExtraValues : System.ComponentModel.LicenseProvider, IExtenderProvider {
	public bool CanExtend(object extendee) {
		return (extendee is Stomp);
	}
	/// <summary>
	/// Returns the same fixed string for every type.
	/// </summary>
	public string GetKey(Type type) {
		return "(none)";
	}
	/// <summary>
	/// Always returns a new License bound to the given context, with one key entry added for the
	/// requested type. instance and allowExceptions are not consulted, so the result is never null.
	/// </summary>
	public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
		nsoftware.LorviRex.License l = new nsoftware.LorviRex.License(context);
		l.Add("LICENSE-KEY-PLACEHOLDER", type);
		return l;
	}
}

 
 
			
}
 
namespace nsoftware.LorviRex {
	/// <summary>
	///   Editor for About property.
	/// </summary>
	internal class AboutStompTypeEditor : BaseTypeEditor {
		/// <summary>
		/// Delegates to the base editor's EditProductValue, passing the same constant 30 that Stomp
		/// passes to LicenseKeyLookup.
		/// </summary>
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) {
			return base.EditProductValue(30, context, provider, value);
		}
	}
}
