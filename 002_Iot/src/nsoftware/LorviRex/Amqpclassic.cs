namespace nsoftware.LorviRex {
	using System;
	using System.Net.Sockets;
	using System.ComponentModel;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Runtime.InteropServices;
	using System.Security.Permissions;
	using nsoftware.LorviRex;
	using Iot.Messaging;

	/// <summary>AMQP 0.9.1 Client Control</summary>
	/// <remarks>
	/// <para>The AMQPClassic control implements the client-side protocol of the <B>AMQP 0.9.1</B> specification.</para>
	/// <para>AMQP is an efficient binary protocol with a rich set of features designed to meet the needs of enterprise messaging.</para>
	/// <para>AMQP is designed to operate over a reliable connection (such as TCP).  The <B>Connect</B> method can be used to connect to
	/// the server address specified in <B>RemoteHost</B> and <B>RemotePort</B>.</para>
	/// <para>AMQP is built on top of channels to provide fine grained multiplexing and resource management.  A channel must explicitly
	/// be opened using the <B>CreateChannel</B> method.  The channel name passed to <B>CreateChannel</B> method is an application defined
	/// value which will subsequently be used by the other methods to identify the channel. </para>
	/// <para>Once a channel has been created, it can be used to create exchanges and queues via the <B>DeclareExchange</B> and
	/// <B>DeclareQueue</B> methods.  Each exchange and queue must be assigned a name which will be used by the other methods to refer to
	/// the exchange or queue.  Additionally, queues can be bound to exchanges by using the <B>BindQueue</B> method. </para>
	/// <para>To publish a message set the <B>Message</B> property and call the <B>PublishMessage</B> method. </para>
	/// <para>To consume a message the <B>Consume</B> method must be called to register the channel and queue to listen on.  Incoming messages
	/// will be sent synchronously via the <B>OnMessageIn</B> event as they are received. </para>
	/// <para>The component can also be used in a pull mode whereby each call to the <B>FetchMessage</B> method will attempt to fetch the next
	/// message from the specified queue.</para>
	/// </remarks>
	[DefaultEvent("OnSSLStatus")]
	[LicenseProviderAttribute(typeof(AmqpclassicExtraValues))]
	public class Amqpclassic : System.ComponentModel.Component, ConnectionListener, IComponentInvoker {
		private static readonly System.Object licenseManagerLock = new System.Object();
	
		#region Event Delegates
		public delegate void OnChannelReadyToSendHandler(object sender, AmqpclassicChannelReadyToSendEventArgs e);
		public delegate void OnConnectedHandler(object sender, AmqpclassicConnectedEventArgs e);
		public delegate void OnConnectionStatusHandler(object sender, AmqpclassicConnectionStatusEventArgs e);
		public delegate void OnDisconnectedHandler(object sender, AmqpclassicDisconnectedEventArgs e);
		public delegate void OnErrorHandler(object sender, AmqpclassicErrorEventArgs e);
		public delegate void OnLogHandler(object sender, AmqpclassicLogEventArgs e);
		public delegate void OnMessageInHandler(object sender, AmqpclassicMessageInEventArgs e);
		public delegate void OnMessageOutHandler(object sender, AmqpclassicMessageOutEventArgs e);
		public delegate void OnMessageReturnedHandler(object sender, AmqpclassicMessageReturnedEventArgs e);
		public delegate void OnSSLServerAuthenticationHandler(object sender, AmqpclassicSSLServerAuthenticationEventArgs e);
		public delegate void OnSSLStatusHandler(object sender, AmqpclassicSSLStatusEventArgs e);
		#endregion
	
		#region Event Handlers
		///<summary>Fires when a channel is ready to send messages.</summary>
		[Description("Fires when a channel is ready to send messages.")]
		public event OnChannelReadyToSendHandler OnChannelReadyToSend;
		
		///<summary>Fired immediately after a connection completes (or fails).</summary>
		[Description("Fired immediately after a connection completes (or fails).")]
		public event OnConnectedHandler OnConnected;
		
		///<summary>Fired to indicate changes in connection state.</summary>
		[Description("Fired to indicate changes in connection state.")]
		public event OnConnectionStatusHandler OnConnectionStatus;
		
		///<summary>Fired when a connection is closed.</summary>
		[Description("Fired when a connection is closed.")]
		public event OnDisconnectedHandler OnDisconnected;
		
		///<summary>Information about errors during data delivery.</summary>
		[Description("Information about errors during data delivery.")]
		public event OnErrorHandler OnError;
		
		///<summary>Fires once for each log message.</summary>
		[Description("Fires once for each log message.")]
		public event OnLogHandler OnLog;
		
		///<summary>Fires when a message is received; as well as when an attempt is made to fetch a message from a currently empty queue.</summary>
		[Description("Fires when a message is received; as well as when an attempt is made to fetch a message from a currently empty queue.")]
		public event OnMessageInHandler OnMessageIn;
		
		///<summary>Fires when a message is published.</summary>
		[Description("Fires when a message is published.")]
		public event OnMessageOutHandler OnMessageOut;
		
		///<summary>Fires if a previously published message is returned by the server due to it being undeliverable.</summary>
		[Description("Fires if a previously published message is returned by the server due to it being undeliverable.")]
		public event OnMessageReturnedHandler OnMessageReturned;
		
		///<summary>Fired after the server presents its certificate to the client.</summary>
		[Description("Fired after the server presents its certificate to the client.")]
		public event OnSSLServerAuthenticationHandler OnSSLServerAuthentication;
		
		///<summary>Shows the progress of the secure connection.</summary>
		[Description("Shows the progress of the secure connection.")]
		public event OnSSLStatusHandler OnSSLStatus;
	
		#endregion
	
		#region Constructors
		/// <summary>
		/// All constructors funnel into the two-argument one. A null rtk means the key comes from
		/// the license checks rather than from the caller.
		/// </summary>
		public Amqpclassic() : this(null, null) {
		}
	
		public Amqpclassic(string rtk) : this(null, rtk) {
		}
	
		public Amqpclassic(System.ComponentModel.IContainer container) : this(container, null) {
		}
	
		bool rtk_pass = false;
		/// <summary>
		/// The order of steps matters. The component joins its container first, then the connection
		/// is built, then licensing is checked. The connection must exist before licensing because
		/// later members read it unconditionally.
		/// </summary>
		public Amqpclassic(System.ComponentModel.IContainer container, string rtk) {
			if (container != null) {
				container.Add(this);
			}
			// The connection shares _syncObj with this component, so the event marshalling locks
			// below use the same monitor the connection was given.
			try {
				_syncObj = new System.Object();
				obj = new AmqpConnection2(this, _syncObj);
				// Local port 0, an empty remote host and a 60 second timeout are the starting
				// values. The 60 matches the DefaultValue declared on Timeout, so the designer
				// treats an untouched Timeout as default.
				obj.SetLocalPort(0);
				obj.SetRemoteHost("");
				obj.SetConnectionTimeout(60);
			}
			catch (AmqpException) {
			}
	
			// Licensing is checked in a fixed order: an already licensed build, then a
			// caller-supplied key, then the hosted-runtime path, and finally the standard
			// LicenseManager check. Only the first two set rtk_pass here. In the other cases the
			// first method call validates again.
			if (ComponentBase.IsLicensingDisabled()) {
				rtk_pass = true;
			}
			else if (null != rtk) {
				this.rtk = rtk;
				// Init is called before rtk_pass is set. If it throws, the constructor fails
				// and the flag stays false.
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			else if (GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
				// The global LicenseManager context is swapped while a lock on its type is held.
				// The original context is put back in the finally block, so other components never
				// observe the temporary one.
				lock (typeof(System.ComponentModel.LicenseManager)) {
					System.ComponentModel.LicenseContext originalContext = System.ComponentModel.LicenseManager.CurrentContext;
					try {
						try {
							System.ComponentModel.LicenseManager.CurrentContext = new LicenseContextImpl();
							// LockContext is paired with UnlockContext in the finally block, so
							// the context is released even when validation throws.
							System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
							System.ComponentModel.LicenseManager.Validate(typeof(Amqpclassic), this);
						}
						catch (System.Exception) {
						}
					}
					finally {
						System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
						System.ComponentModel.LicenseManager.CurrentContext = originalContext;
					}
				}
			}
			else {
				// The license object returned here is kept so MyDispose can release it.
				lob = System.ComponentModel.LicenseManager.Validate(typeof(Amqpclassic), this);
			}
		}
	
		/// <summary>
		/// The license is released and cleared before the connection is disposed. Setting lob to
		/// null makes a second call skip the license.
		/// </summary>
		private void MyDispose() {
			if (lob != null) {
				lob.Dispose();
				lob = null;
			}
			if (obj != null) obj.Dispose();
		}
	
		[Browsable(false)]
		[Description("Runtime license key (derived automatically from the development license).")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[DefaultValue("")]
		public string RuntimeLicense {
			get {
				// A non-empty key, whether set by the caller or looked up earlier, is returned
				// without a new lookup.
				if (null != rtk && 0 < rtk.Length) return rtk;
				try {
					int __retcode = 0;
					// The looked-up key is cached in rtk, so later reads return it directly. A
					// lookup failure is swallowed and leaves rtk unchanged.
					rtk = LicenseKeyLookup.Check(40, typeof(Amqpclassic), ref __retcode);
				}
				catch (Exception) {
				}
				// Never returns null. An absent key reads as an empty string.
				return null == rtk ? "" : rtk;
			}
			set {
				// Null or empty values are ignored, so an existing key cannot be cleared by
				// assigning "".
				if (null != value && 0 < value.Length) rtk = value;
				// Assigning "-" is the only way to clear the key. The line above first stores "-",
				// and this line then sets rtk to null, so the next read performs a fresh lookup.
				if ("-" == value) rtk = null;
			}
		}
	
		#endregion
	
		#region IDisposable Implementation
	
		/// <summary>
		/// MyDispose runs inside try so that base.Dispose is always called, even if releasing the
		/// license or the connection throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				MyDispose();
			} finally {
				base.Dispose(disposing);
			}
		}
	
		#endregion
	
		#region Properties
	
		[Description("Information about the component. Click to visit the product web page.")]
		[ParenthesizePropertyName(true)]
		[Editor(typeof(AboutAmqpclassicTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[DefaultValue("IP*Works! IoT 2016 - www.nsoftware.example")]
		public string About {
			// The displayed text is fixed, and the setter does nothing. The setter exists only so
			// the designer can show an editable About entry.
			get { return "IP*Works! IoT 2016 [Build 7134]"; }
			set {}
		}
	
		private static object GetHttpContext() {
			// Any exception while obtaining the context yields null, so a failure here routes the
			// constructor to the standard license check instead of throwing.
			try { return httpCtx ?? GetHttpContextBase(); } catch { return null; }
		}
	
		/// <summary>
		/// Always returns null, so GetHttpContext is non-null only when httpCtx holds a value.
		/// </summary>
		private static object GetHttpContextBase()  { return null; }
	
		private static object httpCtx = null;
	
		private object _syncObj;
		private string rtk;
	
		#endregion
	
		#region Event Invocation and Property Change/Get/Set Implementations
		
		private System.ComponentModel.License lob;
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireChannelReadyToSend(string channelName) {
			if (OnChannelReadyToSend != null) {
				AmqpclassicChannelReadyToSendEventArgs e = new AmqpclassicChannelReadyToSendEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelName = channelName;
				IAsyncResult ar;
				try {
					// When InvokeThrough is set and the caller is not on that control's thread,
					// the handler is queued to the control's thread and this thread blocks until
					// it has run. The same pattern appears in every Fire method below, so a change
					// here should be made in all of them.
					if (invoker != null && invoker.InvokeRequired) {
						// The wait happens inside a lock on the same object the connection was
						// built with. The loop then polls IsCompleted in 10 ms slices rather than
						// blocking once on the handle.
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnChannelReadyToSend, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							// EndInvoke rethrows any exception the handler threw on the UI thread.
							// That lets the catch below treat marshalled and direct handler
							// failures the same way.
							invoker.EndInvoke(ar);
						}
					}
					else
						OnChannelReadyToSend(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					// OnError is called directly here, not through FireError. This runs on the
					// current thread even when InvokeThrough is set, and it does not pass through
					// FireError's own catch.
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(int statusCode, string description) {
			// No event args are built and no marshalling happens when nobody is subscribed. The
			// same rule holds in every Fire method.
			if (OnConnected != null) {
				AmqpclassicConnectedEventArgs e = new AmqpclassicConnectedEventArgs();
				// Charset is copied from the connection before the args reach the handler. Any
				// string conversion in the args can then use the connection's current setting.
				e.Charset = obj.GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnConnected, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnConnected(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
			if (OnConnectionStatus != null) {
				AmqpclassicConnectionStatusEventArgs e = new AmqpclassicConnectionStatusEventArgs();
				e.Charset = obj.GetCharset();
				e._ConnectionEvent = connectionEvent;
				e._StatusCode = statusCode;
				e._Description = description;
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnConnectionStatus, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnConnectionStatus(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDisconnected(int statusCode, string description) {
			if (OnDisconnected != null) {
				AmqpclassicDisconnectedEventArgs e = new AmqpclassicDisconnectedEventArgs();
				e.Charset = obj.GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnDisconnected, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnDisconnected(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description) {
			// A failing OnError handler is only reported to the connection and never re-raised as
			// OnError. This prevents an error handler from triggering itself.
			if (OnError != null) {
				AmqpclassicErrorEventArgs e = new AmqpclassicErrorEventArgs();
				e.Charset = obj.GetCharset();
				e._ErrorCode = errorCode;
				e._Description = description;
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnError, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnError(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					obj.SetError(handlerError);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType) {
			if (OnLog != null) {
				AmqpclassicLogEventArgs e = new AmqpclassicLogEventArgs();
				e.Charset = obj.GetCharset();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnLog, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnLog(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMessageIn(string channelName, string consumerTag, long deliveryTag, bool redelivered, string exchangeName, string routingKey, int messageCount, int[] accept) {
			if (OnMessageIn != null) {
				AmqpclassicMessageInEventArgs e = new AmqpclassicMessageInEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelName = channelName;
				e._ConsumerTag = consumerTag;
				e._DeliveryTag = deliveryTag;
				e._Redelivered = redelivered;
				e._ExchangeName = exchangeName;
				e._RoutingKey = routingKey;
				e._MessageCount = messageCount;
				// The handler starts from the value the connection proposed, so a handler that
				// leaves Accept untouched keeps that value.
				e._Accept = accept[0];
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnMessageIn, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnMessageIn(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
				// This write-back sits outside the try block. The handler's Accept value is
				// returned even when the handler threw after changing it.
				accept[0] = e._Accept;
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMessageOut(string channelName, string exchangeName, string routingKey, string messageId, long deliveryTag, bool accepted) {
			if (OnMessageOut != null) {
				AmqpclassicMessageOutEventArgs e = new AmqpclassicMessageOutEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelName = channelName;
				e._ExchangeName = exchangeName;
				e._RoutingKey = routingKey;
				e._MessageId = messageId;
				e._DeliveryTag = deliveryTag;
				e._Accepted = accepted;
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnMessageOut, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnMessageOut(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireMessageReturned(string channelName, int replyCode, string replyText, string exchangeName, string routingKey) {
			if (OnMessageReturned != null) {
				AmqpclassicMessageReturnedEventArgs e = new AmqpclassicMessageReturnedEventArgs();
				e.Charset = obj.GetCharset();
				e._ChannelName = channelName;
				e._ReplyCode = replyCode;
				e._ReplyText = replyText;
				e._ExchangeName = exchangeName;
				e._RoutingKey = routingKey;
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnMessageReturned, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnMessageReturned(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept) {
			if (OnSSLServerAuthentication != null) {
				AmqpclassicSSLServerAuthenticationEventArgs e = new AmqpclassicSSLServerAuthenticationEventArgs();
				e.Charset = obj.GetCharset();
				e._CertEncodedB = certEncoded;
				e._CertSubject = certSubject;
				e._CertIssuer = certIssuer;
				e._Status = status;
				e._Accept = accept[0];
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnSSLServerAuthentication, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnSSLServerAuthentication(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
				// The decision is copied back even if the handler threw, so the value left in
				// e._Accept at that point is what the connection sees.
				accept[0] = e._Accept;
			}
		}
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSLStatus(string message) {
			if (OnSSLStatus != null) {
				AmqpclassicSSLStatusEventArgs e = new AmqpclassicSSLStatusEventArgs();
				e.Charset = obj.GetCharset();
				e._Message = message;
				IAsyncResult ar;
				try {
					if (invoker != null && invoker.InvokeRequired) {
						lock(_syncObj) {
							ar = invoker.BeginInvoke(OnSSLStatus, new object [] {this, e});
							while (!ar.IsCompleted)
								Monitors.Sleep(_syncObj, 10);
							invoker.EndInvoke(ar);
						}
					}
					else
						OnSSLStatus(this, e);
				}
				catch (Exception ex) {
					AmqpException handlerError = new AmqpException(ex, -1, "External application error: " + ex.Message);
					if (OnError != null) {
						AmqpclassicErrorEventArgs errorArgs = new AmqpclassicErrorEventArgs();
						errorArgs._ErrorCode = handlerError.GetCode();
						errorArgs._Description = handlerError.GetDescription();
						OnError(this, errorArgs);
					}
					obj.SetError(handlerError);
				}
			}
		}
		#endregion
	
		[Browsable(false)]
		[Description("A collection of table fields that specify arguments to send to the server when calling certain methods.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public AMQPCTableFieldList Arguments {
			get {
				try {
					// Each read wraps the connection's current header data in a new list object.
					// Callers should not expect the same instance from two reads.
					return new AMQPCTableFieldList(obj.MessageHeaders(), false);
				}
				catch (AmqpException ex) {
					// Collection getters rethrow AmqpException as LorviRexException. The scalar
					// properties use LorviRexAmqpclassicException instead, so callers catching
					// one type will not see the other.
					throw new LorviRexException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Description("Collection of active channels.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public AMQPCChannelList Channels {
			get {
				try {
					// Channels, IncomingMessages, OutgoingMessages and ServerProperties pass true
					// as the second argument, while Arguments and ClientProperties pass false.
					return new AMQPCChannelList(obj.Channels(), true);
				}
				catch (AmqpException ex) {
					throw new LorviRexException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Description("A collection of table fields that describe properties of the client.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public AMQPCTableFieldList ClientProperties {
			get {
				try {
					return new AMQPCTableFieldList(obj.ClientProperties(), false);
				}
				catch (AmqpException ex) {
					throw new LorviRexException(ex);
				}
			}
		}
	
		[Browsable(true)]
		[Description("A set of properties related to firewall access.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Firewall Firewall {
			get {
				try {
					FirewallSettings val = obj.GetFirewall();
					// A null settings object from the connection is returned as null rather than
					// as an empty wrapper. The same null rule applies to Message and the
					// certificate properties.
					return val == null ? null : new Firewall(val);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					// Assigning null passes null through to the connection. A non-null value is
					// unwrapped to the inner settings object first.
					obj.SetFirewall(value == null ? null : value.Unwrap());
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
		/// <summary>
		/// The designer serializes Firewall only while it is non-null.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFirewall() {
			return this.Firewall != null;
		}
	
		[Browsable(false)]
		[Description("Collection of incoming messages which are waiting for acknowledgement.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public AMQPCMessageList IncomingMessages {
			get {
				try {
					return new AMQPCMessageList(obj.IncomingMessages(), true);
				}
				catch (AmqpException ex) {
					throw new LorviRexException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Description("The message to send.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AMQPCMessage Message {
			get {
				try {
					MessageProperties val = obj.PendingMessage();
					return val == null ? null : new AMQPCMessage(val);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					// Setting Message replaces the message that PublishMessage will send.
					obj.PendingMessage(value == null ? null : value.Unwrap());
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeMessage() {
			return this.Message != null;
		}
	
		[Browsable(false)]
		[Description("Collection of outgoing messages which are waiting for acknowledgement.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public AMQPCMessageList OutgoingMessages {
			get {
				try {
					return new AMQPCMessageList(obj.PendingConfirms(), true);
				}
				catch (AmqpException ex) {
					throw new LorviRexException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Description("The last message received.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[ReadOnly(true)]
		public AMQPCMessage ReceivedMessage {
			get {
				try {
					MessageProperties val = obj.ReceivedMessage();
					return val == null ? null : new AMQPCMessage(val);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeReceivedMessage() {
			return false;
		}
	
		[Browsable(false)]
		[Description("A collection of table fields that describe properties of the server.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public AMQPCTableFieldList ServerProperties {
			get {
				try {
					return new AMQPCTableFieldList(obj.ServerProperties(), true);
				}
				catch (AmqpException ex) {
					throw new LorviRexException(ex);
				}
			}
		}
	
		[Browsable(true)]
		[Description("Instructs the component to unconditionally accept the server certificate that matches the supplied certificate.")]
		[Editor(typeof(CertificateUITypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Certificate SSLAcceptServerCert {
			get {
				try {
					CertificateHandle val = obj.GetSSLAcceptServerCert();
					return val == null ? null : new Certificate(val);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.SetSSLAcceptServerCert(value == null ? null : value.Unwrap());
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSLAcceptServerCert() {
			return this.SSLAcceptServerCert != null;
		}
	
		[Browsable(true)]
		[Description("The certificate to be used during SSL negotiation.")]
		[Editor(typeof(CertificateUITypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Certificate SSLCert {
			get {
				try {
					CertificateHandle val = obj.GetSSLCert();
					return val == null ? null : new Certificate(val);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.SetSSLCert(value == null ? null : value.Unwrap());
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSLCert() {
			return this.SSLCert != null;
		}
	
		[Browsable(true)]
		[Description("The server certificate for the last established connection.")]
		[Category("AMQPClassic")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[ReadOnly(true)]
		public Certificate SSLServerCert {
			get {
				try {
					CertificateHandle val = obj.GetSSLServerCert();
					return val == null ? null : new Certificate(val);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSLServerCert() {
			return false;
		}
	
		[Browsable(false)]
		[Category("AMQPClassic")]
		[DefaultValue(AmqpclassicAuthSchemes.smNone)]
		[Description("The authentication scheme to use when connecting.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AmqpclassicAuthSchemes AuthScheme {
			get {
				try {
					// The cast performs no range check. An int from the connection with no
					// matching enum member comes back as an unnamed enum value.
					return (AmqpclassicAuthSchemes) obj.AuthScheme();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					// The enum is passed to the connection as its underlying int.
					obj.AuthScheme((int)value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Description("Triggers a connection or disconnection.")]
		[Category("AMQPClassic")]
		[DefaultValue(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected {
			get {
				try {
					return obj.IsConnected();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			// Setting Connected runs the same one-time license validation as the methods do.
			// Reading it does not.
			set {
				if (!rtk_pass) {
					LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
					rtk_pass = true;
				}
				try {
					// Both true and false go to SetConnected, so this setter both connects and
					// disconnects.
					obj.SetConnected(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Description("The heartbeat timeout value.")]
		[Category("AMQPClassic")]
		[DefaultValue(0)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int Heartbeat {
			get {
				try {
					return obj.Heartbeat();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.Heartbeat(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(true)]
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[Category("AMQPClassic")]
		[DefaultValue("")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalHost {
			get {
				try {
					return obj.GetLocalHost();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.SetLocalHost(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(true)]
		[Description("The TCP port in the local host where IPPort binds.")]
		[Category("AMQPClassic")]
		[DefaultValue(0)]
		public int LocalPort {
			get {
				try {
					return obj.GetLocalPort();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.SetLocalPort(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Category("AMQPClassic")]
		[DefaultValue("")]
		[Description("A password to use for SASL authentication.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string Password {
			get {
				try {
					return obj.Password();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.Password(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Description("The message count returned by various queue operations.")]
		[Category("AMQPClassic")]
		[DefaultValue(0)]
		[ReadOnly(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public int QueueMessageCount {
			get {
				try {
					return obj.QueueMessageCount();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(true)]
		[Description("The address of the remote host.  Domain names are resolved to IP addresses.")]
		[Category("AMQPClassic")]
		[DefaultValue("")]
		public string RemoteHost {
			get {
				try {
					return obj.GetRemoteHost();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.SetRemoteHost(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Category("AMQPClassic")]
		[DefaultValue(5672)]
		[Description("The port of the AQMP server (default is 5672). The default port for SSL is 5671.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int RemotePort {
			get {
				try {
					return obj.GetRemotePort();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.SetRemotePort(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Description("Whether TLS/SSL is enabled.")]
		[Category("AMQPClassic")]
		[DefaultValue(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool SSLEnabled {
			get {
				try {
					return obj.GetSSLEnabled();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.SetSSLEnabled(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(true)]
		[Description("A timeout for the component.")]
		[Category("AMQPClassic")]
		[DefaultValue(60)]
		public int Timeout {
			get {
				try {
					// The timeout is read through GetConnectionTimeout on the connection,
					// and it is set through SetConnectionTimeout on the connection.
					return obj.GetConnectionTimeout();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.SetConnectionTimeout(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Category("AMQPClassic")]
		[DefaultValue("")]
		[Description("A username to use for SASL authentication.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string User {
			get {
				try {
					return obj.UserName();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.UserName(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		[Browsable(false)]
		[Description("The virtual host to connect to.")]
		[Category("AMQPClassic")]
		[DefaultValue("/")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string VirtualHost {
			get {
				try {
					return obj.VirtualHost();
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
			set {
				try {
					obj.VirtualHost(value);
				}
				catch (AmqpException ex) {
					throw new LorviRexAmqpclassicException(ex);
				}
			}
		}
	
		/// <summary>Creates a new binding between an exchange and a queue.</summary>
		/// <remarks>
		/// <para> This command is used to create a binding between an exchange and a queue. This binding tells the exchange to send messages
		/// published to it and that match the routing key to the specified queue.  In the case of the fanout exchange this information is
		/// unnecessary. The binding either exists or not.  In the case of the direct and topic exchanges the routing key is important and should
		/// be passed in <B>routingKey</B>.  <B>noWait</B> can be set to <B>True</B> to not wait for a response from the server
		/// before returning.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="queueName">The name of a queue to bind to the exchange.</param>
		/// <param name="exchangeName">The name of an exchange to bind the queue to.</param>
		/// <param name="routingKey">The binding key to be used.</param>
		/// <param name="noWait">Whether to wait for a response from the server.</param>
		public void BindQueue(string channelName, string queueName, string exchangeName, string routingKey, bool noWait) {
			// Every public operation performs the same one-time license validation. After the
			// first success rtk_pass is true and later calls skip the check. If Validate throws,
			// the flag stays false and the operation does not run.
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// Connection errors are rethrown as LorviRexAmqpclassicException. The same
				// translation is used by every method below.
				obj.BindQueue(channelName, queueName, exchangeName, routingKey, noWait);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Stops a message consumer from receiving messages.</summary>
		/// <remarks>
		/// <para> This command is used to stop a message consumer that was started with the <B>Consume</B> method. <B>noWait</B>
		/// can be used to prevent blocking while waiting for a response from the server.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="consumerTag">The consumer tag for this consumer.</param>
		/// <param name="noWait">Whether to wait for a response from the server.</param>
		public void CancelConsume(string channelName, string consumerTag, bool noWait) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// Forwards to CancelConsumer on the connection. The public name differs from the
				// connection's method.
				obj.CancelConsumer(channelName, consumerTag, noWait);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Closes a channel.</summary>
		/// <remarks>
		/// <para> This command is used to close a channel.  When finished sending or receiving messages the channel should be closed.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to close.</param>
		public void CloseChannel(string channelName) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.CloseChannel(channelName);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Commits a transaction.</summary>
		/// <remarks>
		/// <para> This command is used to commit a transaction that has been started with the <B>EnableTransactionMode</B> method.  All messages
		/// that have been sent since the transaction began will be committed.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to commit.</param>
		public void CommitTransaction(string channelName) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.CommitTransaction(channelName);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Performs a configuration.</summary>
		/// <remarks>
		/// <para> Sets or queries a configuration setting of the control.</para>
		/// </remarks>
		/// <param name="configurationString">A string specifying one or more name-value pairs (separated by semicolons).</param>
		/// <returns>Additional configuration information.</returns>
		public string Config(string configurationString) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
	
			// Only the exact string "NodeID" is answered here, before the connection sees it. Any
			// other spelling or casing goes to Config.
			if (configurationString == "NodeID")
				return ConfigDefaults.GetSystemId();
	
			try {
				// Config receives the whole string unchanged, including multiple
				// semicolon-separated settings.
				return obj.Config(configurationString);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Initiates a connection to an AMQP server.</summary>
		/// <remarks>
		/// <para> When the <B>Connect</B> method is called the underlying TCP socket is connected to the given host and port and
		/// the connection is negotiated using the <B>VirtualHost</B>, <B>User</B>, and <B>Password</B> properties. </para>
		/// <para>An OnConnected event is fired to indicate that the connection has successfully completed or was otherwise unsuccessful.</para>
		/// <para> An active connection can be closed at anytime by calling the <B>Disconnect</B> method.</para>
		/// </remarks>
		/// <param name="host">The host name to connect to.</param>
		/// <param name="port">The port to connect to.</param>
		public void Connect(string host, int port) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// The host and port are passed straight through. RemoteHost and RemotePort are not
				// consulted by this wrapper.
				obj.Connect(host, port);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Starts a message consumer.</summary>
		/// <remarks>
		/// <para> Calling this method registers a message consumer for the specified queue.  Once the consumer has been registered, the control
		/// will begin monitoring the queue for incoming messages.  Messages received will be sent via the <B>OnMessageIn</B> event.  Information
		/// on the message will be stored in <B>ReceivedMessage</B>.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="queueName">The name of a queue to consume from.</param>
		/// <param name="consumerTag">A consumer tag identifying the caller to the server.  If zero length, the server will assign a tag.</param>
		/// <param name="noLocal">Whether messages published by this connection should be excluded.</param>
		/// <param name="noAck">Whether received messages will need to be explicitly acknowledged.</param>
		/// <param name="exclusive">Whether exclusive access to the queue is desired.</param>
		/// <param name="noWait">Whether to wait for a response from the server.</param>
		public void Consume(string channelName, string queueName, string consumerTag, bool noLocal, bool noAck, bool exclusive, bool noWait) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.Consume(channelName, queueName, consumerTag, noLocal, noAck, exclusive, noWait);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Creates a new channel.</summary>
		/// <remarks>
		/// <para> This command is used to create a channel over which all messaging will take place.  A channel must be explicitly created before
		/// any queues or exchanges can be created and any messages can be sent or received. The channel name is a label used to identify the channel
		/// that is being created and can be any arbitrary name.  This name will be used by other methods to refer to the channel.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to create.</param>
		public void CreateChannel(string channelName) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// Forwards to OpenChannel on the connection, using the caller's name as the
				// channel label.
				obj.OpenChannel(channelName);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Create a new exchange, or verify that an exchange already exists.</summary>
		/// <remarks>
		/// <para> This command is used to either create a new exchange, or to verify that one already exists.  When creating a new exchange the
		/// type of exchange should be passed via <B>exchangeType</B>. This is one of the four exchange types supported by the protocol; fanout,
		/// direct, topic, header. </para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="exchangeName">The name of the exchange to operate on.</param>
		/// <param name="exchangeType">The type of exchange to be used in creating a new exchange.</param>
		/// <param name="passive">Whether the exchange should be verified as existing only.</param>
		/// <param name="durable">Whether the exchange should be recreated after a server restart.</param>
		/// <param name="autoDelete">Whether the exchange should be automatically deleted after the last binding is removed.</param>
		/// <param name="noWait">Whether to wait for a response from the server.</param>
		public void DeclareExchange(string channelName, string exchangeName, string exchangeType, bool passive, bool durable, bool autoDelete, bool noWait) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.DeclareExchange(channelName, exchangeName, exchangeType, passive, durable, autoDelete, noWait);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Create a new queue, or verify that a queue already exists.</summary>
		/// <remarks>
		/// <para> This command is used to either create a new queue, or to verify that one already exists.  The additional parameters passed to
		/// DeclareQueue are used to set properties on the queue. </para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="queueName">The name of the queue to operate on.</param>
		/// <param name="passive">Whether the queue should be verified as existing only.</param>
		/// <param name="durable">Whether the queue should be recreated after a server restart.</param>
		/// <param name="exclusive">Whether the queue should only be used by one connection.</param>
		/// <param name="autoDelete">Whether the queue should be automatically deleted after the last consumer has finished.</param>
		/// <param name="noWait">Whether to wait for a response from the server.</param>
		public void DeclareQueue(string channelName, string queueName, bool passive, bool durable, bool exclusive, bool autoDelete, bool noWait) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.DeclareQueue(channelName, queueName, passive, durable, exclusive, autoDelete, noWait);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Attempts to delete an existing exchange.</summary>
		/// <remarks>
		/// <para> This command is used to attempt to delete an existing exchange.  The exchange can be conditionally deleted only if it is unused
		/// by any queues via <B>ifUnused</B>.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="exchangeName">The name of the exchange to delete.</param>
		/// <param name="ifUnused">Whether deletion should be conditional upon the exchange being unused.</param>
		/// <param name="noWait">Whether to wait for a response from the server.</param>
		public void DeleteExchange(string channelName, string exchangeName, bool ifUnused, bool noWait) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.DeleteExchange(channelName, exchangeName, ifUnused, noWait);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Attempts to delete an existing queue.</summary>
		/// <remarks>
		/// <para> This method is used to attempt to delete an existing queue. The queue can be conditionally deleted only if it is not being
		/// used by any consumers via <B>ifUnused</B> and only if it is empty via <B>ifEmpty</B>.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="queueName">The name of the queue to delete.</param>
		/// <param name="ifUnused">Whether deletion should be conditional upon a queue having no consumers.</param>
		/// <param name="ifEmpty">Whether deletion should be conditional upon a queue being empty.</param>
		/// <param name="noWait">Whether to wait for a response from the server.</param>
		public void DeleteQueue(string channelName, string queueName, bool ifUnused, bool ifEmpty, bool noWait) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.DeleteQueue(channelName, queueName, ifUnused, ifEmpty, noWait);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Disconnects from a connected remote host.</summary>
		/// <remarks>
		/// <para> When the <B>Disconnect</B> method is called the control will close the underlying TCP socket and will fire the
		/// <B>OnDisconnected</B> event.</para>
		/// </remarks>
		public void Disconnect() {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.Disconnect();
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>
		/// Forwards to DoEvents on the connection. It is subject to the same license
		/// validation and exception translation as the other methods.
		/// </summary>
		public void DoEvents() {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.DoEvents();
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Enables publisher confirms on a channel.</summary>
		/// <remarks>
		/// <para> This command is used to enable publisher confirms on a channel.  When publisher confirms are enabled, each call to the
		/// <B>PublishMessage</B> method will cause the <B>OnMessageOut</B> event to fire once, receiving notification of the status of the
		/// publish from the server.  The <B>Accepted</B> property indicates whether the published message was accepted. </para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="noWait">Whether to wait for a response from the server.</param>
		public void EnablePublishConfirms(string channelName, bool noWait) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.EnablePublishConfirms(channelName, noWait);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Enables transaction mode on a channel.</summary>
		/// <remarks>
		/// <para> This command is used to enable transaction mode on a channel.  When enabled, all messages sent to the channel will be part of a
		/// transaction. These messages can be then rolled back via the <B>RollbackTransaction</B> method or committed via the
		/// <B>CommitTransaction</B> method. </para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		public void EnableTransactionMode(string channelName) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// Forwards to EnableTransactions on the connection.
				obj.EnableTransactions(channelName);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Fetches a message from a queue.</summary>
		/// <remarks>
		/// <para> This command is used to pull a message off a specified queue.  The information on the message returned can be found in the
		/// <B>ReceivedMessage</B> object.  The <B>OnMessageIn</B> event will be fired with information on the message received and the
		/// <B>QueueMessageCount</B> will return the number of messages still waiting on the queue.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="queueName">The name of the queue to fetch from.</param>
		/// <param name="noAck">Whether messages received will need to be explicitly acknowledged.</param>
		public void FetchMessage(string channelName, string queueName, bool noAck) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// Forwards to GetMessage on the connection.
				obj.GetMessage(channelName, queueName, noAck);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>
		/// Forwards to Interrupt on the connection, with the same license validation and exception
		/// translation as the other methods.
		/// </summary>
		public void Interrupt() {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.Interrupt();
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Publish a new message.</summary>
		/// <remarks>
		/// <para> This command is used to publish the message held in the <B>Message</B> property to an exchange.  <B>mandatory</B>
		/// and <B>immediate</B> are used to control how the server should handle delivery.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="exchangeName">The name of the exchange to publish to.</param>
		/// <param name="routingKey">The binding key to be used.</param>
		/// <param name="mandatory">Whether delivery is mandatory.  If delivery is mandatory and cannot be satisfied the message will be returned.</param>
		/// <param name="immediate">Whether delivery is immediate.  If delivery is immediate and cannot be satisfied the message will be returned.</param>
		public void PublishMessage(string channelName, string exchangeName, string routingKey, bool mandatory, bool immediate) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// Sends whatever the Message property currently holds, through Publish on the
				// connection.
				obj.Publish(channelName, exchangeName, routingKey, mandatory, immediate);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Removes all messages from a queue.</summary>
		/// <remarks>
		/// <para> This command is used to remove all messages from a queue.  Once removed, the messages are discarded.  <B>noWait</B>
		/// can be used to choose whether to wait for a response from the server.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="queueName">The name of the queue to use.</param>
		/// <param name="noWait">Whether to wait for a response from the server.</param>
		public void PurgeQueue(string channelName, string queueName, bool noWait) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.PurgeQueue(channelName, queueName, noWait);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Asks the server to redeliver unacknowledged messages on a channel.</summary>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="requeue">Whether the messages may be requeued.</param>
		public void Recover(string channelName, bool requeue) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.Recover(channelName, requeue);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Resets the state of the control.</summary>
		/// <remarks>
		/// <para> The <B>Reset</B> method resets the state of the control.</para>
		/// </remarks>
		public void Reset() {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.Reset();
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>
		/// Forwards to ResetMessage on the connection, with the same license validation and
		/// exception translation.
		/// </summary>
		public void ResetMessage() {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.ResetMessage();
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Rolls back a transaction.</summary>
		/// <remarks>
		/// <para> This command is used to roll back a transaction that has been started with the <B>EnableTransactionMode</B> method.  All
		/// messages that have been sent since the transaction began will be discarded. </para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to rollback.</param>
		public void RollbackTransaction(string channelName) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				obj.RollbackTransaction(channelName);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Sets whether the control will accept messages on a channel.</summary>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="accept">Whether to accept or reject the message.</param>
		public void SetChannelAccept(string channelName, bool accept) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// The accept flag is passed to SetChannelActive on the connection.
				obj.SetChannelActive(channelName, accept);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Configures the quality of service settings.</summary>
		/// <remarks>
		/// <para> This command is used to configure the quality of service settings for the channel resulting from further queue bind and
		/// consume operations.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="prefetchSize">The size in bytes of the maximum content body for delivery.  Zero indicates no limit.</param>
		/// <param name="prefetchCount">The maximum number of messages to be delivered before a message needs to be acknowledged.  Zero indicates no limit.</param>
		/// <param name="global">Whether to apply these settings to the channel or to the underlying connection.</param>
		public void SetQoS(string channelName, int prefetchSize, int prefetchCount, bool global) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// Sizes and counts are passed as given. This wrapper does no range checking.
				obj.SetQos(channelName, prefetchSize, prefetchCount, global);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
	
		/// <summary>Unbinds a queue from an exchange.</summary>
		/// <remarks>
		/// <para> This command is used to unbind a queue from an exchange.  <B>routingKey</B> can be specified to unbind only on a certain
		/// routing key.</para>
		/// </remarks>
		/// <param name="channelName">The name of the channel to use.</param>
		/// <param name="queueName">The name of a queue to unbind.</param>
		/// <param name="exchangeName">The name of an exchange to unbind the queue from.</param>
		/// <param name="routingKey">The binding key to be used.  If not specified all bindings from this queue to the specified exchange will be removed.</param>
		public void UnbindQueue(string channelName, string queueName, string exchangeName, string routingKey) {
			if (!rtk_pass) {
				LicenseKeyLookup.Init(40, typeof(Amqpclassic), rtk);
				rtk_pass = true;
			}
			try {
				// The routing key is passed as given, including null or empty.
				obj.UnbindQueue(channelName, queueName, exchangeName, routingKey);
			}
			catch (AmqpException ex) {
				throw new LorviRexAmqpclassicException(ex);
			}
		}
		#region Synchronization
	
		private AmqpConnection2 obj;
	
		/// <summary>
		/// When invoker is null, every event is raised on the thread that calls the Fire method.
		/// </summary>
		private System.Windows.Forms.Control invoker;
	
		[Browsable(true)]
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue(null)]
		public System.Windows.Forms.Control InvokeThrough {
			get { return invoker; }
			// The control can be swapped at any time. Each Fire method reads it when it runs, so
			// an event already queued keeps the control it was queued on.
			set { invoker = value; }
		}
	
		[Browsable(false)]
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot {
			// The sync root is owned by the connection. Both reading and replacing it go straight
			// to the connection.
			get { return obj.GetSyncObject(); }
			set { obj.SetSyncObject(value); }
		}
	
		#endregion
	}
}
