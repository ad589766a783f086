/*
 * Wraps an Iot.Messaging.MqttClient in a Windows Forms component that designers can place on a
 * form. Properties and methods forward to the client and turn its AmqpException into
 * LorviRexMqttException, or LorviRexException for the two message lists; other exception types
 * pass through unchanged. The client is built with this component as its ClientEventSink. The
 * public Fire methods fill an event-args object and run the subscribed handler, either inline or
 * marshalled through InvokeThrough while syncObj is held, and send handler exceptions to OnError
 * and the client's SetError. Licensing is settled in the constructor or, through the rtk_pass
 * flag, on the first licensed member call.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Runtime.CompilerServices;

using nsoftware.LorviRex;
namespace nsoftware.LorviRex {

	/// <summary>
	/// DefaultEvent makes OnUnsubscribed the event a designer wires up when the component is
	/// double-clicked. LicenseProvider names the provider that LicenseManager.Validate consults for
	/// typeof(Mqtt) in the constructor's last branch.
	/// </summary>
	[DefaultEvent("OnUnsubscribed")]
	[LicenseProviderAttribute(typeof(MqttExtraValues))]
	public class Mqtt : System.ComponentModel.Component, Iot.Messaging.ClientEventSink, Iot.Messaging.IComponentInvoker {
 /// <summary>
 /// obj is the client that all properties, methods and Fire methods delegate to. It is created once
 /// in the constructor and disposed by MyDispose.
 /// </summary>
 private Iot.Messaging.MqttClient obj;
		  /// <summary>
		  /// syncObj is passed to the client at construction and locked by each Fire method while a
		  /// marshalled handler runs. Setting SyncRoot changes the client's sync object but never
		  /// reassigns this field.
		  /// </summary>
		  private object syncObj;
		  /// <summary>
		  /// rtk holds the runtime key. It is set by the key constructor or the RuntimeLicense
		  /// setter, or cached from LicenseKeyLookup.Check, and it is exactly what each lazy Init
		  /// call receives, null included.
		  /// </summary>
		  private string rtk;
		  /// <summary>
		  /// license is the object returned by LicenseManager.Validate in the constructor's last
		  /// branch. It stays null in the other branches, and MyDispose disposes and clears it.
		  /// </summary>
		  private System.ComponentModel.License license;

  /// <summary>
  /// Both accessors go straight to the client and no local copy is kept, so the value read back is
  /// whatever the client currently holds.
  /// </summary>
  [Description("Gets or sets an object that can be used to synchronize access to this component.")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public object SyncRoot { get { return obj.GetSyncObject(); } set { obj.SetSyncObject(value); } }

/// <summary>
/// licenseManagerLock is the key passed to both LicenseManager.LockContext and UnlockContext. It
/// must be the same object for both calls, because UnlockContext rejects a key other than the one
/// that took the lock.
/// </summary>
private static readonly object licenseManagerLock = new object();
		/// <summary>
		/// When non-null, httpCtx is what GetHttpContext returns in place of GetHttpContextBase's
		/// result.
		/// </summary>
		private static Object httpCtx = null;

		private static Object GetHttpContextBase() {
			return null;
		}

		/// <summary>
		/// Returns httpCtx if it is set, otherwise GetHttpContextBase's result. Any exception
		/// becomes null, so the constructor's middle branch treats a failed lookup the same as no
		/// context.
		/// </summary>
		private static Object GetHttpContext() {
			try {
				return httpCtx == null ? GetHttpContextBase() : httpCtx;
			} catch {
				return null;
			}
		}



		/// <summary>
		/// Each shorter constructor forwards to the two-argument one, passing null for the missing
		/// container or key. A null key selects LicenseManager validation unless licensing is
		/// disabled.
		/// </summary>
		public Mqtt() : this(null, null)
		{

		}

		public Mqtt(string rtk) : this(null, rtk)
		{

		}

		public Mqtt(System.ComponentModel.IContainer container) : this(container, null)
		{

		}
		/// <summary>
		/// This is false until a key has been handed to LicenseKeyLookup.Init or the check was
		/// skipped. While it is false, every licensed member runs that call first. It is set only
		/// after Init returns, so if Init does not complete, the next call tries again.
		/// </summary>
		bool rtk_pass = false;

		/// <summary>
		/// Order matters here. The component joins the container first, then the client is built
		/// and given its defaults, and licensing runs last. If LicenseManager.Validate in the last
		/// branch throws, the exception leaves the constructor after container.Add has already run.
		/// </summary>
		public Mqtt(System.ComponentModel.IContainer container, string rtk)
		{
			if(container != null) container.Add(this);
			try{
			syncObj = new object();
			// The client receives this component and syncObj, so it locks the same object that
			// each Fire method holds during a marshalled wait.
			obj = new Iot.Messaging.MqttClient(this, syncObj);
			// SetLocalPort is the same setter that LocalPort uses, so the local port starts at 0, matching
			// its DefaultValue.
			obj.SetLocalPort(0);
			// The server URI starts empty, which matches RemoteHost's [DefaultValue("")], since
			// RemoteHost reads and writes this same setting.
			obj.SetServerUri("");
			// SetConnectionTimeout is the Timeout setter. Keep 60 in step with [DefaultValue(60)], otherwise the
			// designer treats an untouched Timeout as changed and serializes it.
			obj.SetConnectionTimeout(60);
			} catch (Iot.Messaging.AmqpException iotEx) {
			}
			// When ComponentBase.IsLicensingDisabled() returns true, no licence check runs at all. Otherwise an
			// explicit key takes precedence over LicenseManager validation.
			if (Iot.Messaging.ComponentBase.IsLicensingDisabled()){
				// With licensing disabled, rtk_pass is true from the start, so no member ever
				// calls Init and rtk stays null.
				rtk_pass = true;
			} else if (rtk != null) {
				// Example: new Mqtt("k1") stores "k1", calls Init(10, typeof(Mqtt), "k1") once,
				// and sets rtk_pass. A later Connect or Subscribe then skips its Init call.
				this.rtk = rtk;
				Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), rtk);
				rtk_pass = true;
			} else if ((GetHttpContext() != null) && (System.ComponentModel.LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)) {
				// The LicenseManager type is locked while its global CurrentContext is swapped.
				// The finally block unlocks the context and restores the saved one even when
				// Validate throws, and that exception is discarded without storing a license.
				lock (typeof(System.ComponentModel.LicenseManager)) {
					System.ComponentModel.LicenseContext currentContext = System.ComponentModel.LicenseManager.CurrentContext;
					try {
						System.ComponentModel.LicenseManager.CurrentContext = new Iot.Messaging.LicenseContextImpl();
						System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
						System.ComponentModel.LicenseManager.Validate(typeof(Mqtt), this);
					} catch (Exception e) {
					} finally {
						System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
						System.ComponentModel.LicenseManager.CurrentContext = currentContext;
					}
				}
			} else {
			  // Validate returns a License that is kept for disposal, but rtk_pass stays false
			  // here. The first licensed member therefore still calls Init with whatever rtk holds
			  // then, which is null unless RuntimeLicense was assigned first.
			  license = System.ComponentModel.LicenseManager.Validate(typeof(Mqtt), this);
			}
		}


		/// <summary>
		/// The license is disposed and nulled, so it is released only once, and then the client is
		/// disposed if it was created.
		/// </summary>
		private void MyDispose() {
		  if (license != null) { license.Dispose(); license = null; }
		  if (obj != null) obj.Dispose();
		}

		[DefaultValue("")]
		[Description("Runtime license key (derived automatically from the development license).")]
		[Category("MQTT")] [Browsable(false)] [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense {
			// A non-empty stored key wins. Otherwise a recorded key is looked up through
			// LicenseKeyLookup.Check and cached in rtk, and any failure there is ignored.
			get {
				// An empty string in rtk, which only the key constructor can store, counts as no
				// key and falls through to Check.
				if (rtk != null && rtk.Length > 0) return rtk;
				try {
					// creatorId is passed by ref to Check, and the value Check leaves in it is not
					// used here.
					int creatorId = 0;
					// Reading RuntimeLicense never touches rtk_pass. A key cached here is used
					// only if a licensed member later calls Init.
					rtk = Iot.Messaging.LicenseKeyLookup.Check((int) 10, typeof(Mqtt), ref creatorId);
				} catch (Exception e) {
					// ignore
				}
				// A null rtk after a failed or empty lookup is reported as "", which matches
				// [DefaultValue("")].
				return rtk == null ? "" : rtk;
			} set {
				// Assigning null or "" leaves rtk unchanged, so neither value can clear a stored
				// key.
				if (value != null && value.Length > 0) rtk = value;
				// Example: assigning "-" first stores "-" through the line above, then this line
				// clears rtk to null, so the next get asks Check again.
				if (value == "-") rtk = null;
			}
		}


		/// <summary>
		/// MyDispose runs inside try, so base.Dispose(disposing) still runs when disposing the
		/// license or the client throws. MyDispose runs whatever the disposing flag is.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
			  MyDispose();
			} finally {
			  base.Dispose(disposing);
			}
		}
		[ParenthesizePropertyName(true)]
		[Description("Information about the component. Click to visit the product web page.")]
		[DefaultValue("IP*Works! IoT 2016 - www.componentvendor.example")]
		[Editor(typeof(AboutMqttTypeEditor), typeof(UITypeEditor))]
		public string About {
			// The getter always returns the same fixed build string and the setter discards any
			// value, so About never changes.
			get { return "IP*Works! IoT 2016 [Build 7134]"; } 
			set {}
		}

		#region Events, Delegates, and Supporting Classes


		[Description("Fired immediately after a connection completes (or fails).")]
		public event OnConnectedHandler OnConnected {
			// Every event's add and remove accessors are marked Synchronized, which on an instance
			// member locks this component. Concurrent subscriptions to the same event therefore
			// cannot lose each other's delegate.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { connectedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { connectedHandler -= value; }
		}
		#region OnConnected additional definitions
		public delegate void OnConnectedHandler(object sender, MqttConnectedEventArgs e);
		/// <summary>
		/// connectedHandler holds the combined delegate. FireConnected reads it without taking the
		/// lock, and null means no subscribers.
		/// </summary>
		private OnConnectedHandler connectedHandler;
		/// <summary>
		/// invoker is declared here but used by every Fire method. It is the Control set through
		/// InvokeThrough, and when it is null, handlers run on the thread that called the Fire
		/// method.
		/// </summary>
		private Control invoker;
		#endregion
		[Description("Fired to indicate changes in connection state.")]
		public event OnConnectionStatusHandler OnConnectionStatus {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { connectionStatusHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { connectionStatusHandler -= value; }
		}
		#region OnConnectionStatus additional definitions
		public delegate void OnConnectionStatusHandler(object sender, MqttConnectionStatusEventArgs e);
		private OnConnectionStatusHandler connectionStatusHandler;
		#endregion
		[Description("Fired when a connection is closed.")]
		public event OnDisconnectedHandler OnDisconnected {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { disconnectedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { disconnectedHandler -= value; }
		}
		#region OnDisconnected additional definitions
		public delegate void OnDisconnectedHandler(object sender, MqttDisconnectedEventArgs e);
		private OnDisconnectedHandler disconnectedHandler;
		#endregion
		[Description("Information about errors during data delivery.")]
		public event OnErrorHandler OnError {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { errorHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { errorHandler -= value; }
		}
		#region OnError additional definitions
		public delegate void OnErrorHandler(object sender, MqttErrorEventArgs e);
		/// <summary>
		/// Besides errors passed to FireError, errorHandler also receives the wrapped handler
		/// exceptions from every other Fire method.
		/// </summary>
		private OnErrorHandler errorHandler;
		#endregion
		[Description("Fires once for each log message.")]
		public event OnLogHandler OnLog {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { logHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { logHandler -= value; }
		}
		#region OnLog additional definitions
		public delegate void OnLogHandler(object sender, MqttLogEventArgs e);
		private OnLogHandler logHandler;
		#endregion
		[Description("Fired when an incoming or outgoing message has completed all acknowledgement steps.")]
		public event OnMessageAckHandler OnMessageAck {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { messageAckHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { messageAckHandler -= value; }
		}
		#region OnMessageAck additional definitions
		public delegate void OnMessageAckHandler(object sender, MqttMessageAckEventArgs e);
		private OnMessageAckHandler messageAckHandler;
		#endregion
		[Description("Fired when an incoming message has been received and/or fully acknowledged.")]
		public event OnMessageInHandler OnMessageIn {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { messageInHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { messageInHandler -= value; }
		}
		#region OnMessageIn additional definitions
		public delegate void OnMessageInHandler(object sender, MqttMessageInEventArgs e);
		private OnMessageInHandler messageInHandler;
		#endregion
		[Description("Fired when an outgoing message has been sent and/or fully acknowledged.")]
		public event OnMessageOutHandler OnMessageOut {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { messageOutHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { messageOutHandler -= value; }
		}
		#region OnMessageOut additional definitions
		public delegate void OnMessageOutHandler(object sender, MqttMessageOutEventArgs e);
		private OnMessageOutHandler messageOutHandler;
		#endregion
		[Description("Fired when the component is ready to send data.")]
		public event OnReadyToSendHandler OnReadyToSend {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { readyToSendHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { readyToSendHandler -= value; }
		}
		#region OnReadyToSend additional definitions
		public delegate void OnReadyToSendHandler(object sender, MqttReadyToSendEventArgs e);
		private OnReadyToSendHandler readyToSendHandler;
		#endregion
		[Description("Fired after the server presents its certificate to the client.")]
		public event OnSSLServerAuthenticationHandler OnSSLServerAuthentication {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { sslServerAuthenticationHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { sslServerAuthenticationHandler -= value; }
		}
		#region OnSSLServerAuthentication additional definitions
		public delegate void OnSSLServerAuthenticationHandler(object sender, MqttSSLServerAuthenticationEventArgs e);
		private OnSSLServerAuthenticationHandler sslServerAuthenticationHandler;
		#endregion
		[Description("Shows the progress of the secure connection.")]
		public event OnSSLStatusHandler OnSSLStatus {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { sslStatusHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { sslStatusHandler -= value; }
		}
		#region OnSSLStatus additional definitions
		public delegate void OnSSLStatusHandler(object sender, MqttSSLStatusEventArgs e);
		private OnSSLStatusHandler sslStatusHandler;
		#endregion
		[Description("Fires for each topic filter subscription the server acknowledges.")]
		public event OnSubscribedHandler OnSubscribed {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { subscribedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { subscribedHandler -= value; }
		}
		#region OnSubscribed additional definitions
		public delegate void OnSubscribedHandler(object sender, MqttSubscribedEventArgs e);
		private OnSubscribedHandler subscribedHandler;
		#endregion
		[Description("Fires when the server has acknowledged an unsubscribe request.")]
		public event OnUnsubscribedHandler OnUnsubscribed {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { unsubscribedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { unsubscribedHandler -= value; }
		}
		#region OnUnsubscribed additional definitions
		public delegate void OnUnsubscribedHandler(object sender, MqttUnsubscribedEventArgs e);
		private OnUnsubscribedHandler unsubscribedHandler;
		#endregion

		/// <summary>
		/// InvokeRequired is checked on each raise, so a new value takes effect from the next
		/// event, and setting null returns to inline calls.
		/// </summary>
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue(null)]
		[Browsable(true)]
		public Control InvokeThrough { get { return this.invoker; } set { invoker = value; } }



		/// <summary>
		/// With no subscribers this returns before building args or touching obj. Otherwise the
		/// args carry the client's charset, the status code and the description.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(int statusCode, string description) {
			if (connectedHandler == null) return;
			MqttConnectedEventArgs e = new MqttConnectedEventArgs();
			e.Charset = obj.GetCharset();
			e._StatusCode = statusCode;
			e._Description = description;
			try {
				// Marshalling happens only when a Control is set and the current thread is not the
				// one that owns it. Otherwise the delegate is called inline.
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(connectedHandler, new object[]{this, e});
					// Each pass re-checks whether the UI thread has finished the handler and calls
					// Monitors.Sleep with syncObj and 10. The raising thread holds syncObj for the
					// whole wait, so the event stays synchronous even when marshalled. That is
					// what lets results written into the event args, such as Accept, be read back
					// after the handler returns.
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					// EndInvoke rethrows an exception raised by the handler on the Control's
					// thread, so it reaches the catch below just like an inline exception.
					invoker.EndInvoke(ar); }
				}
				else connectedHandler(this, e);
			} catch(Exception ex) {
				// A handler's exception is wrapped with code -1 and an "External application
				// error: " prefix. OnError hears about it first, and it is then passed to the
				// client through SetError.
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				// OnError runs only when it has subscribers, and it is called inline even when
				// InvokeThrough is set. An exception thrown by an OnError handler here leaves this
				// catch before SetError runs.
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				// SetError runs whether or not OnError has subscribers, giving the client the
				// wrapped error with code -1.
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
			// The connectionEvent string is passed through as given, alongside the status code and
			// description. Marshalling and error handling follow FireConnected.
			if (connectionStatusHandler == null) return;
			MqttConnectionStatusEventArgs e = new MqttConnectionStatusEventArgs();
			e.Charset = obj.GetCharset();
			e._ConnectionEvent = connectionEvent;
			e._StatusCode = statusCode;
			e._Description = description;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(connectionStatusHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else connectionStatusHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDisconnected(int statusCode, string description) {
			// FireDisconnected mirrors FireConnected: it carries a status code and description,
			// and does nothing when there are no subscribers.
			if (disconnectedHandler == null) return;
			MqttDisconnectedEventArgs e = new MqttDisconnectedEventArgs();
			e.Charset = obj.GetCharset();
			e._StatusCode = statusCode;
			e._Description = description;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(disconnectedHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else disconnectedHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description) {
			// With no OnError subscribers the error is not raised anywhere by this method.
			if (errorHandler == null) return;
			MqttErrorEventArgs e = new MqttErrorEventArgs();
			e.Charset = obj.GetCharset();
			e._ErrorCode = errorCode;
			e._Description = description;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(errorHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else errorHandler(this, e);
			} catch(Exception ex) {
				// A throwing OnError handler is wrapped with code -1 like the others, but goes
				// only to SetError. Raising OnError here would call the handler that just failed.
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType) {
			// logLevel, message and logType are copied unchanged into the args. Nothing is
			// filtered by level here.
			if (logHandler == null) return;
			MqttLogEventArgs e = new MqttLogEventArgs();
			e.Charset = obj.GetCharset();
			e._LogLevel = logLevel;
			e._Message = message;
			e._LogType = logType;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(logHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else logHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMessageAck(int packetId, int direction, int index) {
			// packetId, direction and index are copied as given. Their meaning is not interpreted
			// in this class.
			if (messageAckHandler == null) return;
			MqttMessageAckEventArgs e = new MqttMessageAckEventArgs();
			e.Charset = obj.GetCharset();
			e._PacketId = packetId;
			e._Direction = direction;
			e._Index = index;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(messageAckHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else messageAckHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMessageIn(int packetId, string topic, int QOS, byte[] message, bool retained, bool duplicate) {
			// The payload array is stored in _MessageB as received, and Charset is set first as in
			// every Fire method. QOS, retained and duplicate pass through unchanged.
			if (messageInHandler == null) return;
			MqttMessageInEventArgs e = new MqttMessageInEventArgs();
			e.Charset = obj.GetCharset();
			e._PacketId = packetId;
			e._Topic = topic;
			e._QOS = QOS;
			e._MessageB = message;
			e._Retained = retained;
			e._Duplicate = duplicate;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(messageInHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else messageInHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMessageOut(int packetId, string topic, int QOS, byte[] message, bool retained, bool duplicate) {
			// Built field for field like FireMessageIn, but for the outgoing packet and raised on
			// OnMessageOut.
			if (messageOutHandler == null) return;
			MqttMessageOutEventArgs e = new MqttMessageOutEventArgs();
			e.Charset = obj.GetCharset();
			e._PacketId = packetId;
			e._Topic = topic;
			e._QOS = QOS;
			e._MessageB = message;
			e._Retained = retained;
			e._Duplicate = duplicate;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(messageOutHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else messageOutHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireReadyToSend() {
			// The args carry only Charset. The ReadyToSend property is the way to poll the same
			// state.
			if (readyToSendHandler == null) return;
			MqttReadyToSendEventArgs e = new MqttReadyToSendEventArgs();
			e.Charset = obj.GetCharset();
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(readyToSendHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else readyToSendHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
			if (sslServerAuthenticationHandler == null) return;
			MqttSSLServerAuthenticationEventArgs e = new MqttSSLServerAuthenticationEventArgs();
			e.Charset = obj.GetCharset();
			e._CertEncodedB = certEncoded;
			e._CertSubject = certSubject;
			e._CertIssuer = certIssuer;
			e._Status = status;
			// accept is read only after the null-handler check, so with no subscribers the array
			// is never touched.
			e._Accept = accept[0];
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(sslServerAuthenticationHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else sslServerAuthenticationHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
			// The write-back sits outside the try, so it also runs when a handler changed Accept
			// and then threw.
			accept[0] = e._Accept;
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSLStatus(string message) {
			// The message text is passed through unchanged, with marshalling and error handling as
			// in FireConnected.
			if (sslStatusHandler == null) return;
			MqttSSLStatusEventArgs e = new MqttSSLStatusEventArgs();
			e.Charset = obj.GetCharset();
			e._Message = message;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(sslStatusHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else sslStatusHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSubscribed(string topicFilter, int QOS, int responseCode) {
			// One call reports one topic filter, with its QOS and responseCode copied unchanged.
			if (subscribedHandler == null) return;
			MqttSubscribedEventArgs e = new MqttSubscribedEventArgs();
			e.Charset = obj.GetCharset();
			e._TopicFilter = topicFilter;
			e._QOS = QOS;
			e._ResponseCode = responseCode;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(subscribedHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else subscribedHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireUnsubscribed(string topicFilters) {
			// topicFilters arrives as a single string and is not split here.
			if (unsubscribedHandler == null) return;
			MqttUnsubscribedEventArgs e = new MqttUnsubscribedEventArgs();
			e.Charset = obj.GetCharset();
			e._TopicFilters = topicFilters;
			try {
				if (invoker != null && invoker.InvokeRequired) {
					lock(syncObj) {
					IAsyncResult ar = invoker.BeginInvoke(unsubscribedHandler, new object[]{this, e});
					while (!ar.IsCompleted) { Iot.Messaging.Monitors.Sleep(syncObj, 10); }
					invoker.EndInvoke(ar); }
				}
				else unsubscribedHandler(this, e);
			} catch(Exception ex) {
				Iot.Messaging.AmqpException handlerError = new Iot.Messaging.AmqpException(ex, -1, "External application error: " + ex.Message);
				if (errorHandler != null) {
					MqttErrorEventArgs errargs = new MqttErrorEventArgs();
					errargs._ErrorCode = handlerError.GetCode();
					errargs._Description = handlerError.GetDescription();
					errorHandler(this, errargs);
				}
				obj.SetError(handlerError);
			}
		}
		#endregion


		[Description("A set of properties related to firewall access.")]
		[Category("MQTT")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		public Firewall Firewall {
			  get {
				try {
					Iot.Messaging.FirewallSettings val = obj.GetFirewall();
					return (val == null) ? null : new Firewall(val);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetFirewall(value == null ? null : value.Unwrap());
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFirewall() {
		return (Firewall != null);
		}

		[Browsable(false)]
		[Description("Collection of incoming messages with QoS > 0 that have not been fully acknowledged.")]
		[Category("MQTT")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public MQTTMessageList IncomingMessages {
			  // Each read builds a new MQTTMessageList over the client's current incoming set, and
			  // there is no setter.
			  get {
				try {
				return new MQTTMessageList(obj.GetIncomingMessages(), true);
				} catch(Iot.Messaging.AmqpException ex) {
					// Failures here surface as LorviRexException, not LorviRexMqttException as
					// in the other properties.
					throw new LorviRexException(ex);
				}
			  }
		}

		[Browsable(false)]
		[Description("Collection of outgoing messages with QoS > 0 that have not been fully acknowledged.")]
		[Category("MQTT")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public MQTTMessageList OutgoingMessages {
			  // Like IncomingMessages, each read builds a new list over the client's outgoing set,
			  // and a failure is raised as LorviRexException.
			  get {
				try {
				return new MQTTMessageList(obj.GetOutgoingMessages(), true);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexException(ex);
				}
			  }
		}

		[Category("MQTT")]
		[Description("Instructs the component to unconditionally accept the server certificate that matches the supplied certificate.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		[Editor(typeof(CertificateUITypeEditor), typeof(UITypeEditor))]
		public Certificate SSLAcceptServerCert {
			  get {
				try {
					Iot.Messaging.CertificateHandle val = obj.GetSSLAcceptServerCert();
					return (val == null) ? null : new Certificate(val);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetSSLAcceptServerCert(value == null ? null : value.Unwrap());
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSLAcceptServerCert() {
		return (SSLAcceptServerCert != null);
		}

		[Category("MQTT")]
		[Description("The certificate to be used during SSL negotiation.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		[Editor(typeof(CertificateUITypeEditor), typeof(UITypeEditor))]
		public Certificate SSLCert {
			  get {
				try {
					Iot.Messaging.CertificateHandle val = obj.GetSSLCert();
					return (val == null) ? null : new Certificate(val);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetSSLCert(value == null ? null : value.Unwrap());
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSLCert() {
		return (SSLCert != null);
		}

		[ReadOnly(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("The server certificate for the last established connection.")]
		[Browsable(true)]
		[Category("MQTT")]
		public Certificate SSLServerCert {
			  get {
				try {
					Iot.Messaging.CertificateHandle val = obj.TransportSSLServerCert();
					return (val == null) ? null : new Certificate(val);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSLServerCert() {
		return false;
		}
		

	#region Not Browsable Properties

		[DefaultValue(true)]
		[Description("Determines whether a clean session is used once connected.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool CleanSession {
			  get {
				try {
					return obj.GetCleanSession();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetCleanSession(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue("")]
		[Description("A string that uniquely identifies this instance of the component to the server.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string ClientId {
			  get {
				try {
					return obj.GetClientId();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetClientId(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue(false)]
		[Description("Triggers a connection or disconnection.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected {
			  get {
				try {
					return obj.IsConnected();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				if (!rtk_pass){
					// Init receives whatever rtk holds at this point, which may be null.
					Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
					rtk_pass = true;
				}
				try {
					obj.SetConnected(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue(0)]
		[Description("The maximum period of inactivity the component will allow before sending a keep-alive packet.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int KeepAliveInterval {
			  get {
				try {
					return obj.GetKeepAliveSeconds();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetKeepAliveSeconds(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue("")]
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[Category("MQTT")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalHost {
			  get {
				try {
					return obj.GetServerHost();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetServerHost(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue(0)]
		[Description("The TCP port in the local host where IPPort binds.")]
		[Category("MQTT")]
		[Browsable(true)]
		public int LocalPort {
			  get {
				try {
					return obj.GetLocalPort();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetLocalPort(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue("")]
		[Description("A password if authentication is to be used.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string Password {
			  get {
				try {
					return obj.GetPassword();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetPassword(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[ReadOnly(true)]
		[DefaultValue(false)]
		[Description("Indicates whether the component is ready to send data.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool ReadyToSend {
			  get {
				try {
					return obj.GetReadyToSend();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue("")]
		[Description("The address of the remote host. Domain names are resolved to IP addresses.")]
		[Category("MQTT")]
		[Browsable(true)]
		public string RemoteHost {
			  get {
				try {
					return obj.GetServerUri();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetServerUri(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue(1883)]
		[Description("The port of the MQTT server (default is 1883). The default port for SSL is 8883.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int RemotePort {
			  get {
				try {
					return obj.GetRemotePort();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetRemotePort(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue(false)]
		[Description("Whether TLS/SSL is enabled.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool SSLEnabled {
			  get {
				try {
					return obj.GetSSLEnabled();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetSSLEnabled(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue(60)]
		[Description("A timeout for the component.")]
		[Category("MQTT")]
		[Browsable(true)]
		public int Timeout {
			  get {
				try {
					return obj.GetConnectionTimeout();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetConnectionTimeout(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue("")]
		[Description("A username if authentication is to be used.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string User {
			  get {
				try {
					return obj.GetUserName();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetUserName(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue("")]
		[Description("The message that the server should publish in the event of an ungraceful disconnection.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string WillMessage {
			  get {
				try {
					return obj.GetWillMessage();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetWillMessage(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
		[DefaultValue("")]
		[Description("The topic that the server should publish the WillMessage to in the event of an ungraceful disconnection.")]
		[Category("MQTT")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string WillTopic {
			  get {
				try {
					return obj.GetWillTopic();
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
			  set {
				try {
					obj.SetWillTopic(value);
				} catch(Iot.Messaging.AmqpException ex) {
					throw new LorviRexMqttException(ex);
				}
			  }
		}
		
	#endregion



	#region Methods
		public string Config(string configurationString) {
		// Every method below opens with the same lazy check. While rtk_pass is false, the call
		// first runs Init with the current rtk and then sets the flag, and later calls skip it.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		// This is an exact, case-sensitive match. Only "NodeID" is answered by ConfigDefaults.GetSystemId()
		// without the client, and for example "nodeid" goes to obj.Config. The licence check above
		// still runs first.
		if (configurationString == "NodeID")
		{
			return (Iot.Messaging.ConfigDefaults.GetSystemId());
		}
			try {
			  // Every string other than exactly "NodeID" goes to the client, and an AmqpException
			  // from the client is rethrown as LorviRexMqttException.
			  return obj.Config(configurationString);
			} catch(Iot.Messaging.AmqpException ex) {
				throw new LorviRexMqttException(ex);
			}
		}
	  


		// Methods
		public void Connect(string host, int port) {
		// host and port are passed straight to the client. RemoteHost and RemotePort are not read
		// here.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.Connect(host, port);
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		public void Disconnect() {
		// Unlike setting Connected to false, this calls the client's Disconnect method directly.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.Disconnect();
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		public void DoEvents() {
		// This hands control to the client's DoEvents. Nothing in this class queues or filters
		// events here.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.DoEvents();
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		/// <summary>
		/// This closes through Shutdown, unlike Disconnect, which goes through the client's
		/// Disconnect.
		/// </summary>
		public void Interrupt() {
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.Shutdown();
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		public void PublishData(string topic, int QOS, byte[] data) {
		// The bytes go to the client's Publish method, and QOS is passed through unchecked.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.Publish(topic, QOS, data);
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		public void PublishMessage(string topic, int QOS, string message) {
		// Same as PublishData, but the string goes to PublishText instead of a byte array.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.PublishText(topic, QOS, message);
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		public void Reset() {
		// Only the client is reset. rtk, rtk_pass, InvokeThrough and the event subscriptions live
		// in this class and keep their values.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.Reset();
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		public void RestoreSession(string stateData) {
		// stateData is passed to the client as given. An AmqpException from the client is rethrown
		// as LorviRexMqttException.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.RestoreSession(stateData);
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		public string SaveSession() {
		// Returns the client's session string unchanged, as a plain string.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			return obj.SaveSession();
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		public void Subscribe(string topicFilter, int QOS) {
		// One topic filter is sent with its QOS, both passed through unchecked.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.Subscribe(topicFilter, QOS);
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
	  


		public void Unsubscribe(string topicFilter) {
		// One topic filter string is passed to the client unchanged.
		if (!rtk_pass){
			Iot.Messaging.LicenseKeyLookup.Init((int) 10, typeof(Mqtt), this.rtk);
			rtk_pass = true;
		}
		  try {
			obj.Unsubscribe(topicFilter);
		  } catch(Iot.Messaging.AmqpException ex) {
			  throw new LorviRexMqttException(ex);
		  }
		}
		#endregion

	}

}
