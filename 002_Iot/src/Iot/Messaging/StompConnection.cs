/*
 * Implements a STOMP client on top of the byte transport in ConnectionBase. Public commands build
 * a StompFrame with CreateFrame and pass it to PerformAction, which checks connectionState, writes
 * the frame through SendFrame and updates the subscription and open-transaction lists. Received
 * bytes enter ProcessReceivedBytes, are cut into frames and dispatched by HandleFrame, which
 * finishes the handshake, reports errors, delivers and acknowledges messages and completes
 * disconnects. ServiceTick retries leftover bytes and enforces heartbeat deadlines. Events go to
 * an IStompComponent owner, either directly or, from a thread other than waitingThread, through
 * the one-slot StompDeferredEvents that the waiting thread runs.
 */
using System;
using System.Threading;

namespace Iot.Messaging {
internal sealed class StompConnection : ConnectionBase {
  /// <summary>
  /// Indexed by the command number passed to CreateFrame and returned by GetCommandIndex, e.g. 4 is
  /// SEND and 12 is MESSAGE. The heartbeat pseudo-command 1000 lies outside this array and is named
  /// by CommandName.
  /// </summary>
  public static string[] CommandNames = {"CONNECT", "CONNECTED", "DISCONNECT", "ERROR", "SEND", "SUBSCRIBE", "UNSUBSCRIBE", "BEGIN", "COMMIT", "ABORT", "ACK", "NACK", "MESSAGE", "RECEIPT"};
  /// <summary>
  /// Entry 0 is offered in accept-version to allow either version. Entries 1 and 2 double as the
  /// negotiated protocolVersion values, so their order must stay fixed.
  /// </summary>
  private static string[] ProtocolVersions = {"1.1,1.2", "1.1", "1.2"};
  
  // Construct and initialize object
  public StompConnection(object owner, object syncObject) : base(owner,syncObject) {
    // Events are only delivered when the first constructor argument is an IStompComponent.
    // Otherwise every Raise method does nothing, because listener stays null.
    if (owner is IStompComponent)
      listener = (IStompComponent) owner;
      
    // Built after listener is set; its constructor copies this connection's syncRoot, so both
    // objects lock the same object.
    deferredEvents = new StompDeferredEvents(this);
    
    this.SetCharset("UTF-8");
    // 61613 is the default STOMP port. Reset sets it again so that a reset matches a fresh object.
    this.SetRemotePort(61613);
  } //new
  
  // Return whether or not component is connected
  public bool IsConnected()
  {
    // connectionState 2 is a finished handshake and 3 is a disconnect in progress, so this stays
    // true while a DISCONNECT waits for its receipt.
    return (this.IsTransportConnected() && connectionState >= 2);
  } //IsConnected
    
  public void SetConnected(bool connected)
  {
    // Connecting reuses the stored host and port. Disconnecting sends DISCONNECT and waits for the
    // receipt in PerformAction.
    if (connected)
      this.Connect(this.GetRemoteHost(), this.GetRemotePort());
    else
      this.SendDisconnectFrame();
  } //SetConnected

  public string ContentType()
  {
    return contentType;
  } //ContentType

  public void SetContentType(string value)
  {
    contentType = value;
  } //SetContentType

  public NativeList CustomHeaders()
  {
    return customHeaders;
  } //CustomHeaders

  public int IncomingHeartbeat()
  {
    return incomingHeartbeat;
  } //IncomingHeartbeat

  public void SetIncomingHeartbeat(int value)
  {
    this.CheckNotConnected("IncomingHeartbeat");
    // Values are seconds, later multiplied by 1000 for the heart-beat header; zero or negative
    // input is stored as 0, which disables heartbeating in that direction.
    incomingHeartbeat = value > 0 ? value : 0;
  } //SetIncomingHeartbeat

  public int OutgoingHeartbeat()
  {
    return outgoingHeartbeat;
  } //OutgoingHeartbeat

  public void SetOutgoingHeartbeat(int value)
  {
    this.CheckNotConnected("OutgoingHeartbeat");
    outgoingHeartbeat = value > 0 ? value : 0;
  } //SetOutgoingHeartbeat

  public NativeList MessageHeaders()
  {
    return messageHeaders;
  } //MessageHeaders

  public string Password()
  {
    return password;
  } //Password

  public void SetPassword(string value)
  {
    this.CheckNotConnected("Password");
    password = value;
  } //SetPassword

  public override bool GetReadyToSend()
  {
    // A partial write leaves bytes in pendingSendBuffer, and new frames would queue behind them,
    // so the component reports not ready until they are gone.
    return base.GetReadyToSend() && pendingSendBuffer.GetLength() == 0;
  } //GetReadyToSend

  public bool SendReceipts()
  {
    return sendReceipts;
  } //SendReceipts

  public void SetSendReceipts(bool value)
  {
    sendReceipts = value;
  } //SetSendReceipts

  public NativeList Subscriptions()
  {
    return subscriptions;
  } //Subscriptions

  public string TransactionId()
  {
    return transactionId;
  } //TransactionId

  public void SetTransactionId(string value)
  {
    transactionId = value;
  } //SetTransactionId

  public string Username()
  {
    return username;
  } //Username

  public void SetUsername(string value)
  {
    this.CheckNotConnected("User");
    username = value;
  } //SetUsername
  
  // Get or set configuration settings
  protected internal override string HandleConfigSetting(FrameReader setting)
  {
    // Each branch returns the current value as text for a query and an empty string after a set.
    // ErrorHeaders, OpenTransactions, ProtocolVersion, ServerInfo and SessionId accept no value
    // and return empty when set.
    if (setting.IsNamed("AckTransactionId")) {
      if(setting.IsQuery()) return this.ackTransactionId;
      
      // The value is only meaningful for the ACK or NACK sent right after the current MessageIn
      // handler, which is why it is refused elsewhere and cleared after each message.
      if (inMessageIn == false) throw new AmqpException(211, "AckTransactionId can only be set from within the MessageIn event handler.");
      
      this.ackTransactionId = setting.GetValue();
    }
    else if (setting.IsNamed("CollapseHeaders")) {
      if(setting.IsQuery()) return "" + collapseHeaders;
      collapseHeaders = setting.GetBool();
    }
    else if (setting.IsNamed("ErrorHeaders")) {
      if(setting.IsQuery()) return errorHeaders;
    }
    else if (setting.IsNamed("LogLevel")) {
      if(setting.IsQuery()) return "" + logLevel;
      logLevel = setting.GetInt();
    }
    else if (setting.IsNamed("OpenTransactions"))
    {
      // Open transaction ids joined in order, e.g. ids t1 and t2 give "t1,t2".
      if (setting.IsQuery()) return this.Join(openTransactions, ",");
    } 
    else if (setting.IsNamed("ProtocolVersion"))
    {
      if (setting.IsQuery())
        return protocolVersion == -1 ? "" : ProtocolVersions[protocolVersion];
    }
    else if (setting.IsNamed("RequestAckReceipts")) {
      if(setting.IsQuery()) return "" + requestAckReceipts;
      requestAckReceipts = setting.GetBool();
    }
    else if (setting.IsNamed("RequestSubscriptionReceipts")) {
      if(setting.IsQuery()) return "" + requestSubscriptionReceipts;
      requestSubscriptionReceipts = setting.GetBool();
    }
    else if (setting.IsNamed("RequestTransactionReceipts")) {
      if(setting.IsQuery()) return "" + requestTransactionReceipts;
      requestTransactionReceipts = setting.GetBool();
    }
    else if (setting.IsNamed("ServerInfo"))
    {
      if (setting.IsQuery()) return serverInfo;
    } 
    else if (setting.IsNamed("SessionId"))
    {
      if (setting.IsQuery()) return sessionId;
    } 
    else if (setting.IsNamed("SendCustomFrame")) {
      if(!setting.IsQuery()) {
      // The value is hex text decoded to raw frame bytes and written through SendFrame, which does
      // not check connectionState.
      byte[] data = EncodingHelper.FromHex(setting.GetValue());
      SendFrame(StompFrame.FromBytes(data));
      }
    }
    else if (setting.IsNamed("SupportedVersions")) {
      if(setting.IsQuery()) return ProtocolVersions[this.versionIndex];
      
      this.CheckNotConnected("SupportedVersions");
      // Only an exact match of a ProtocolVersions entry is accepted, e.g. "1.2" selects index 2,
      // while "1.2,1.1" matches nothing and falls through to error 602.
      for (int index = 0; index < ProtocolVersions.Length; index++)
      {
        if (ProtocolVersions[index].Equals(setting.GetValue()))
        {
          this.versionIndex = index;
          return "";
        }
      }
      throw new AmqpException(602, "SupportedVersions must be \"1.1,1.2\", \"1.1\", or \"1.2\".");
    }
    else if (setting.IsNamed("VirtualHost")) {
      if(setting.IsQuery()) return virtualHost;
      virtualHost = setting.GetValue();
    }
    else
      return base.HandleConfigSetting(setting);
      
    return string.Empty;
  } //HandleConfigSetting

  public override void Reset() {
    // Restores every field to its declared initial value. The deadlines become the current time
    // rather than 0, and the charset and port are set again after the base reset.
    base.Reset();
    
    this.versionIndex = 0;
    this.ackTransactionId = "";
    collapseHeaders = true;
    contentType = "text/plain";
    errorHeaders = "";
    customHeaders.Clear();
    incomingHeartbeat = 0;
    logLevel = 1;
    transactionId = "";
    openTransactions.Clear();
    outgoingHeartbeat = 0;
    messageHeaders.Clear();
    password = "";
    protocolVersion = -1;
    requestAckReceipts = false;
    sendReceipts = false;
    requestSubscriptionReceipts = false;
    requestTransactionReceipts = false;
    serverInfo = "";
    sessionId = "";
    subscriptions.Clear();
    username = "";
    virtualHost = "";
    pendingState = 0;
    connectionState = 0;
    inMessageIn = false;
    receiveBuffer.Clear();
    pendingSendBuffer.Clear();
    receiptCounter = 0L;
    incomingDeadline = Clock.CurrentTimeMillis();
    outgoingDeadline = Clock.CurrentTimeMillis();
    nextSubscriptionId = 0L;
    
    this.SetCharset("UTF-8");
    this.SetRemotePort(61613);
  } //Reset
  
  /******************************
  COMMANDS
  ******************************/  
  // Aborts an open local transaction on the STOMP server.
  public void Abort(string transaction)
  {
    // The id must already be open. ABORT is command 9 and action 7, which removes the id from
    // openTransactions after sending; a receipt id looks like "ABORT-<counter>".
    this.CheckTransaction(transaction, false);
    StompFrame frame = CreateFrame(9);
    frame.SetTransaction(transaction);
    if (requestTransactionReceipts) frame.SetReceipt(NextReceiptId(9));
    PerformAction(7, frame);
  } //Abort

  public void AddHeader(string name, string value)
  {
    customHeaders.Add(new FrameHeader(name, value));
  } //AddHeader
  
  // Starts a new local transaction on the STOMP server.
  public void Begin(string transaction)
  {
    // creating is true, so an id that is already open throws 604. Action 5 adds the id to
    // openTransactions once the frame is sent.
    this.CheckTransaction(transaction, true);
    StompFrame frame = CreateFrame(7);
    frame.SetTransaction(transaction);
    if (requestTransactionReceipts) frame.SetReceipt(NextReceiptId(7));
    PerformAction(5, frame);
  } //Begin
  
  // Commit an open local transaction on the STOMP server.
  public void Commit(string transaction)
  {
    this.CheckTransaction(transaction, false);
    StompFrame frame = CreateFrame(8);
    frame.SetTransaction(transaction);
    if (requestTransactionReceipts) frame.SetReceipt(NextReceiptId(8));
    PerformAction(6, frame);
  } //Commit
  
  // Connects the component to a given host using the given port.
  public void Connect(string host, int port)
  {
    this.SetRemoteHost(host);
    this.SetRemotePort(port);
    // Built while protocolVersion is still -1, since the version is only known from the CONNECTED
    // reply.
    StompFrame frame = CreateFrame(0);
    frame.SetAcceptVersion(ProtocolVersions[this.versionIndex]);
    // The host header prefers the configured virtual host and otherwise repeats the remote host
    // name.
    frame.SetHost(virtualHost.Length > 0 ? virtualHost : this.GetRemoteHost());
    if (username.Length > 0) frame.SetLogin(username);
    if (password.Length > 0) frame.SetPasscode(password);
    // Converts seconds to milliseconds, e.g. incoming 10 and outgoing 5 produce 10000 and 5000;
    // the header is left out when both are 0.
    if (incomingHeartbeat > 0 || outgoingHeartbeat > 0) frame.SetHeartBeat(incomingHeartbeat * 1000, outgoingHeartbeat * 1000);
    PerformAction(0, frame);
  } //Connect
  
  // Shuts down a connection to the STOMP server.
  public void SendDisconnectFrame()
  {
    StompFrame frame = CreateFrame(2);
    // A receipt is always requested because PerformAction action 1 waits until HandleFrame sees
    // the matching RECEIPT and sets connectionState back to 0.
    frame.SetReceipt(NextReceiptId(2));
    PerformAction(1, frame);
  } //SendDisconnectFrame
  
  /// <summary>
  /// Holds syncRoot for the whole shutdown. Errors from disconnecting, including 1117 when not
  /// connected, are ignored so that Interrupt still runs.
  /// </summary>
  public override void Shutdown()
  {object syncObject;
  Monitor.Enter(syncObject = syncRoot);
  try
  {
    try
    {
      this.SetConnected(false);
    } //try
    catch (AmqpException)
    {
    }
    this.Interrupt();
  }
  finally
  {
    Monitor.Exit(syncObject);
  }
  } //Shutdown
  
  // Clears the custom headers sent with SEND frames.
  public void ClearCustomHeaders()
  {
    customHeaders.Clear();
  } //ClearCustomHeaders
  
  // Sends a message.
  public void SendBytes(string destination, byte[] body)
  {
    // Binary bodies go out without a content-type header.
    this.SendMessage(destination, body, false);
  } //SendBytes

  public void SendText(string destination, string text)
  {
    // Text is converted to bytes first, and isText lets SendMessage add the content-type header.
    this.SendMessage(destination, EncodingHelper.StringToBytes(text), true);
  } //SendText
  
  /// <summary>Subscribes to a destination and returns the new SubscriptionId.</summary>
  public string Subscribe(string destination, bool ack)
  {
    // The id comes from NextSubscriptionId. With ack the subscription uses client-individual mode,
    // so SendAcknowledgement answers each message separately.
    StompFrame frame = CreateFrame(5);
    
    frame.SetDestination(destination);
	frame.SetId(this.NextSubscriptionId());
    if (ack) frame.SetAck("client-individual");
    if (requestSubscriptionReceipts) frame.SetReceipt(NextReceiptId(5));
    PerformAction(3, frame);
    // Returns the id placed on the frame, which PerformAction also stored in the subscription
    // list.
    return frame.GetId();
  } //Subscribe
  
  // Unsubscribes from a destination.
  public void Unsubscribe(string subscriptionId)
  {
    // Checked before sending so that PerformAction case 4 always finds an index. A missing id
    // would otherwise reach subscriptions.GetItem(-1).
    this.CheckSubscriptionExists(subscriptionId);
    StompFrame frame = CreateFrame(6);
    frame.SetId(subscriptionId);
    if (requestSubscriptionReceipts) frame.SetReceipt(NextReceiptId(6));
    PerformAction(4, frame);
  } //Unsubscribe

  // Sends a message.
  private void SendMessage(string destination, byte[] body, bool isText)
  {
    // SEND frame. The content-type header is added only for text with a non-empty contentType, and
    // a non-empty transactionId must name an open transaction or 604 is thrown before sending.
    StompFrame frame = CreateFrame(4);
    frame.SetBody(body);
    frame.SetDestination(destination);
    if (isText && contentType.Length > 0) frame.SetContentType(contentType);
    if (transactionId.Length > 0) {
      this.CheckTransaction(transactionId, false);
      frame.SetTransaction(transactionId);      
    }      
    if (sendReceipts) frame.SetReceipt(NextReceiptId(4));
    // Custom headers are appended after the standard headers on every SEND until
    // ClearCustomHeaders runs.
    for (int index = 0; index < customHeaders.GetCount(); index++)
      frame.AddHeader((FrameHeader)customHeaders.GetItem(index));
    PerformAction(2, frame);
  } //SendMessage

  internal override void ServiceTick(int timeout)
  {try
  {
    // Deferred events run in finally, so an event queued by another thread is still delivered when
    // the base tick throws, but only on waitingThread.
    base.ServiceTick(timeout);
  }
  finally
  {if (Monitors.GetCurrentThread() == waitingThread) deferredEvents.RunPending();
  }
    object syncObject;
    Monitor.Enter(syncObject = syncRoot);
    try
    {
      // Check and perform heart beating.
      if (this.IsConnected())
      {
        // pendingState 2 means OnReadyToSend arrived while leftover bytes remained. A successful
        // flush raises the ready event, which now reaches the listener because the buffer is
        // empty.
        if (pendingState == 2) {
          bool failed = false;
          try {
            this.FlushPending();
          } catch (AmqpException) {
            // On failure pendingState keeps whatever FlushPending left, 2 or 1, and the tick still
            // goes on to the heartbeat checks.
            failed = true;
          }
          
          if (!failed) {
            this.OnReadyToSend();
            pendingState = 0;
          }
        }
        
        // incomingDeadline is pushed to twice the interval after each received frame, e.g.
        // incomingHeartbeat 10 gives 20000 ms of silence before this fires.
        if (incomingHeartbeat > 0 && Clock.CurrentTimeMillis() > incomingDeadline) {
          // Marks the connection as disconnecting, sends DISCONNECT without waiting for a receipt,
          // drops the transport and resets the state before reporting the timeout.
          connectionState = 3;
          this.SendFrame(this.CreateFrame(2));
          this.SetTransportConnected(false);
          
          connectionState = 0;
          throw new AmqpException(201, "Idle timeout; no heartbeat received from STOMP server in over " + incomingHeartbeat + " seconds.");
        }
        
        if (outgoingHeartbeat > 0 && Clock.CurrentTimeMillis() > outgoingDeadline)
        {
          // Sends the heartbeat pseudo-frame; SendFrame then moves outgoingDeadline forward again.
          this.SendFrame(CreateFrame(1000));
        }
      } else {
        // Once the transport is gone, a disconnect still marked as in progress is reset, so a
        // PerformAction action 1 loop waiting for state 0 can finish.
        if (connectionState == 3) {
          connectionState = 0;
        }
      }
    }
    finally
    {
      Monitor.Exit(syncObject);
    }
  } //ServiceTick

  private void PerformAction(int action, StompFrame frame)
  {
    // Both checks run before the lock is taken. Action 0 is connect, the only action allowed while
    // not connected.
    if (connectionState == 3) throw new AmqpException(1117, "Action impossible while disconnecting.");
    if (action != 0 && !this.IsConnected()) throw new AmqpException(1117, "Action impossible while not connected.");
    
    object syncObject;
    Monitor.Enter(syncObject = syncRoot);
    try
    {
      this.BeginAction();
    
      // Action numbers differ from command numbers: 0 connect, 1 disconnect, 2 send, 3 subscribe,
      // 4 unsubscribe, 5 begin, 6 commit, 7 abort.
      switch(action) {
      	case 0:
      	  if (this.IsConnected()) throw new AmqpException(104, "Already connected. To reconnect, close the current connection first.");
      	  // Subscriptions and transactions of an earlier connection are gone with it.
      	  subscriptions.Clear(); openTransactions.Clear();
      	  
      	  // The current timeout is saved and restored in finally. During the handshake it is
      	  // replaced by GetConnectTimeout() when positive, or by 60 when it was 0, so the CONNECTED wait can end.
      	  int savedTimeout = this.GetConnectionTimeout();
      	  if (base.GetConnectTimeout() > 0)
	    this.SetConnectionTimeout(base.GetConnectTimeout());
      	  else if (this.GetConnectionTimeout() == 0)
      	    this.SetConnectionTimeout(60);
      	  
      	  try {
	        this.SetTransportConnected(true);
	        connectionState = 1;
	        
	        this.SendFrame(frame);
	        
	        // HandleFrame sets connectionState to 2 when a CONNECTED frame is accepted. The loop
	        // also ends with 1120 if the transport drops first.
	        while(!IsConnected()) {
	          this.WaitStep();
	          if (!this.IsTransportConnected())
	            throw new AmqpException(1120, "Connection dropped by remote host.");
	        }
	        
	        this.OnConnectionStatus("Connected to STOMP server.", 0, "OK", "");
	        this.OnConnected(0, "OK");
	        
	        // protocolVersion is 1 or 2 here, because HandleFrame rejects any other version before
	        // setting state 2.
	        this.LogInfo("Negotiated STOMP Protocol Version: " + ProtocolVersions[protocolVersion]);
	        if (serverInfo.Length > 0)  this.LogInfo("STOMP Server: " + serverInfo);
	      } catch (AmqpException error) {
	        // Any handshake failure returns to state 0 and reports a status with the error code
	        // before rethrowing. The finally block still restores the saved timeout.
	        connectionState = 0;
	        
	        this.OnConnectionStatus("Disconnected from STOMP server.", error.GetCode(), error.GetDescription(), "");
	        throw error;
	      }
	      finally {
	        this.SetConnectionTimeout(savedTimeout);
	      }
	      
	      break;
	    case 1:
	      connectionState = 3;
	      this.SendFrame(frame);
	      // HandleFrame sets state 0 on the DISCONNECT receipt, and ServiceTick does so when the
	      // transport drops while disconnecting.
	      while(connectionState != 0)
	        this.WaitStep();
	      break;
	    case 2:
	      this.SendFrame(frame);
	      this.RaiseMessageOut(frame.GetDestination(), frame.GetBody(), frame.GetContentType());
	      break;
	    case 3:
	      this.SendFrame(frame);
	      
	      // ack-required is true exactly when Subscribe set an ack header, i.e. it was called with
	      // ack true.
	      LabeledFlag subscription = new LabeledFlag(frame.GetId(), frame.GetDestination(), frame.GetAck().Length > 0);
	      
	      subscriptions.Add(subscription);
	      this.RaiseSubscribed(subscription.GetId(), subscription.GetDestination(), subscription.IsAckRequired());
	      break;
	    case 4:
	      this.SendFrame(frame);
	      
	      // Unsubscribe already checked that the id exists, so index is not -1 here.
	      int index = this.IndexOfSubscription(frame.GetId());
	      LabeledFlag removed = (LabeledFlag) subscriptions.GetItem(index);
	      subscriptions.RemoveItem(index);
	      this.RaiseUnsubscribed(removed.GetId(), removed.GetDestination());
	      break;
	    case 5:
	      this.SendFrame(frame);
	      openTransactions.Add(frame.GetTransaction());
	      break;
	    case 6:
	    case 7:
	      this.SendFrame(frame);
	      // Commit and Abort checked beforehand that the id is open, so IndexOf finds it.
	      openTransactions.RemoveAt(openTransactions.IndexOf(frame.GetTransaction()));
	      break;
	  }
	  
	  // Raises ReceiptOut for DISCONNECT (2) and for SEND through NACK (4 and up) when a receipt
	  // header was set; CONNECT (0) is never included.
	  if ((frame.GetCommandIndex() == 2 || frame.GetCommandIndex() >= 4) && frame.GetReceipt().Length > 0)
	    this.RaiseReceiptOut(frame.GetReceipt());
    }
    finally
    {
      Monitor.Exit(syncObject);
    }
  } //PerformAction

  private void SendFrame(StompFrame frame)
  {object syncObject;
  Monitor.Enter(syncObject = syncRoot);
  try
  {
    // Leftover bytes go out first so frames keep their order; if that flush throws, this frame is
    // not sent and the error propagates.
    this.FlushPending();
    try {
      this.Send(frame.ToBytes());
    } catch (AmqpException error) {
      // Error 135 means the send would block. When GetLastSentCount() bytes were already written, only the tail
      // is kept and the call returns normally. With 0 bytes written, the error is rethrown.
      if (error.GetCode() == 135 && GetLastSentCount() > 0) {
        // Keeps only the unsent tail, e.g. for a 100-byte frame with 60 bytes written, bytes 60 to
        // 99 (40 bytes) are buffered for FlushPending.
        pendingSendBuffer.WriteBytes(frame.ToBytes(), GetLastSentCount(), frame.ToBytes().Length - GetLastSentCount());
        
        this.LogInfo("TCP would block. " + GetLastSentCount() + " out of " + frame.ToBytes().Length + " bytes sent successfully.");
      } else {
        this.LogDebug("Failed to send frame.", "Frame");
        throw error;
      }
    }
    
    // The next heartbeat is due after half the interval, e.g. 10 seconds gives 5000 ms, so any
    // sent frame delays the heartbeat.
    if (outgoingHeartbeat > 0) outgoingDeadline = Clock.CurrentTimeMillis() + outgoingHeartbeat * 1000 / 2;
    
    this.LogFrame(frame, true);
  }
  finally
  {
    Monitor.Exit(syncObject);
  }
  } //SendFrame
  
  private void FlushPending()
  {
    // Nothing is left over, so there is nothing to do.
    if (pendingSendBuffer.GetLength() == 0) return;
    
    // With a connection timeout of 0 and the base not ready, it throws 135 without touching the
    // buffer, so ServiceTick can retry on a later tick.
    if (this.GetConnectionTimeout() == 0 && !base.GetReadyToSend())
      throw new AmqpException(135, "Operation would block.");
      
    // The buffer is taken out and cleared before sending so that a partial write can put back only
    // the part still unsent.
    byte[] buf = pendingSendBuffer.ToBytes();
    pendingSendBuffer.Clear();
    
    try {
      this.Send(buf);
      this.LogInfo("Successfully sent all " + buf.Length + " leftover bytes.");
    } catch (AmqpException error) {
      if (error.GetCode() == 135 && GetLastSentCount() > 0) {
        pendingSendBuffer.WriteBytes(buf, GetLastSentCount(), buf.Length - GetLastSentCount());
        
        this.LogInfo("Successfully sent " + GetLastSentCount() + " leftover bytes; " + pendingSendBuffer.GetLength() + " bytes still remain.");
        // State 1 asks OnReadyToSend to turn the next ready notification into a retry from the timer. The
        // error is still rethrown to the caller.
        pendingState = 1;
      }
      throw error;
    }
  }

  private void HandleFrame(StompFrame frame)
  {
    // Every received frame counts as a sign of life. The deadline is twice the interval, e.g. 10
    // seconds gives 20000 ms.
    if (incomingHeartbeat > 0)
      incomingDeadline = Clock.CurrentTimeMillis() + incomingHeartbeat * 2 * 1000;
    
    this.LogFrame(frame, false);
    
    object syncObject;
    Monitor.Enter(syncObject = syncRoot);
    try
    {
      switch (frame.GetCommandIndex())
      {
        case 1:
          // CONNECTED is accepted only while waiting for it in state 1. Its version must be
          // exactly "1.1" or "1.2", and that index becomes protocolVersion.
          if (connectionState == 1) {
            if (frame.GetVersion().Equals(ProtocolVersions[1])) protocolVersion = 1;
            else if (frame.GetVersion().Equals(ProtocolVersions[2])) protocolVersion = 2;
            else throw new AmqpException(600, "Server sent back unsupported STOMP version '" + frame.GetVersion() + "'.");
          
            // The server values are milliseconds, taken from the CONNECTED frame's heart-beat
            // header.
            this.NegotiateHeartbeats(frame.GetServerHeartBeatSend(), frame.GetServerHeartBeatReceive());
            serverInfo = frame.GetServer();
            sessionId = frame.GetSession();
            connectionState = 2;
          } else {
            throw new AmqpException(600, "Already connected, but received another CONNECTED frame.");
          }
          break;
        case 3:
          try {
            // The serialized headers can be read through the ErrorHeaders setting only while the
            // Error event runs.
            errorHeaders = frame.SerializeHeaders();
            this.RaiseError(600, frame.GetMessage(), frame.GetBody());
          } finally {
            errorHeaders = "";
          }
          break;
        case 12:
          // A one-element array, so the MessageIn handler can set accept[0] to false to request a
          // NACK instead of an ACK.
          bool[] accept = { true };
          
          try {
            // The message headers can be read through MessageHeaders only while the handler runs;
            // they are replaced with an empty list afterwards.
            this.messageHeaders = frame.GetHeaders();
            inMessageIn = true;
            this.RaiseMessageIn(frame.GetMessageId(), frame.GetSubscription(), frame.GetDestination(), frame.GetBody(), frame.GetContentType(), accept);
          } finally {
            inMessageIn = false;
            messageHeaders = new NativeList();
            // Sent in finally, so the message is acknowledged even when the handler throws.
            // ackTransactionId is cleared only after the acknowledgement uses it.
            this.SendAcknowledgement(frame, accept[0]);
            this.ackTransactionId = "";
          }
          break;
        case 13:
          this.RaiseReceiptIn(frame.GetReceipt());
          
          // The receipt for a pending DISCONNECT finishes the shutdown and sets state 0, which
          // ends the wait in PerformAction action 1.
          if (connectionState == 3) {
            this.SetTransportConnected(false);
            this.OnConnectionStatus("Disconnected from STOMP server.", 0, "OK", "");
            this.OnDisconnected(0, "OK");
            connectionState = 0;
          }
          break;
      }
      // Wakes threads waiting on syncRoot, such as DrainDeferredEvents.
      Monitors.PulseAll(syncRoot);
    }
    catch (AmqpException error)
    {
      // Errors while handling a frame go to SetError and are not thrown back to
      // ProcessReceivedBytes.
      this.SetError(error);
    }
    finally
    {
      Monitor.Exit(syncObject);
    }
  } //HandleFrame

  private void SendAcknowledgement(StompFrame frame, bool accept)
  {
    // Command 10 is ACK and 11 is NACK.
    StompFrame ack = CreateFrame(accept ? 10 : 11);
    
    // Under 1.2 the id is the message's ack header; a message without one gets no acknowledgement
    // and goes to the last branch.
    if (protocolVersion == 2 && frame.GetAck().Length > 0) {
      ack.SetId(frame.GetAck());
    } else if (protocolVersion == 1) {
      // Under 1.1 a known subscription without ack-required needs no reply. A message for an
      // unknown subscription is always answered with NACK, even when accept is true.
      LabeledFlag subscription = this.FindSubscription(frame.GetSubscription());
      if (subscription != null && !subscription.IsAckRequired())
        return;
      else if (subscription == null && ack.GetCommandIndex() != 11) 
        ack = this.CreateFrame(11);
        
      ack.SetMessageId(frame.GetMessageId());
      ack.SetSubscription(frame.GetSubscription());
    } else return;
    
    if (this.ackTransactionId.Length > 0)  ack.SetTransaction(this.ackTransactionId);
    // The receipt id is named after the chosen command, e.g. "NACK-3".
    if (requestAckReceipts) ack.SetReceipt(NextReceiptId(ack.GetCommandIndex()));
    this.LogVerbose("Sending " + CommandName(ack.GetCommandIndex()) + " frame.", "Acknowledgement");
    
    this.SendFrame(ack);
    
    if (ack.GetReceipt().Length > 0)
      this.RaiseReceiptOut(ack.GetReceipt());
  } //SendAcknowledgement
  
  /// <summary>
  /// Each direction uses the slower of the client and server rates, in whole seconds. A zero on
  /// either side disables that direction.
  /// </summary>
  private void NegotiateHeartbeats(long serverSend, long serverReceive)
  {
    if (incomingHeartbeat <= 0 || serverSend <= 0)
      incomingHeartbeat = 0;
    else {
      // Rounds the server's send interval up, e.g. 4500 ms gives 5 seconds; with a client value of
      // 3 the result is 5, with 10 it stays 10.
      int serverSendSeconds = (int) (serverSend / 1000 + ((serverSend % 1000) > 0 ? 1 : 0));
      if (serverSendSeconds > incomingHeartbeat)
	incomingHeartbeat = serverSendSeconds;
    }

    if (outgoingHeartbeat <= 0 || serverReceive <= 0)
      outgoingHeartbeat = 0;
    else {
      // Rounds down instead, e.g. 4500 ms gives 4 seconds; the larger of that and the client value
      // is used.
      int serverReceiveSeconds = (int) (serverReceive / 1000);
      if (serverReceiveSeconds > outgoingHeartbeat)
	outgoingHeartbeat = serverReceiveSeconds;
    }
  } //NegotiateHeartbeats
  
  private void CheckNotConnected(string methodName)
  {
    // Any state other than 0, including handshake and disconnecting, counts as connected here.
    if (connectionState != 0) 
      throw new AmqpException(211, methodName + " can only be changed before connecting.");
  } //CheckNotConnected
  
  private void CheckSubscriptionExists(string subscriptionId)
  {
    if (this.IndexOfSubscription(subscriptionId) < 0)
      throw new AmqpException(603, "No subscription found for Id '" + subscriptionId + "'.");
  } //CheckSubscriptionExists

  private void CheckTransaction(string transaction, bool creating)
  {
    bool found = openTransactions.IndexOf(transaction) >= 0;
    if (creating && found) throw new AmqpException(604, "A transaction with Id '" + transaction + "' is already open.");
    if (!creating && !found)
      throw new AmqpException(604, "No open transaction found for Id '" + transaction + "'.");
  } //CheckTransaction

  private LabeledFlag FindSubscription(string subscriptionId)
  {
    int index = this.IndexOfSubscription(subscriptionId);
    
    if (index == -1) return null;
    return (LabeledFlag) subscriptions.GetItem(index);
  } //FindSubscription
  
  /// <summary>
  /// 1000 is the heartbeat pseudo-command. Other numbers outside 0 to 13 give "UNKNOWN" instead of
  /// an index error.
  /// </summary>
  private static string CommandName(int command)
  {
    if (command == 1000) return "HEARTBEAT";
    if (command < 0 || command > 13) return "UNKNOWN";
    return CommandNames[command];
  } //CommandName
  
  // Look up an entry in the subscription array by its SubscriptionId.
  private int IndexOfSubscription(string subscriptionId)
  {
    // Linear search by id; returns -1 when no subscription has that id, which FindSubscription and
    // CheckSubscriptionExists rely on.
    for (int index = 0; index < subscriptions.GetCount(); index++)
      if (((LabeledFlag) subscriptions.GetItem(index)).GetId().Equals(subscriptionId))
        return index;
    return -1;
  } //IndexOfSubscription

  private void LogFrame(StompFrame frame, bool outgoing)
  {
    // Frames are logged only at log level 3 or higher, as a header line followed by a hex dump of
    // the whole frame.
    if (this.logLevel < 3) return;
    
    LogEntry entry = new LogEntry();
    entry.AppendFormat("[STOMP] %s frame type %s.\r\n", outgoing ? "Outgoing" : "Incoming", CommandName(frame.GetCommandIndex()));
    entry.AppendHexDump(frame.ToBytes());
    this.RaiseLog(3, entry.GetText(), "Frame");
  } //LogFrame
  
  private void Log(int level, string message, string logType)
  {
    // A message is raised when its level does not exceed logLevel, e.g. the default logLevel 1
    // passes only LogInfo messages.
    if (level > this.logLevel) return;
    
    this.RaiseLog(level, message, logType);
  } //Log
  
  private void LogInfo(string message)
  {
    this.Log(1, message, "Info");
  } //LogInfo
  
  private void LogVerbose(string message, string logType)
  {
    this.Log(2, message, logType);
  } //LogVerbose
  
  private void LogDebug(string message, string logType)
  {
    this.Log(3, message, logType);
  } //LogDebug

  private string Join(TransactionIdList list, string separator)
  {
    // The separator goes between items only, so one item yields just that id.
    if (list.GetCount() == 0) return "";
    
    StringAccumulator result = new StringAccumulator();
    for (int index = 0; index < list.GetCount(); index++) {
	result.Append(list.GetItem(index)).Append((index < list.GetCount() - 1) ? separator : "");
    }

    return result.GetText();
  } //Join
  
  private string NextReceiptId(int command)
  {
    // The counter wraps to 0 before use, so receipt numbers run from 0 to 4294967294.
    if (receiptCounter == 4294967295L)
      receiptCounter = 0;
    
    // The receipt id is the command name, a dash and the counter, e.g. "SEND-7", and the counter
    // then increases by one.
    return CommandName(command) + '-' + receiptCounter++;
  } //NextReceiptId
  
  private string NextSubscriptionId()
  {
    // Starting from the current counter, it skips ids already in use and wraps modulo 4294967295.
    // A full circle with no free id throws 603.
    long initialId = nextSubscriptionId;
    
    while (this.FindSubscription("" + nextSubscriptionId) != null) {
      nextSubscriptionId = (nextSubscriptionId + 1) % 4294967295L;
      
      if (nextSubscriptionId == initialId)
        throw new AmqpException(603, "Maximum number of subscription Ids reached.");
    }
    
    // The counter is not advanced here. The returned id is skipped next time only if a
    // subscription with it was actually added.
    return "" + nextSubscriptionId;
  } //NextSubscriptionId

  private StompFrame CreateFrame(int command)
  {
    // Uses the current protocolVersion, which is -1 before the first CONNECTED frame.
    return new StompFrame(command, protocolVersion);
  } //CreateFrame

  public override void ProcessReceivedBytes(byte[] data, bool last)
  {
    // Received bytes are appended, and complete frames are taken from the front of receiveBuffer.
    receiveBuffer.WriteBytes(data);
    StompFrame frame = null;
    // Parsing stops when TryCreate returns null or a frame with BufferLength 0. The remaining
    // bytes stay buffered for the next call.
    while ((frame = StompFrame.TryCreate(receiveBuffer, protocolVersion, collapseHeaders)) != null)
    {
      if (frame.BufferLength() > 0)
      {
        // Consumed bytes are removed before HandleFrame runs, so each frame is handled only once.
        receiveBuffer.Remove(0, frame.BufferLength());
        this.HandleFrame(frame);
      }
      else
      {
        return;
      }
    }
  } //ProcessReceivedBytes

  public override void OnError(int code, string description)
  {
    this.RaiseError(code, description, null);
  } //OnError
  
  public override void ToggleTlsPort()
  {
    // Only the default ports are swapped, 61613 plain and 61612 TLS; a custom port is left alone.
    if (this.GetSSLEnabled() && this.GetRemotePort() == 61613) this.SetRemotePort(61612);
    if (!this.GetSSLEnabled() && this.GetRemotePort() == 61612) this.SetRemotePort(61613);
  } //ToggleTlsPort

  public override void OnConnected(int statusCode, string description) {
    if (listener != null) {
      // An OK notice that arrives before the STOMP handshake finishes is dropped, so the listener
      // hears Connected only once PerformAction has reached state 2.
      if (statusCode == 0 && description.Equals("OK") && !this.IsConnected()) return;
      listener.FireConnected(statusCode, description);
     }
} //OnConnected

  public override void OnConnectionStatus(string connectionEvent, int statusCode, string description, string extra) {
	if (listener != null) {
	  listener.FireConnectionStatus(connectionEvent, statusCode, description);
     }
} //OnConnectionStatus

  public override void OnDisconnected(int statusCode, string description) {
	if (listener != null) {
	  listener.FireDisconnected(statusCode, description);
     }
} //OnDisconnected

  public void RaiseError(int code, string description, byte[] data) {
    // Called from a thread other than waitingThread, the event is queued and left for the owning thread. Only
    // one event can be queued at a time.
    if (this.waitingThread != null && Monitors.GetCurrentThread() != this.waitingThread) {
      deferredEvents.QueueError(code, description, data);
    } else {
      if (listener != null){
	    listener.FireError(code, description, data);
	 }
     }
   } //RaiseError

  /// <summary>
  /// Log events are never deferred and go directly to the listener on any thread.
  /// </summary>
  public void RaiseLog(int level, string message, string logType) {
	 if (listener != null) {
	    listener.FireLog(level, message, logType);
     }

} //RaiseLog


  public void RaiseMessageIn(string messageId, string subscriptionId, string destination, byte[] body, string messageContentType, bool[] accept) {
    if (this.waitingThread != null && Monitors.GetCurrentThread() != this.waitingThread) {
      deferredEvents.QueueMessageIn(messageId, subscriptionId, destination, body, messageContentType, accept);
      // Blocks the calling thread, re-checking every 20 ms, while the loop condition on pendingError and the
      // queue holds.
      this.DrainDeferredEvents();
    } else {
      if (listener != null){
	    listener.FireMessageIn(messageId, subscriptionId, destination, body, messageContentType, accept);
	 }
     }
   } //RaiseMessageIn

  public void RaiseMessageOut(string destination, byte[] body, string messageContentType) {
    if (this.waitingThread != null && Monitors.GetCurrentThread() != this.waitingThread) {
      deferredEvents.QueueMessageOut(destination, body, messageContentType);
      this.DrainDeferredEvents();
    } else {
      if (listener != null){
	    listener.FireMessageOut(destination, body, messageContentType);
	 }
     }
   } //RaiseMessageOut

  public override void OnReadyToSend() {
    // While leftover bytes remain, the listener is not told; state 1 becomes 2 so that ServiceTick
    // flushes, and its later call here finds the buffer empty.
    if (pendingSendBuffer.GetLength() > 0) {
      if (pendingState == 1)
        pendingState = 2;
    } else {
      if (listener != null) {
        listener.FireReadyToSend();
       }
     }
} //OnReadyToSend

  public void RaiseReceiptIn(string receiptId) {
    if (this.waitingThread != null && Monitors.GetCurrentThread() != this.waitingThread) {
      deferredEvents.QueueReceiptIn(receiptId);
      this.DrainDeferredEvents();
    } else {
      if (listener != null){
	    listener.FireReceiptIn(receiptId);
	 }
     }
   } //RaiseReceiptIn

  public void RaiseReceiptOut(string receiptId) {
    if (this.waitingThread != null && Monitors.GetCurrentThread() != this.waitingThread) {
      deferredEvents.QueueReceiptOut(receiptId);
      this.DrainDeferredEvents();
    } else {
      if (listener != null){
	    listener.FireReceiptOut(receiptId);
	 }
     }
   } //RaiseReceiptOut

  public void RaiseSubscribed(string subscriptionId, string destination, bool ack) {
    if (this.waitingThread != null && Monitors.GetCurrentThread() != this.waitingThread) {
      deferredEvents.QueueSubscribed(subscriptionId, destination, ack);
      this.DrainDeferredEvents();
    } else {
      if (listener != null){
	    listener.FireSubscribed(subscriptionId, destination, ack);
	 }
     }
   } //RaiseSubscribed

  public void RaiseUnsubscribed(string subscriptionId, string destination) {
    if (this.waitingThread != null && Monitors.GetCurrentThread() != this.waitingThread) {
      deferredEvents.QueueUnsubscribed(subscriptionId, destination);
      this.DrainDeferredEvents();
    } else {
      if (listener != null){
	    listener.FireUnsubscribed(subscriptionId, destination);
	 }
     }
   } //RaiseUnsubscribed

  internal void DrainDeferredEvents() {
    // Wakes the waiting thread so it can run the queued event, then waits for the slot to empty or
    // for an error to be set.
    Monitors.PulseAll(syncRoot);
    
    while (pendingError == null && !deferredEvents.IsIdle()) {
      Monitors.Sleep(syncRoot, 20);
    }
  } //DrainDeferredEvents

  /// <summary>
  /// Index into ProtocolVersions for the accept-version offer; 0 offers both versions.
  /// </summary>
  private int versionIndex = 0;
  private string ackTransactionId = "";
  private bool collapseHeaders = true;
  private string contentType = "text/plain";
  private string errorHeaders = "";
  private NativeList customHeaders = new NativeList();
  private int incomingHeartbeat = 0;
  private int logLevel = 1;
  private string transactionId = "";
  private TransactionIdList openTransactions = new TransactionIdList();
  private int outgoingHeartbeat = 0;
  private NativeList messageHeaders = new NativeList();
  private string password = "";
  /// <summary>
  /// -1 before negotiation, otherwise 1 for STOMP 1.1 or 2 for STOMP 1.2.
  /// </summary>
  private int protocolVersion = -1;
  private bool requestAckReceipts = false;
  private bool sendReceipts = false;
  private bool requestSubscriptionReceipts = false;
  private bool requestTransactionReceipts = false;
  private string serverInfo = "";
  private string sessionId = "";
  private NativeList subscriptions = new NativeList();
  private string username = "";
  private string virtualHost = "";
  /// <summary>
  /// 0 idle, 1 leftover bytes waiting for a ready notification, 2 ready notification received and a
  /// flush is due in ServiceTick.
  /// </summary>
  private int pendingState = 0;
  /// <summary>
  /// 0 disconnected, 1 CONNECT sent and awaiting CONNECTED, 2 connected, 3 DISCONNECT sent and
  /// awaiting its receipt.
  /// </summary>
  private int connectionState = 0;
  private bool inMessageIn = false;
  private ByteStream receiveBuffer = new ByteStream();
  /// <summary>
  /// Unsent tail of a partially written frame; SendFrame flushes it before writing any new frame.
  /// </summary>
  private ByteStream pendingSendBuffer = new ByteStream();
  private long receiptCounter = 0L;
  /// <summary>
  /// Deadlines are absolute times in milliseconds from Clock.CurrentTimeMillis.
  /// </summary>
  private long incomingDeadline = 0L;
  private long outgoingDeadline = 0L;
  private long nextSubscriptionId = 0L;
  
  private IStompComponent listener = null;
  private StompDeferredEvents deferredEvents = null;
}

/// <summary>
/// Holds at most one event raised off waitingThread. Each Queue call overwrites the slot, and
/// RunPending replays it through the connection's Raise methods on the waiting thread, where they
/// fire directly.
/// </summary>
internal sealed class StompDeferredEvents {
  internal StompDeferredEvents(StompConnection connection) {
    owner = connection;
    syncRoot = connection.syncRoot;
  }
 
  internal void QueueError(int code, string description, byte[] data) {
    pendingAction = 1;
    
    this.errorCode = code;
    this.errorDescription = description;
    this.errorData = data;
  }
  
  internal void QueueMessageIn(string messageId, string subscriptionId, string destination, byte[] body, string contentType, bool[] accept) {
    pendingAction = 2;
    
    this.inMessageId = messageId;
    this.inSubscriptionId = subscriptionId;
    this.inDestination = destination;
    this.inBody = body;
    this.inContentType = contentType;
    // The same array object is kept, so a handler's change to accept[0] reaches the
    // SendAcknowledgement call in HandleFrame.
    this.inAccept = accept;
  }
  
  internal void QueueMessageOut(string destination, byte[] body, string contentType) {
    pendingAction = 3;
    
    this.outDestination = destination;
    this.outBody = body;
    this.outContentType = contentType;
  }
  
  internal void QueueReceiptIn(string receiptId) {
    pendingAction = 4;
    receiptInId = receiptId;
  }
  
  internal void QueueReceiptOut(string receiptId) {
    pendingAction = 5;
    receiptOutId = receiptId;
  }
  
  internal void QueueSubscribed(string subscriptionId, string destination, bool ack) {
    pendingAction = 6;
    this.subscribedId = subscriptionId;
    this.subscribedDestination = destination;
    this.subscribedAck = ack;
  }
  
  internal void QueueUnsubscribed(string subscriptionId, string destination) {
    pendingAction = 7;
    this.unsubscribedId = subscriptionId;
    this.unsubscribedDestination = destination;
  }

  internal void RunPending() {object lockObject;
    Monitor.Enter(lockObject = this.syncRoot);
    try {
      // The slot is cleared before dispatch, so IsIdle becomes true and the PulseAll lets
      // DrainDeferredEvents return.
      int action = this.pendingAction;
      this.pendingAction = 0;
      
      switch(action) {
        case 1:
          this.owner.RaiseError(this.errorCode, this.errorDescription, this.errorData);
          break;
        case 2:
          this.owner.RaiseMessageIn(this.inMessageId, this.inSubscriptionId, this.inDestination, this.inBody, this.inContentType, this.inAccept);
          break;
        case 3:
          this.owner.RaiseMessageOut(this.outDestination, this.outBody, this.outContentType);
          break;
        case 4:
          this.owner.RaiseReceiptIn(this.receiptInId);
          break;
        case 5:
          this.owner.RaiseReceiptOut(this.receiptOutId);
          break;
        case 6:
          this.owner.RaiseSubscribed(this.subscribedId, this.subscribedDestination, this.subscribedAck);
          break;
        case 7:
          this.owner.RaiseUnsubscribed(this.unsubscribedId, this.unsubscribedDestination);
          break;
      }
      Monitors.PulseAll(this.syncRoot);
    } finally {
      Monitor.Exit(lockObject);
    }
  }
  
  internal bool IsIdle() {
    return this.pendingAction == 0;
  }

  private StompConnection owner;
  private object syncRoot;
  
  /// <summary>
  /// 0 means idle; 1 to 7 select the event kind, matching the cases in RunPending.
  /// </summary>
  private int pendingAction;
  private int errorCode;
  private string errorDescription;
  private byte[] errorData;
  
  private string inMessageId;
  private string inSubscriptionId;
  private string inDestination;
  private byte[] inBody;
  private string inContentType;
  private bool[] inAccept;

  private string outDestination;
  private byte[] outBody;
  private string outContentType;
  
  private string receiptInId;
  
  private string receiptOutId;
  
  private string subscribedId;
  private string subscribedDestination;
  private bool subscribedAck;

  private string unsubscribedId;
  private string unsubscribedDestination;
}
}
