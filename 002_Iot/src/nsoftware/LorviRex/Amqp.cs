using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing.Design;
using System.Security.Cryptography;
using System.Net.Sockets;

using nsoftware.LorviRex;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>
	///   The Amqp component communicates with an AMQP 1.0 server and exchanges data.
	/// </summary>
	/// <remarks>
	/// <para>The properties of the component are set based on the desired actions to be taken on the server.  Typically these properties will be set as follows:</para>
	/// <para>1.) Set <see cref="LocalHost"></see> (optional)</para>
	/// <para>2.) Set <see cref="RemoteHost"></see>, <see cref="RemotePort"></see> (optional), <see cref="AuthScheme"></see>, <see cref="User"></see>, and <see cref="Password"></see>.</para>
	/// <para>3.) Set <see cref="SSLEnabled"></see>, <see cref="SSLCert"></see> (if required by server) and <see cref="SSLAcceptServerCert"></see> (if set, the server certificate that matches it is accepted).</para>
	/// <para>4.) Call <see cref="Connect"></see>.</para>
	/// <para><b>Basic receive scenario</b></para>
	/// <para>1.) Set <see cref="ContainerId"></see> (optional)</para>
	/// <para>2.) Set <see cref="ReceiveMode"></see> to control what mode new receiver links are created with.</para>
	/// <para>3.) Call <see cref="FetchMessage"></see>.  The component waits up to <see cref="FetchTimeout"></see> for a message to be received.</para>
	/// <para><b>Alternative receive scenario</b></para>
	/// <para>1.) Set <see cref="ContainerId"></see> (optional)</para>
	/// <para>2.) Set <see cref="ReceiveMode"></see>.</para>
	/// <para>3.) Call <see cref="CreateSession"></see> to create a logical AMQP session.</para>
	/// <para>4.) Call <see cref="CreateReceiverLink"></see> to create a link under the specified session.</para>
	/// <para>5.) Call <see cref="DoEvents"></see>; the last message received is available from <see cref="ReceivedMessage"></see>.</para>
	/// <para>6.) When finished receiving messages, call <see cref="CloseLink"></see> and <see cref="CloseSession"></see> as necessary.</para>
	/// <para><b>Send scenario</b></para>
	/// <para>1.) Set <see cref="ContainerId"></see> (optional)</para>
	/// <para>2.) Set <see cref="Message"></see>.</para>
	/// <para>3.) Call <see cref="CreateSenderLink"></see> to create a sender link to a target.</para>
	/// <para>4.) Call <see cref="SendMessage"></see>.</para>
	/// </remarks>
	[DefaultEvent("OnSSLStatus")]
	[LicenseProviderAttribute(typeof(AmqpExtraValues))]
	public class Amqp : System.ComponentModel.Component, IConnectionListener, IComponentInvoker {
		/// <summary>
		/// Static, so every instance uses one key. LockContext and UnlockContext must receive this
		/// same object, or the unlock fails.
		/// </summary>
		private static readonly object licenseManagerLock = new object();
		
		private static object httpCtx = null;

		private static object GetHttpContextBase()
		{
			return null;
		}

		/// <summary>
		/// Any exception while obtaining the context counts as having no context. That selects the
		/// plain LicenseManager.Validate path in the constructor.
		/// </summary>
		private static object GetHttpContext()
		{
			try
			{
				return httpCtx ?? GetHttpContextBase();
			}
			catch
			{
				return null;
			}
		}



		AmqpConnection obj;
		private object syncObj;

		private string rtk;

		public Amqp() : this(null, null) { }

		public Amqp(string rtk) : this(null, rtk) { }

		public Amqp(IContainer container) : this(container, null) { }

		bool rtk_pass = false;
		public Amqp(IContainer container, string rtk) {
			
			// Adding to the container comes before anything that can throw. The container then
			// disposes this instance together with itself, even if a later step in this
			// constructor fails.
			if (container != null) container.Add(this);

			// If any of these setup calls throws AmqpException, construction carries on with obj
			// in whatever state it reached.
			try {
				syncObj = new Object();
				obj = new AmqpConnection(this, syncObj);
				// These defaults (local port 0, empty remote host, connection timeout 60) match
				// the DefaultValue attributes on LocalPort, RemoteHost and Timeout. The designer
				// compares against those attributes to decide what to serialize and what Reset
				// restores, so change both together.
				obj.SetLocalPort(0);
				obj.SetRemoteHost("");
				obj.SetConnectionTimeout(60);
			}
			catch (AmqpException) {
			}
			// The checks run in a fixed order: a global disable wins, then an explicit key, then
			// LicenseManager validation. The first two return early with rtk_pass set and lic left
			// null.
			if (ComponentBase.IsLicensingDisabled()) { rtk_pass = true; return; }
			if (rtk != null) {
				this.rtk = rtk;
				// The explicit key is registered once here. Setting rtk_pass makes every later
				// public call skip its own lazy registration.
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
				return;
			}
			if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
				lock (typeof(LicenseManager)) {
					// The previous context is saved so the finally block can put it back whether
					// or not Validate throws. Otherwise later validations by other components
					// would run under the substitute context.
					LicenseContext prevCtx = LicenseManager.CurrentContext;
					try {
						LicenseManager.CurrentContext = new LicenseContextImpl();
						// Locking with the private static key keeps other code from replacing the
						// substitute context. It stays locked until UnlockContext is called with
						// the same key.
						LicenseManager.LockContext(licenseManagerLock);
						// On this path any exception from validation is discarded. lic stays null
						// and construction still completes.
						LicenseManager.Validate(typeof(Amqp), this);
					} catch (Exception ) {
					} finally {
						// UnlockContext must run before CurrentContext is restored. LicenseManager
						// refuses to change CurrentContext while the context is locked, so
						// swapping these two steps would throw and leave the substitute context in
						// place.
						LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = prevCtx;
					}
				}
			}
			else {
				// On this path LicenseManager.Validate throws LicenseException when no valid
				// license is found, and the exception leaves the constructor. The returned license
				// is kept so MyDispose can release it.
				lic = LicenseManager.Validate(typeof(Amqp), this);
			}
		}
		#region Runtime Licensing

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Runtime license key (derived automatically from the development license).")]
		[Browsable(false)]
		[DefaultValue("")]
		[Category("AMQP")]
		public string RuntimeLicense {
			get {
				// A null or empty key triggers a lookup whose result is cached in rtk; the ref
				// count is not used afterwards. If the lookup throws, rtk is left as it was. The
				// getter returns "" rather than null.
				if (rtk == null || rtk.Length <= 0)
				{
					try
					{
						int ignore = 0;
						rtk = LicenseKeyLookup.Check(20, typeof(Amqp), ref ignore);
					}
					catch { }
					return rtk ?? "";
				}
				return rtk;
			}
			set {
				// Null and empty values are ignored, so assigning "" cannot clear the key. "-" is
				// the only way to clear it: it is stored briefly and then replaced by null.
				if (value != null && value.Length > 0) rtk = value;
				if (value == "-") rtk = null;
			}
		}
		#endregion

		private System.ComponentModel.License lic = null;

		private void MyDispose() {
			// lic is set to null after disposal, so a second Dispose skips it. obj is not set to
			// null, so obj.Dispose runs on every call.
			if (lic != null)
			{
				lic.Dispose();
				lic = null;
			}
			if (obj != null) obj.Dispose();
		}

		/// <summary>
		///   Overridden to dispose of the resources used by the component.
		/// </summary>
		/// <param name="disposing"><p>If true, the component is being disposed of as a result of direct or indirect function calls to its Dispose() method.  If Dispose() is being called by the finalizer, the parameter should be false indicating that the method is being called by the garbage collector.</p></param>
		protected override void Dispose(bool disposing) {
			// The finally block makes base.Dispose run even if releasing the license or the
			// connection throws. That way the component is still removed from its container.
			try { MyDispose(); } finally { base.Dispose(disposing); }
		}

		[EditorAttribute(typeof(AboutAmqpTypeEditor), typeof(UITypeEditor))]
		[DefaultValueAttribute("IP*Works! IoT 2016 - www.componentvendor.example")]
		[DescriptionAttribute("Information about the component. Click to visit the product web page.")]
		[ParenthesizePropertyNameAttribute(true)]
		public string About {
			get { return "IP*Works! IoT 2016 [Build 7134]"; }
			// The empty setter lets a serialized About value load without error. The getter always
			// returns the fixed build string.
			set { }
		}

		#region OnConnected Event

		public delegate void OnConnectedHandler(object sender, AmqpConnectedEventArgs e);
		[DescriptionAttribute("Fired immediately after a connection completes (or fails).")]
		public event OnConnectedHandler OnConnected;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(int statusCode, string description) {
			// Event args are built only when at least one handler is attached. With no handlers,
			// nothing is dispatched and no error can be recorded.
			if (OnConnected != null) {
				AmqpConnectedEventArgs e = new AmqpConnectedEventArgs();
				// Charset is copied from obj before the handler runs, so the args carry the
				// connection's setting at the moment the event fires.
				e.Charset = obj.GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;
				try {
				// Handlers are marshalled to the InvokeThrough control only when InvokeRequired is
				// true. On that control's own thread, or with no control set, they run
				// synchronously on the thread that raised the event.
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						// BeginInvoke queues the handler on the control's thread, and the loop
						// below polls every 10 ms until it has finished. The event therefore stays
						// synchronous for the caller. EndInvoke rethrows any exception the handler
						// raised, so the catch below handles marshalled and direct calls alike.
						IAsyncResult ar = invoker.BeginInvoke(OnConnected, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnConnected(this, e);
				} catch (Exception ex) {
					// A handler exception never leaves the Fire method. It becomes error code -1
					// with the handler's message prefixed, and it is reported through OnError.
					// OnError is called directly on this thread, not through InvokeThrough. The
					// error is also recorded on obj with SetError.
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		#endregion
		#region OnConnectionStatus Event

		public delegate void OnConnectionStatusHandler(object sender, AmqpConnectionStatusEventArgs e);
		[DescriptionAttribute("Fired to indicate changes in connection state.")]
		public event OnConnectionStatusHandler OnConnectionStatus;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
			if (OnConnectionStatus != null) {
				AmqpConnectionStatusEventArgs e = new AmqpConnectionStatusEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionEvent = connectionEvent;
				e._StatusCode = statusCode;
				e._Description = description;
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnConnectionStatus, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnConnectionStatus(this, e);
				} catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		#endregion
		#region OnDisconnected Event

		public delegate void OnDisconnectedHandler(object sender, AmqpDisconnectedEventArgs e);
		[DescriptionAttribute("Fired when a connection is closed.")]
		public event OnDisconnectedHandler OnDisconnected;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDisconnected(int statusCode, string description) {
			if (OnDisconnected != null) {
				AmqpDisconnectedEventArgs e = new AmqpDisconnectedEventArgs();
				e.Charset = obj.GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnDisconnected, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnDisconnected(this, e);
				} catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		#endregion
		#region OnError Event

		public delegate void OnErrorHandler(object sender, AmqpErrorEventArgs e);
		[DescriptionAttribute("Information about errors during data delivery.")]
		public event OnErrorHandler OnError;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description) {
			if (OnError != null) {
				AmqpErrorEventArgs e = new AmqpErrorEventArgs();
				e.Charset = obj.GetCharset();
				e._ErrorCode = errorCode;
				e._Description = description;
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnError, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnError(this, e);
				} catch (Exception ex) {
					// Unlike the other events, a failing OnError handler is not reported through
					// OnError again, since that would call the same failing handler and could
					// recurse without end. The failure is only recorded with SetError.
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					obj.SetError(handlerError);
				}
			}
		}
		#endregion
		#region OnLinkReadyToSend Event

		public delegate void OnLinkReadyToSendHandler(object sender, AmqpLinkReadyToSendEventArgs e);
		[DescriptionAttribute("Fires when a sender link is ready to send messages.")]
		public event OnLinkReadyToSendHandler OnLinkReadyToSend;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLinkReadyToSend(string linkName, int linkIndex) {
			if (OnLinkReadyToSend != null) {
				AmqpLinkReadyToSendEventArgs e = new AmqpLinkReadyToSendEventArgs();
				e.Charset = obj.GetCharset();
				e._LinkName = linkName;
				e._LinkIndex = linkIndex;
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnLinkReadyToSend, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnLinkReadyToSend(this, e);
				} catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		#endregion
		#region OnLog Event

		public delegate void OnLogHandler(object sender, AmqpLogEventArgs e);
		[DescriptionAttribute("Fires once for each log message.")]
		public event OnLogHandler OnLog;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType) {
			if (OnLog != null) {
				AmqpLogEventArgs e = new AmqpLogEventArgs();
				e.Charset = obj.GetCharset();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnLog, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnLog(this, e);
				} catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		#endregion
		#region OnMessageIn Event

		public delegate void OnMessageInHandler(object sender, AmqpMessageInEventArgs e);
		[DescriptionAttribute("Fires when the component receives a message.")]
		public event OnMessageInHandler OnMessageIn;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMessageIn(string sessionName, int sessionIndex, string linkName, int linkIndex, string messageId, int[] state) {
			if (OnMessageIn != null) {
				AmqpMessageInEventArgs e = new AmqpMessageInEventArgs();
				e.Charset = obj.GetCharset();
				e._SessionName = sessionName;
				e._SessionIndex = sessionIndex;
				e._LinkName = linkName;
				e._LinkIndex = linkIndex;
				e._MessageId = messageId;
				// state is an in/out cell, and the caller must pass an array with at least one
				// element. Its first element seeds e.State, and it receives whatever value the
				// handler leaves there.
				e._State = state[0];
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnMessageIn, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnMessageIn(this, e);
				} catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
				// The write-back happens after the catch. A handler that throws still returns any
				// State it set before throwing. With no handlers attached, the array is left
				// untouched.
				state[0] = e._State;
			}
		}
		#endregion
		#region OnMessageOut Event

		public delegate void OnMessageOutHandler(object sender, AmqpMessageOutEventArgs e);
		[DescriptionAttribute("Fires when the component sends a message.")]
		public event OnMessageOutHandler OnMessageOut;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMessageOut(string sessionName, int sessionIndex, string linkName, int linkIndex, string messageId) {
			if (OnMessageOut != null) {
				AmqpMessageOutEventArgs e = new AmqpMessageOutEventArgs();
				e.Charset = obj.GetCharset();
				e._SessionName = sessionName;
				e._SessionIndex = sessionIndex;
				e._LinkName = linkName;
				e._LinkIndex = linkIndex;
				e._MessageId = messageId;
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnMessageOut, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnMessageOut(this, e);
				} catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		#endregion
		#region OnMessageOutcome Event

		public delegate void OnMessageOutcomeHandler(object sender, AmqpMessageOutcomeEventArgs e);
		[DescriptionAttribute("Fires when a message's outcome is available.")]
		public event OnMessageOutcomeHandler OnMessageOutcome;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMessageOutcome(string sessionName, int sessionIndex, string linkName, int linkIndex, string messageId, int direction, int state) {
			if (OnMessageOutcome != null) {
				AmqpMessageOutcomeEventArgs e = new AmqpMessageOutcomeEventArgs();
				e.Charset = obj.GetCharset();
				e._SessionName = sessionName;
				e._SessionIndex = sessionIndex;
				e._LinkName = linkName;
				e._LinkIndex = linkIndex;
				e._MessageId = messageId;
				e._Direction = direction;
				e._State = state;
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnMessageOutcome, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnMessageOutcome(this, e);
				} catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		#endregion
		#region OnSSLServerAuthentication Event

		public delegate void OnSSLServerAuthenticationHandler(object sender, AmqpSSLServerAuthenticationEventArgs e);
		[DescriptionAttribute("Fired after the server presents its certificate to the client.")]
		public event OnSSLServerAuthenticationHandler OnSSLServerAuthentication;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
			if (OnSSLServerAuthentication != null) {
				AmqpSSLServerAuthenticationEventArgs e = new AmqpSSLServerAuthenticationEventArgs();
				e.Charset = obj.GetCharset();
				e._CertEncodedB = certEncoded;
				e._CertSubject = certSubject;
				e._CertIssuer = certIssuer;
				e._Status = status;
				// accept is a one-element in/out cell like state in FireMessageIn. The incoming
				// value is offered to the handler, which may change it.
				e._Accept = accept[0];
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnSSLServerAuthentication, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnSSLServerAuthentication(this, e);
				} catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
				// The value is written back even when the handler threw. With no handler attached,
				// accept[0] keeps the value the caller passed in.
				accept[0] = e._Accept;
			}
		}
		#endregion
		#region OnSSLStatus Event

		public delegate void OnSSLStatusHandler(object sender, AmqpSSLStatusEventArgs e);
		[DescriptionAttribute("Shows the progress of the secure connection.")]
		public event OnSSLStatusHandler OnSSLStatus;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSLStatus(string message) {
			if (OnSSLStatus != null) {
				AmqpSSLStatusEventArgs e = new AmqpSSLStatusEventArgs();
				e.Charset = obj.GetCharset();
				e._Message = message;
				try {
				if (invoker != null && invoker.InvokeRequired) {
					lock (syncObj) {
						IAsyncResult ar = invoker.BeginInvoke(OnSSLStatus, new object[] {this, e});
				while (!ar.IsCompleted) Monitors.Sleep(syncObj, 10);
						invoker.EndInvoke(ar);
					}
				}
				else this.OnSSLStatus(this, e);
				} catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpErrorEventArgs errorArgs = new AmqpErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		#endregion

		private Control invoker = null;

		[DefaultValue(null)]
		[Browsable(true)]
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		public Control InvokeThrough {
			// With invoker left null, every event runs on the thread that raised it.
			get { return invoker; }
			set { invoker = value; }
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		public object SyncRoot{
			get { return obj.GetSyncObject(); }
			set { obj.SetSyncObject(value); }
		}

		#region ExtendedProperties

		/// <summary>
		///   Represents a set of firewall access related properties.
		/// </summary>
		[Category("AMQP")]
		[Browsable(true)]
		[Description("A set of properties related to firewall access.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Firewall Firewall {
			get {
				try {
					FirewallSettings val = obj.GetFirewall();
					// Each read builds a new wrapper around what obj returns, and a null setting
					// reads as null. Assigning null passes null on to obj.
					return val == null ? null : new Firewall(val);
				} catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetFirewall(value == null ? null : value.Unwrap()); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeFirewall() {
			// The designer finds this method by name through reflection. It serializes Firewall
			// only while obj reports a non-null setting.
			return (this.Firewall != null);
		}

		/// <summary>
		///   Collection of incoming messages which have not been fully settled.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("Collection of incoming messages which have not been fully settled.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public AMQPMessageList IncomingMessages {
			get {
				// Each read builds a fresh list wrapper over obj's current collection. Errors here
				// surface as LorviRexException, not LorviRexAmqpException as with the other
				// properties.
				try { return new AMQPMessageList(obj.GetIncomingMessages(), true); }
				catch (AmqpException ce) { throw new LorviRexException(ce); }
			}
		}

		/// <summary>
		///   Collection of active links.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("Collection of active links.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public AMQPLinkList Links {
			get {
				try { return new AMQPLinkList(obj.GetLinks(), true); }
				catch (AmqpException ce) { throw new LorviRexException(ce); }
			}
		}

		/// <summary>
		///   The message to send.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("The message to send.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AMQPMessage Message {
			get {
				try {
					DataMessage val = obj.GetCurrentMessage();
					return val == null ? null : new AMQPMessage(val);
				} catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetCurrentMessage(value == null ? null : value.Unwrap()); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeMessage() {
			return( Message != null );
		}

		/// <summary>
		///   Collection of outgoing messages which have not been fully settled.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("Collection of outgoing messages which have not been fully settled.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public AMQPMessageList OutgoingMessages {
			get {
				try { return new AMQPMessageList(obj.GetOutgoingMessages(), true); }
				catch (AmqpException ce) { throw new LorviRexException(ce); }
			}
		}

		/// <summary>
		///   The last message received.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[ReadOnly(true)]
		[Description("The last message received.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AMQPMessage ReceivedMessage {
			get {
				try {
					DataMessage val = obj.GetIncomingMessage();
					return val == null ? null : new AMQPMessage(val);
				} catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeReceivedMessage() {
			// Always false, so the last received message is never written into designer-generated
			// code.
			return false;
		}

		/// <summary>
		///   Collection of active sessions.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("Collection of active sessions.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public AMQPSessionList Sessions {
			get {
				try { return new AMQPSessionList(obj.GetSessions(), true); }
				catch (AmqpException ce) { throw new LorviRexException(ce); }
			}
		}

		/// <summary>
		///   Instructs the component to unconditionally accept the server certificate that matches the supplied certificate.
		/// </summary>
		[Category("AMQP")]
		[Browsable(true)]
		[Description("Instructs the component to unconditionally accept the server certificate that matches the supplied certificate.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Editor(typeof(CertificateUITypeEditor), typeof(UITypeEditor))]
		public Certificate SSLAcceptServerCert {
			get {
				try {
					CertificateHandle val = obj.GetSSLAcceptServerCert();
					return val == null ? null : new Certificate(val);
				} catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetSSLAcceptServerCert(value == null ? null : value.Unwrap()); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeSSLAcceptServerCert() {
			return (SSLAcceptServerCert != null);
		}

		/// <summary>
		///   The certificate to be used during SSL negotiation.
		/// </summary>
		[Category("AMQP")]
		[Browsable(true)]
		[Description("The certificate to be used during SSL negotiation.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Editor(typeof(CertificateUITypeEditor), typeof(UITypeEditor))]
		public Certificate SSLCert {
			get {
				try {
					CertificateHandle val = obj.GetSSLCert();
					return val == null ? null : new Certificate(val);
				} catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetSSLCert(value == null ? null : value.Unwrap()); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeSSLCert() {
			return (SSLCert != null);
		}

		/// <summary>
		///   The server certificate for the last established connection.
		/// </summary>
		[Category("AMQP")]
		[Browsable(true)]
		[ReadOnly(true)]
		[Description("The server certificate for the last established connection.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Certificate SSLServerCert {
			get {
				try {
					CertificateHandle val = obj.GetSSLServerCert();
					return val == null ? null : new Certificate(val);
				} catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeSSLServerCert() {
			// Always false: the server certificate belongs to a live connection and is never
			// serialized by the designer.
			return false;
		}
		#endregion
		#region Properties

		/// <summary>
		///   The authentication scheme to use when connecting.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("The authentication scheme to use when connecting.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue(AmqpAuthSchemes.asNone)]
		public AmqpAuthSchemes AuthScheme {
			get {
				// The cast does no checking. An int from obj with no matching AmqpAuthSchemes
				// member is returned as is, and any enum value, defined or not, is passed down as
				// its int.
				try { return (AmqpAuthSchemes) obj.GetSaslMode(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetSaslMode((int)value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   Triggers a connection or disconnection.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("Triggers a connection or disconnection.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue(false)]
		public bool Connected {
		get {
				try { return obj.IsConnected(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				// Setting Connected goes through the same one-time license registration as the
				// methods. Reading it does not.
				if (!rtk_pass) {
					LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
					rtk_pass = true;
				}
				try { obj.SetConnected(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   The container Id the component should advertise when connecting.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("The container Id the component should advertise when connecting.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue("")]
		public string ContainerId {
			get {
				try { return obj.GetContainerId(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetContainerId(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   How long the component should wait for a message to be received after FetchMessage is called.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("How long the component should wait for a message to be received after FetchMessage is called.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue(60)]
		public int FetchTimeout {
			get {
				try { return obj.GetFetchTimeout(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetFetchTimeout(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   The maximum period of inactivity the component will allow before disconnecting.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("The maximum period of inactivity the component will allow before disconnecting.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue(0)]
		public int IdleTimeout {
			get {
				try { return obj.GetIdleTimeout(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetIdleTimeout(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   The name of the local host or user-assigned IP interface through which connections are initiated or accepted.
		/// </summary>
		[Category("AMQP")]
		[Browsable(true)]
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue("")]
		public string LocalHost {
			get {
				try { return obj.GetLocalHost(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetLocalHost(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   The TCP port in the local host where IPPort binds.
		/// </summary>
		[Category("AMQP")]
		[Browsable(true)]
		[Description("The TCP port in the local host where IPPort binds.")]
		[DefaultValue(0)]
		public int LocalPort {
			get {
				try { return obj.GetLocalPort(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetLocalPort(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   A password to use for SASL authentication.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("A password to use for SASL authentication.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue("")]
		public string Password {
			get {
				try { return obj.GetPassword(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetPassword(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   Indicates whether the component is ready to send data.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[ReadOnly(true)]
		[Description("Indicates whether the component is ready to send data.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue(false)]
		public bool ReadyToSend {
			get {
				try { return obj.GetReadyToSend(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   Controls what mode new receiver links are created with.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("Controls what mode new receiver links are created with.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue(AmqpReceiveModes.rmAutomatic)]
		public AmqpReceiveModes ReceiveMode {
			get {
				// Same unchecked int-to-enum mapping as AuthScheme, here for AmqpReceiveModes.
				try { return (AmqpReceiveModes) obj.GetReceiveMode(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetReceiveMode((int)value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   The address of the remote host.  Domain names are resolved to IP addresses.
		/// </summary>
		[Category("AMQP")]
		[Browsable(true)]
		[Description("The address of the remote host.  Domain names are resolved to IP addresses.")]
		[DefaultValue("")]
		public string RemoteHost {
			get {
				try { return obj.GetRemoteHost(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetRemoteHost(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   The port of the AQMP server (default is 5672). The default port for SSL is 5671.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("The port of the AQMP server (default is 5672). The default port for SSL is 5671.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue(5672)]
		public int RemotePort {
			get {
				try { return obj.GetRemotePort(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetRemotePort(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   Whether TLS/SSL is enabled.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("Whether TLS/SSL is enabled.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue(false)]
		public bool SSLEnabled {
			get {
				try { return obj.GetSSLEnabled(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetSSLEnabled(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   A timeout for the component.
		/// </summary>
		[Category("AMQP")]
		[Browsable(true)]
		[Description("A timeout for the component.")]
		[DefaultValue(60)]
		public int Timeout {
			get {
				// The connection timeout is read from obj with GetConnectionTimeout. The
				// constructor's default of 60 matches DefaultValue(60) on this property.
				try { return obj.GetConnectionTimeout(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetConnectionTimeout(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		/// <summary>
		///   A username to use for SASL authentication.
		/// </summary>
		[Category("AMQP")]
		[Browsable(false)]
		[Description("A username to use for SASL authentication.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue("")]
		public string User {
			get {
				try { return obj.GetUsername(); }
				catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
			set {
				try { obj.SetUsername(value); } catch (AmqpException ce) { throw new LorviRexAmqpException(ce); } }
		}

		#endregion

		/// <summary>
		///   Closes an AMQP link.
		/// </summary>
		/// <remarks>
		///   Calling this method will close an AMQP link.
		/// </remarks>
		public void CloseLink(string name) {
			// The first public call on an instance built without an explicit key registers
			// whatever rtk holds, even null, and sets rtk_pass so later calls skip this. Every
			// public method below repeats this guard before it touches obj.
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				// Only AmqpException is wrapped, as LorviRexAmqpException. Exceptions of any
				// other type from obj pass through unchanged.
				obj.DetachLink(name);
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Closes an AMQP session.
		/// </summary>
		/// <remarks>
		///   Calling this method will close an AMQP session.
		/// </remarks>
		public void CloseSession(string name) {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.EndSession(name);
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Sets or retrieves a configuration setting.
		/// </summary>
		/// <remarks>
		///   Sets or retrieves a configuration setting in the component.
		/// </remarks>
		public string Config(string configurationString) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			// The comparison is exact and case-sensitive. "NodeID" is answered from ConfigDefaults
			// without consulting obj, so it never raises LorviRexAmqpException.
			if (configurationString == "NodeID") {
				return ConfigDefaults.GetSystemId();
			}
			try {
				return obj.Config(configurationString);
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Connects the component.
		/// </summary>
		/// <remarks>
		/// <para>Set <see cref="Amqp.AuthScheme"></see>, <see cref="Amqp.User"></see> and <see cref="Amqp.Password"></see> as required, then call Connect with the host and port of the server.</para>
		/// <para>To connect using TLS/SSL, set <see cref="Amqp.SSLEnabled"></see> and, where needed, <see cref="Amqp.SSLCert"></see> and <see cref="Amqp.SSLAcceptServerCert"></see> before calling Connect.</para>
		/// </remarks>
		public void Connect(string host, int port) {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.Connect(host, port);
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Creates an AMQP receive link.
		/// </summary>
		/// <remarks>
		///   Calling this method will create an AMQP receive link under the named session.
		/// </remarks>
		public void CreateReceiverLink(string sessionName, string name, string source) {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.AttachReceiver(sessionName, name, source);
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Creates an AMQP send link.
		/// </summary>
		/// <remarks>
		///   Calling this method will create an AMQP send link.
		/// </remarks>
		public void CreateSenderLink(string sessionName, string name, string target) {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.AttachSender(sessionName, name, target);
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Creates an AMQP session.
		/// </summary>
		/// <remarks>
		///   Calling this method will create an AMQP session.
		/// </remarks>
		public void CreateSession(string name) {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.BeginSession(name);
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Disconnects from the server.
		/// </summary>
		public void Disconnect() {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.Disconnect();
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Processes events from the internal message queue.
		/// </summary>
		public void DoEvents() {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.DoEvents();
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Fetches a message from an AMQP server.
		/// </summary>
		/// <remarks>
		///   The component waits up to <see cref="Amqp.FetchTimeout"></see> for a message to be received on the named link.
		/// </remarks>
		public void FetchMessage(string linkName) {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.ReceiveMessage(linkName);
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Interrupts the current method.
		/// </summary>
		public void Interrupt() {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.Shutdown();
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Sets the component and all of its settings back to their default values.
		/// </summary>
		public void Reset() {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.Reset();
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Resets the outgoing message.
		/// </summary>
		/// <remarks>
		///   Calling this method resets the Amqp's Message property.
		/// </remarks>
		public void ResetMessage() {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.ResetCurrentMessage();
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}

		/// <summary>
		///   Sends a message to an AMQP server.
		/// </summary>
		/// <remarks>
		///   Sends the contents of <see cref="Amqp.Message"></see> on the named link.
		/// </remarks>
		public void SendMessage(string linkName) {
			if (!rtk_pass)
			{
				LicenseKeyLookup.Init(20, typeof(Amqp), rtk);
				rtk_pass = true;
			}
			try {
				obj.SendMessage(linkName);
			}
			catch (AmqpException ce) {
				throw new LorviRexAmqpException(ce);
			}
		}
	}

}
