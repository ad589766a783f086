/*
 * Implements an AMQP 0-9-1 client connection on top of ConnectionBase. Public methods copy their
 * arguments into shared fields and call PerformAction, which builds method frames, serializes them
 * with SerializeFrame and EncodeValue, and sends them through SendFrame. It then loops on WaitStep
 * until the connection state or the channel's expected reply changes. Incoming bytes enter through
 * ProcessReceivedBytes and are cut into frames by ReadFrame and ParseMethodArguments; ProcessFrame
 * drives the handshake and ProcessChannelFrame handles per-channel replies, deliveries and
 * confirms. Field tables travel as JSON text between SerializeTable, ParseJsonTable and
 * DecodeTable, and actions and frame handling lock syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Iot.Messaging {
/// <summary>
/// Connection whose public API is a set of blocking calls keyed by channel name. Channel ids, open
/// state, consumers and flow flags live in the Channel objects held in channels. The integer state
/// moves 0, 1, 3, 6, 7 during the handshake, and to 8 and then 0 on a client close.
/// </summary>
internal sealed class AmqpConnection2 : ConnectionBase{
  /// <summary>
  /// Message being prepared by the caller. Publish sends its content header and, when it has a
  /// payload, a tracked copy of it. Reset replaces it with a fresh instance.
  /// </summary>
  private MessageProperties pendingMessage = null;
  /// <summary>
  /// Most recently completed incoming message. ProcessChannelFrame sets it when the last body frame
  /// arrives, or when a header announces a zero body size, and resets it when a get finds the queue
  /// empty.
  /// </summary>
  private MessageProperties receivedMessage = null;

  /// <summary>
  /// Argument table serialized into exchange.declare, queue.declare, queue.bind, queue.unbind and
  /// basic.consume; these methods all use this one list.
  /// </summary>
  private NativeList messageHeaders = new NativeList();
  private NativeList channels = new NativeList();
  private NativeList clientProperties = new NativeList();
  private NativeList serverProperties = new NativeList();
  /// <summary>
  /// Messages whose method frame has arrived but whose header or body is still incomplete; an entry
  /// is removed once its channel's content state reaches 2.
  /// </summary>
  private NativeList incomingMessages = new NativeList();
  /// <summary>
  /// Published messages that are not finished yet. Outside confirm mode a message leaves when its
  /// last body chunk is sent; in confirm mode it leaves when the server's ack or nack for its
  /// delivery tag arrives.
  /// </summary>
  private NativeList pendingConfirms = new NativeList();
  private string virtualHost = "/";
  private string userName = "";
  private string password = "";
  private string authorizationIdentity = "";
  private string mechanisms = "";
  private string locales = "";
  private string locale = "en_US";
  private string queueName = "";
  private string consumerTag = "";
  /// <summary>
  /// Both stay -1 until a reply sets them: queue.declare-ok sets both counts, while purge-ok and
  /// delete-ok set only the message count.
  /// </summary>
  private int queueConsumerCount = -1;
  private int queueMessageCount = -1;
  /// <summary>
  /// Heartbeat interval in seconds. Zero turns off heartbeat sending, idle detection and the send
  /// and receive time stamps. The tune step can lower it to the server's value.
  /// </summary>
  private int heartbeat = 0;
  /// <summary>
  /// Picks the SASL mechanism name in GetMechanismName. Scheme 1 sends a fixed response; any other
  /// value builds its response with SaslResponder.
  /// </summary>
  private int authScheme = 1;
  /// <summary>
  /// Threshold for Log: a message reaches OnLog only when its level is at or below this value.
  /// Frame dumps need 3.
  /// </summary>
  private int logLevel = 1;
  /// <summary>
  /// Starts at Int32.MaxValue, so the tune step adopts the server's frame-max unless MaxFrameSize
  /// was set lower. SendMessage sizes its body chunks from it.
  /// </summary>
  private int maxFrameSize = Int32.MaxValue;
  private int maxChannelCount = 65535;
  /// <summary>
  /// Connection state: 0 disconnected, 1 waiting for connection.start, 2, 4 and 5 briefly while a
  /// handshake reply is sent, 3 waiting for tune, 6 waiting for open-ok, 7 open, 8 waiting for
  /// close-ok.
  /// </summary>
  private int state = 0;
  private long lastSendTime = 0L;
  private long lastReceiveTime = 0L;
  private bool rabbitMqCompatible = true;
  private bool nackMultiple = false;
  /// <summary>
  /// Wire tag table used by EncodeValue and DecodeValue, indexed by type code 0 to 17. The
  /// RabbitMQCompatible setting switches it between the two static tables.
  /// </summary>
  private char[] typeCodes = rabbitTypeCodes;
  /// <summary>
  /// Argument fields filled by the public action methods just before PerformAction reads them; they
  /// hold only the latest call's values.
  /// </summary>
  private string channelArg = "";
  private string exchangeArg = "";
  private string exchangeTypeArg = "";
  private string queueArg = "";
  private string routingKeyArg = "";
  private string consumerTagArg = "";

  /// <summary>
  /// Both conditions are required, so a dropped transport reads as disconnected even while state is
  /// still 7.
  /// </summary>
  public bool IsConnected() {
    return state == 7 && IsTransportConnected();
  }

  /// <summary>
  /// Connecting uses the host and port already stored. Disconnecting is skipped when not connected,
  /// so a second call with false does not reach Disconnect, which would throw 1117.
  /// </summary>
  public void SetConnected(bool connected) {
    bool check = !connected;

    if (!check) Connect(GetRemoteHost(), GetRemotePort());
    else {
      check = !IsConnected();
      if (!check) this.Disconnect();
    }
  }

  public MessageProperties ReceivedMessage() {
    return receivedMessage;
  }

  public MessageProperties PendingMessage() {
    return pendingMessage;
  }

  public void PendingMessage(MessageProperties message) {
    pendingMessage = message;
  }


  /// <summary>
  /// The owner becomes the event listener only when it implements ConnectionListener; otherwise the
  /// On* methods drop their events. Reset runs before the dispatcher is created and sets every
  /// setting to its default, including port 5672.
  /// </summary>
  public AmqpConnection2(Object owner, Object context) : base(owner, context) {
    if (owner is ConnectionListener) {
      listener = (ConnectionListener) owner;
    }
    this.Reset();
    dispatcher = new DeferredCall(this);
  }

  public string VirtualHost() {
    return virtualHost;
  }

  /// <summary>
  /// Holds received bytes until ReadFrame finds a whole frame; a partial frame stays here across
  /// ProcessReceivedBytes calls.
  /// </summary>
  private ByteStream readBuffer = new ByteStream();
  /// <summary>
  /// Tail of a frame that the transport accepted only in part. SendFrame and FlushPending send
  /// these bytes before anything new.
  /// </summary>
  private ByteStream writeBuffer = new ByteStream();
  /// <summary>
  /// Built by GetHeartbeatFrame on first use and then reused for every heartbeat.
  /// </summary>
  private PendingContent heartbeatFrame = null;
  /// <summary>
  /// These return the live lists, so callers can fill MessageHeaders or ClientProperties before
  /// declares, binds or connecting, and later frames see the changes.
  /// </summary>
  public NativeList MessageHeaders() {
    return messageHeaders;
  }

  public NativeList Channels() {
    return channels;
  }

  public NativeList ClientProperties() {
    return this.clientProperties;
  }

  /// <summary>
  /// During the handshake this is replaced by the server properties parsed from connection.start.
  /// </summary>
  public NativeList ServerProperties() {
    return serverProperties;
  }

  public NativeList IncomingMessages() {
    return incomingMessages;
  }

  public NativeList PendingConfirms() {
    return pendingConfirms;
  }

  public string UserName() {
    return this.userName;
  }

  public string Password() {
    return password;
  }

  public int AuthScheme() {
    return authScheme;
  }

  public int QueueMessageCount() {
    return queueMessageCount;
  }

  public int Heartbeat() {
    return heartbeat;
  }

  public void VirtualHost(string value) {
    // These setters throw 211 once state leaves 0. A new value therefore only takes effect in the
    // next connection's handshake.
    RequireDisconnected("VirtualHost");
    virtualHost = value;
  }

  public void AuthScheme(int  value) {
    RequireDisconnected("AuthScheme");
    authScheme = value;
  }

  public void UserName(string value) {
    RequireDisconnected("User");
    this.userName = value;
  }

  public void Password(string value) {
    RequireDisconnected("Password");
    password = value;
  }

  public void Heartbeat(int  value) {
    RequireDisconnected("Heartbeat");
    // Negative values are clamped to 0, which disables heartbeats; for example -5 stores 0 and 30
    // stores 30.
    heartbeat = value>0?value:0;
  }

  /// <summary>
  /// Restores every setting and buffer to its default and replaces both message objects. Channels,
  /// pending confirms and partial messages are dropped without anything being sent to the server.
  /// </summary>
  public override void Reset() {
    base.Reset();
    pendingMessage = new MessageProperties(this);
    receivedMessage = new MessageProperties(this);
    readBuffer.Clear();
    writeBuffer.Clear();
    messageHeaders.Clear();
    channels.Clear();
    this.clientProperties.Clear();
    serverProperties.Clear();
    incomingMessages.Clear();
    pendingConfirms.Clear();
    virtualHost = "/";
    this.userName = "";
    password = "";
    authorizationIdentity = "";
    mechanisms = "";
    locales = "";
    locale = "en_US";
    queueName = "";
    consumerTag = "";
    queueConsumerCount = -1;
    queueMessageCount = -1;
    heartbeat = 0;
    authScheme = 1;
    logLevel = 1;
    maxFrameSize = Int32.MaxValue;
    maxChannelCount = 65535;
    state = 0;
    lastSendTime = 0L;
    lastReceiveTime = 0L;
    // Channel numbering starts again at 1.
    nextChannelId = 1;
    rabbitMqCompatible = true;
    nackMultiple = false;
    typeCodes = rabbitTypeCodes;
    SetRemotePort(5672);
  }

  /// <summary>
  /// Tries a clean AMQP close under the lock and ignores AMQP failures from it. This way
  /// base.Interrupt still runs when the close fails or no connection was open.
  /// </summary>
  public void Interrupt() {
    lock(syncRoot){
        try {
        this.SetConnected(false);
      }
      catch (AmqpException err) {
        /* Ignore the error */

      }

      base.Interrupt();
    }
  }

  /// <summary>
  /// Each branch tests the name, then returns the current value for a query or stores the new one.
  /// Read-only names (QueueName, Locales, Mechanisms, ProtocolVersion, QueueConsumerCount,
  /// ConsumerTag) answer only queries. A set on one of them falls through every test to
  /// base.HandleConfigSetting, as does any unknown name. A successful set returns the empty string
  /// at the end.
  /// </summary>
  protected internal override String HandleConfigSetting(FrameReader setting) {
    bool check = !setting.IsNamed("QueueName") || !setting.IsQuery();

    if (!check) return queueName;

    check = !setting.IsNamed("Locale");
    if (!check) {
      check = !setting.IsQuery();
      if (!check) return locale;
        // Locale, MaxChannelCount and MaxFrameSize feed the handshake (CheckLocale, start-ok and
        // tune), so they can only be set while disconnected. RabbitMQCompatible, LogLevel,
        // NackMultiple and AuthorizationIdentity can be changed at any time.
        RequireDisconnected("Locale");
      locale = setting.GetString();
    }
    else {
      check = !setting.IsNamed("Locales") || !setting.IsQuery();
      if (!check) return locales;

      check = !setting.IsNamed("MaxChannelCount");
      if (!check) {
        check = !setting.IsQuery();
        if (!check) return maxChannelCount+"";
          RequireDisconnected("MaxChannelCount");
        maxChannelCount = setting.GetInt();
      }
      else {
        check = !setting.IsNamed("MaxFrameSize");
        if (!check) {
          check = !setting.IsQuery();
          if (!check) return maxFrameSize+"";
            RequireDisconnected("MaxFrameSize");
          maxFrameSize = setting.GetInt();
        }
        else {
          check = !setting.IsNamed("Mechanisms") || !setting.IsQuery();
          if (!check) return mechanisms;

          check = !setting.IsNamed("ProtocolVersion") || !setting.IsQuery();
          // The version string is fixed. ProcessFrame accepts only servers that report major 0,
          // minor 9.
          if (!check) return ("0.9.1");

          check = !setting.IsNamed("QueueConsumerCount") || !setting.IsQuery();
          if (!check) return (queueConsumerCount + "");

          check = !setting.IsNamed("ConsumerTag") || !setting.IsQuery();
          if (!check) return consumerTag;

          check = !setting.IsNamed("RabbitMQCompatible");
          if (!check) {
            check = !setting.IsQuery();
            if (!check) return rabbitMqCompatible+"";
            rabbitMqCompatible = setting.GetBool();
            // Switching this flag also swaps the wire tag table, so tables written afterwards use
            // the other tag set. It also decides whether Accept values 3 and 4 send nack or
            // reject, and whether publish confirms can be enabled.
            typeCodes = rabbitMqCompatible ? rabbitTypeCodes : standardTypeCodes;
          }
          else {
            check = !setting.IsNamed("LogLevel");
            if (!check) {
              check = !setting.IsQuery();
              if (!check) return logLevel+"";
              logLevel = setting.GetInt();
            }
            else {
              check = !setting.IsNamed("NackMultiple");
              if (!check) {
                check = !setting.IsQuery();
                if (!check) return nackMultiple+"";
                nackMultiple = setting.GetBool();
              }
              else {
                check = !setting.IsNamed("AuthorizationIdentity");
                if (!check) {
                  check = !setting.IsQuery();
                  if (!check) return authorizationIdentity;
                  authorizationIdentity = setting.GetString();
                }
                else
              return base.HandleConfigSetting(setting);
          }   }  }  }  }  }
    // Reached only after a successful set.
    return "";
  }

  /// <summary>
  /// The target is stored first, so both PerformAction(0) and a later SetConnected(true) use it.
  /// </summary>
  public void Connect(String host, int  port) {
    SetRemoteHost(host);
    SetRemotePort(port);
    this.PerformAction(0);
  }

  public void Disconnect() {
    // Fails with 1117 inside PerformAction when no connection is open.
    this.PerformAction(3);
  }

  /// <summary>
  /// Names must be unique because every later call finds its channel by name. The count check uses
  /// maxChannelCount, which the tune step may have lowered.
  /// </summary>
  public void OpenChannel(String name) {
    bool check = FindChannel(name) == null;

    if (!check) throw new AmqpException(202, "A channel named \'" + name + "\' already exists.");
    check = channels.GetCount() < maxChannelCount;

    if (!check) throw new AmqpException(601, "The maximum number of channels has been reached.");
    channelArg = name;
    this.PerformAction(1);
  }

  /// <summary>
  /// Returns early when the flow flag already matches. Otherwise it sends channel.flow and waits
  /// for flow-ok, which updates the flag.
  /// </summary>
  public void SetChannelActive(String name, bool active) {
    this.RequireChannel(name);
    Channel channel = FindChannel(name);

    if (channel.IsFlowActive() == active) return;
    channelArg = name;
    channelActive = active;
    this.PerformAction(20);
  }

  public void CloseChannel(String name) {
    this.RequireChannel(name);
    channelArg = name;
    this.PerformAction(2);
  }

  public void DeclareExchange(String channelName, String exchange, String type, bool passiveFlag, bool durableFlag, bool autoDeleteFlag, bool noWaitFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    exchangeArg = exchange;
    exchangeTypeArg = type;
    passive = passiveFlag;
    durable = durableFlag;
    // Outside RabbitMQ compatibility, auto-delete is forced off before BuildExchangeDeclare, so
    // that bit is not set in that mode.
    autoDelete = rabbitMqCompatible ? autoDeleteFlag : false;
    noWait = noWaitFlag;
    this.PerformAction(4);
  }

  public void DeleteExchange(String channelName, String exchange, bool ifUnusedFlag, bool noWaitFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    exchangeArg = exchange;
    ifUnused = ifUnusedFlag;
    noWait = noWaitFlag;
    this.PerformAction(5);
  }

  public void DeclareQueue(String channelName, String queue, bool passiveFlag, bool durableFlag, bool exclusiveFlag, bool autoDeleteFlag, bool noWaitFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    queueArg = queue;
    passive = passiveFlag;
    durable = durableFlag;
    exclusive = exclusiveFlag;
    autoDelete = autoDeleteFlag;
    noWait = noWaitFlag;
    this.PerformAction(6);
  }

  public void DeleteQueue(String channelName, String queue, bool ifUnusedFlag, bool ifEmptyFlag, bool noWaitFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    queueArg = queue;
    ifUnused = ifUnusedFlag;
    ifEmpty = ifEmptyFlag;
    noWait = noWaitFlag;
    this.PerformAction(10);
  }

  public void BindQueue(String channelName, String queue, String exchange, String routingKey, bool noWaitFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    queueArg = queue;
    exchangeArg = exchange;
    routingKeyArg = routingKey;
    noWait = noWaitFlag;
    this.PerformAction(7);
  }

  public void UnbindQueue(String channelName, String queue, String exchange, String routingKey) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    queueArg = queue;
    exchangeArg = exchange;
    routingKeyArg = routingKey;
    this.PerformAction(8);
  }

  public void PurgeQueue(String channelName, String queue, bool noWaitFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    queueArg = queue;
    noWait = noWaitFlag;
    this.PerformAction(9);
  }

  public void SetQos(String channelName, int size, int count, bool globalFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    prefetchSize = size;
    prefetchCount = count;
    global = globalFlag;
    this.PerformAction(14);
  }

  public void Consume(String channelName, String queue, String tag, bool noLocalFlag, bool noAckFlag, bool exclusiveFlag, bool noWaitFlag) {
    this.RequireChannel(channelName);

    // Throws when the tag is empty and noWait is set, because with noWait no consume-ok arrives to
    // supply a server-generated tag. An empty tag with noWait false is allowed, and the tag is
    // then taken from consume-ok.
    if (!(!EncodingHelper.IsNullOrEmpty(tag) ? true : !noWaitFlag)) throw new AmqpException(202, "ConsumerTag must be non-empty when NoWait is True.");
    channelArg = channelName;
    queueArg = queue;
    consumerTagArg = tag;
    this.noLocal = noLocalFlag;
    noAck = noAckFlag;
    exclusive = exclusiveFlag;
    noWait = noWaitFlag;
    this.PerformAction(15);
  }

  public void CancelConsumer(String channelName, String tag, bool noWaitFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    consumerTagArg = tag;
    noWait = noWaitFlag;
    this.PerformAction(16);
  }

  public void Publish(String channelName, String exchange, String routingKey, bool mandatoryFlag, bool immediateFlag) {
    this.RequireChannel(channelName);
    Channel channel = FindChannel(channelName);

    // Refuses to publish, with code 135, while HasNoStateFlags reports that the channel has a flag
    // set. Those flags change through UpdateStateFlags on would-block sends, flow changes and send
    // progress.
    if (!channel.HasNoStateFlags()) throw new AmqpException(135, channel.DescribeBlockReason());
    channelArg = channelName;
    exchangeArg = exchange;
    routingKeyArg = routingKey;
    mandatory = mandatoryFlag;
    immediate = immediateFlag;
    this.PerformAction(17);
  }

  /// <summary>
  /// noAck is also stored on the channel by PerformAction, because the ack decision for the get's
  /// content happens later in ProcessChannelFrame.
  /// </summary>
  public void GetMessage(String channelName, String queue, bool noAckFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    queueArg = queue;
    noAck = noAckFlag;
    this.PerformAction(18);
  }

  public void Recover(String channelName, bool requeueFlag) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    requeue = requeueFlag;
    this.PerformAction(19);
  }

  /// <summary>
  /// Channel mode 1 is transaction mode and 2 is confirm mode. A channel already in transaction
  /// mode returns quietly; a channel in confirm mode throws 202.
  /// </summary>
  public void EnableTransactions(String channelName) {
    this.RequireChannel(channelName);
    Channel channel = FindChannel(channelName);
    bool check = !(channel.GetChannelMode() == 1);

    if (!check) return;
    check = !(channel.GetChannelMode() == 2);

    if (!check) throw new AmqpException(202, "Cannot enable transaction mode for channel '" + channelName + "', it has publish confirmations mode enabled.");
    channelArg = channelName;
    this.PerformAction(11);
  }

  public void CommitTransaction(String channelName) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    this.PerformAction(12);
  }

  public void RollbackTransaction(String channelName) {
    this.RequireChannel(channelName);
    channelArg = channelName;
    this.PerformAction(13);
  }

  /// <summary>
  /// Requires RabbitMQ compatibility, then mirrors EnableTransactions with modes 1 and 2 swapped:
  /// transaction mode throws, and confirm mode already on returns quietly.
  /// </summary>
  public void EnablePublishConfirms(String channelName, bool noWaitFlag) {
    this.RequireChannel(channelName);
    Channel channel;
    bool check = rabbitMqCompatible;

    if (!check) throw new AmqpException(604, "The RabbitMQCompatible configuration setting must be enabled to put channels into publish confirmations mode.");
    channel = FindChannel(channelName);
    check = !(channel.GetChannelMode() == 1);

    if (!check) throw new AmqpException(202, "Cannot enable publish confirmations mode for channel '" + channelName + "', it has transaction mode enabled.");
    check = !(channel.GetChannelMode() == 2);

    if (!check) return;
    channelArg = channelName;
    noWait = noWaitFlag;
    this.PerformAction(21);
  }

  public void ResetMessage() {
    pendingMessage.Reset();
  }

  /// <summary>
  /// Runs one wait step, then replays queued events if this thread is the waiting thread. Under the
  /// lock it resumes each channel's unfinished outgoing message, one chunk per pass. With
  /// heartbeats on, it sends a heartbeat after heartbeat seconds without sending, and it fails
  /// after twice that long without receiving.
  /// </summary>
  public void DoEvents() {
    int index;
    MessageProperties message;
    long now;
    bool check;

    try {
      WaitStep();
    } finally {
      // The replay sits in finally, so events queued for this thread are still replayed when
      // WaitStep throws.
      check = !(Monitors.GetCurrentThread() == waitingThread);
      if (!check){
        dispatcher.Replay();
}
    }

    lock(syncRoot){
    check = !IsConnected();
    if (!check) {
      // SendMessage sends one chunk per call, so a large message needs one DoEvents pass per
      // chunk.
      for (index = 0; index < channels.GetCount(); index++){
        message = ((Channel) channels.GetItem(index)).GetOutgoingMessage();

        check = message == null;
        if (!check) {
          SendMessage(message);
        }
      }
    }

      check = heartbeat <= 0;
      if (!check) {
        now = Clock.CurrentTimeMillis();
        // Example with heartbeat 30: a heartbeat frame goes out once more than 30000 ms have
        // passed since the last send, and the idle failure needs more than 60000 ms since the last
        // received frame.
        check = now - lastSendTime <= heartbeat * 1000;

        if (!check) {
          SendFrame(this.GetHeartbeatFrame());
        }

        check = now - lastReceiveTime <= 2 * heartbeat * 1000;

        if (!check) {
          // The transport is marked down before the throw, so IsConnected returns false
          // afterwards.
          SetTransportConnected(false);
            throw new AmqpException(201, "Idle timeout; the AMQP peer has not been heard from in over " + (2 * heartbeat) + " seconds.");
        }
      }
    }
  }

  /// <summary>
  /// Only the two default ports are swapped: with SSL on, 5672 becomes 5671; with SSL off, 5671
  /// becomes 5672; any other port is left alone.
  /// </summary>
  public override void ToggleTlsPort() {
    bool check = !GetSSLEnabled() || !(GetRemotePort() == 5672);
    if (!check) SetRemotePort(5671);

    check = GetSSLEnabled() || !(GetRemotePort() == 5671);
    if (!check) SetRemotePort(5672);
  }

  /// <summary>
  /// Appends the data and processes every complete frame now in readBuffer; a trailing partial
  /// frame stays buffered for the next call. The receiving flag lets ServiceTick wait while this
  /// runs.
  /// </summary>
  public override void ProcessReceivedBytes(byte[] data, bool endOfData) {
    receiving = true;
    try {
      readBuffer.WriteBytes(data);
      PendingContent frame = null;

      while ((frame = this.ReadFrame(readBuffer)) != null) {
        ProcessFrame(frame);
      }
    }
    catch (Exception err) {
      // Parsing and processing errors are recorded with SetError instead of being thrown to the
      // transport caller.
      this.SetError(err);
    }
    receiving = false;
  }

  /// <summary>
  /// True while ProcessReceivedBytes is running; ServiceTick polls it.
  /// </summary>
  private bool receiving = false;
  /// <summary>
  /// Queues listener events raised on a thread other than the waiting one, so that the waiting
  /// thread can replay them.
  /// </summary>
  private DeferredCall dispatcher = null;
  private ConnectionListener listener = null;
  /// <summary>
  /// Arguments for SetQos, read by PerformAction case 14.
  /// </summary>
  private int prefetchSize = 0;
  private int prefetchCount = 0;

  /* Event dispatching code */
  internal void WaitForDispatch(){
    Monitors.PulseAll(syncRoot);
    while (pendingError == null && !dispatcher.IsIdle()){
      Monitors.Sleep(syncRoot, 20);
    }
  }

  // Events queued while a caller waits in WaitStep are dispatched here, on that caller's thread; the
  // reader then finishes the received data (acks, state changes) before the caller goes on.
  internal override void ServiceTick(int timeout) {
    base.ServiceTick(timeout);
    while (Monitors.GetCurrentThread() == waitingThread && !dispatcher.IsIdle()) {
      dispatcher.Replay();
      while (receiving && pendingError == null && dispatcher.IsIdle()) Monitors.Sleep(syncRoot, 10);
    }
  }

  public override void OnConnected(int code, String description) {
    if (listener != null) {
      // The transport's OK comes before the AMQP handshake; PerformAction raises it once that is done.
      if (code == 0 && description.Equals("OK") && !IsConnected()) return;
      listener.FireConnected(code, description);
    }
  }

  /// <summary>
  /// When a different thread is blocked waiting, the event is queued and this thread waits until it
  /// has been dispatched. Otherwise the listener is called directly, or the event is dropped when
  /// there is no listener. The other On* methods follow the same pattern.
  /// </summary>
  public override void OnConnectionStatus(String connectionEvent, int  code, String description, String extra) {
    bool check = waitingThread==null || Monitors.GetCurrentThread()==waitingThread;

    if (!check) {
      dispatcher.QueueConnectionStatus(connectionEvent,code,description);
      WaitForDispatch();
    }
    else {
      check = listener == null;
      if (!check) {
        listener.FireConnectionStatus(connectionEvent, code, description);
      }
    }
  }

  /// <summary>
  /// Reached both for a server-initiated close, from ProcessFrame in state 7, and for close-ok
  /// after Disconnect.
  /// </summary>
  public override void OnDisconnected(int  code, String description) {
    bool check = waitingThread==null || Monitors.GetCurrentThread()==waitingThread;

    if (!check) {
      dispatcher.QueueDisconnected(code,description);
      WaitForDispatch();
    }
    else {
      check = listener == null;
      if (!check) {
        listener.FireDisconnected(code, description);
      }
    }
  }

  public override void OnError(int  code, String description) {
    bool check = waitingThread==null || Monitors.GetCurrentThread()==waitingThread;

    if (!check) {
      dispatcher.QueueError(code,description);
      WaitForDispatch();
    }
    else {
      check = listener == null;
      if (!check) {
        listener.FireError(code, description);
      }
    }
  }

  /// <summary>
  /// Called when the transport can take data again. Leftover bytes go first, and the method stops
  /// if they still block. Then each channel for which UpdateStateFlags(2) returns true gets a
  /// ready-to-send event.
  /// </summary>
  public override void OnReadyToSend() {
    try {
      FlushPending();
    } catch (AmqpException err) {
      return;
    }

    for (int index = 0; index < channels.GetCount(); index++) {
      Channel channel = (Channel) channels.GetItem(index);
      bool check = !channel.UpdateStateFlags(2);

      if (!check) this.NotifyChannelReadyToSend(channel.GetChannelName());
    }
  }

  public void NotifyChannelReadyToSend(String channelName) {
    bool check = waitingThread==null || Monitors.GetCurrentThread()==waitingThread;

    if (!check) {
      dispatcher.QueueChannelReadyToSend(channelName);
      WaitForDispatch();
    } else {
      check = listener == null;
      if (!check) {
        listener.FireChannelReadyToSend(channelName);
      }
    }
  }

  public void OnLog(int  level, String message, String category) {
    bool check = waitingThread==null || Monitors.GetCurrentThread()==waitingThread;

    if (!check) {
      dispatcher.QueueLog(level,message,category);
      WaitForDispatch();
    }
    else {
      check = listener == null;
      if (!check) {
        listener.FireLog(level, message, category);
      }
    }
  }

  /// <summary>
  /// accept is a one-element array that the listener may write to, and ProcessChannelFrame reads
  /// accept[0] after this returns. On the queued path this works because WaitForDispatch returns
  /// only once the dispatcher is idle, unless an error is pending.
  /// </summary>
  public void OnMessageIn(String channelName, String tag, long  deliveryTag, bool redelivered, String exchange, String routingKey, int  messageCount, int [] accept) {
    bool check = waitingThread==null || Monitors.GetCurrentThread()==waitingThread;

    if (!check) {
      dispatcher.QueueMessageIn(channelName,tag,deliveryTag,redelivered,exchange,routingKey,messageCount,accept);
      WaitForDispatch();
    }
    else {
      check = listener == null;
      if (!check) {
        listener.FireMessageIn(channelName, tag, deliveryTag, redelivered, exchange, routingKey, messageCount, accept);
      }
    }
  }

  /// <summary>
  /// deliveryTag is -1 for a message finished outside confirm mode, and the channel's publish
  /// sequence number for one confirmed by the server.
  /// </summary>
  public void OnMessageOut(String channelName, String exchange, String routingKey, String messageId, long  deliveryTag, bool successful) {
    bool check = waitingThread==null || Monitors.GetCurrentThread()==waitingThread;

    if (!check) {
      dispatcher.QueueMessageOut(channelName,exchange,routingKey,messageId,deliveryTag,successful);
      WaitForDispatch();
    }
    else {
      check = listener == null;
      if (!check) {
        listener.FireMessageOut(channelName, exchange, routingKey, messageId, deliveryTag, successful);
      }
    }
  }

  public void OnMessageReturned(String channelName, int  replyCode, String replyText, String exchange, String routingKey) {
    bool check = waitingThread==null || Monitors.GetCurrentThread()==waitingThread;

    if (!check) {
      dispatcher.QueueMessageReturned(channelName,replyCode,replyText,exchange,routingKey);
      WaitForDispatch();
    }
    else {
      check = listener == null;
      if (!check) {
        listener.FireMessageReturned(channelName, replyCode, replyText, exchange, routingKey);
      }
    }
  }

  /// <summary>
  /// Writes the list as a JSON array of objects with name, value and type name, the shape
  /// ParseJsonTable reads. Used for client properties and for the argument tables of method frames,
  /// which EncodeValue case 16 turns back into binary.
  /// </summary>
  public static String SerializeTable(NativeList values) {
    TableWriter writer = new TableWriter(null, new Object());
    writer.WriteStartArray();

    for (int index = 0; index < values.GetCount(); index++) {
      writer.WriteStartObject();
      TypedValue field = (TypedValue) values.GetItem(index);
      writer.WriteProperty("name", field.Name(), 2);
      writer.WriteProperty("value", field.Value(), 2);
      writer.WriteProperty("type", GetTypeName(field.TypeCode()), 2);
      writer.WriteEndObject();
    }

    writer.WriteEndArray();
    return writer.GetOutput();
  }

  /// <summary>
  /// Each array element must have type and value; name is optional. An element lacking type or
  /// value makes the whole parse fail with 202. Element paths are 1-based, hence index + 1.
  /// Example: [{"name":"x","value":"5","type":"int"}] yields one TypedValue named x with value 5
  /// and type code 5.
  /// </summary>
  public static NativeList ParseJsonTable(String json) {
    NativeList result = new NativeList();
    TableWriter parser = new TableWriter(null, new Object());
    parser.Config("ShowXTextForComplexElement=true");
    parser.SetKeepTree(true);
    parser.SetInput(json);
    parser.Parse();
    parser.Select("/json/");

    NativeList elements = parser.GetChildNames();
    for (int index = 0; index < elements.GetCount(); index++) {
      bool check = !parser.TrySelect("/json/[" + (index + 1) + "]/type") || !parser.TrySelect("/json/[" + (index + 1) + "]/value");
      if (!check) {
        parser.Select("/json/[" + (index + 1) + "]/type");
        // UnquoteJson strips surrounding quotes when present and undoes escapes before the type
        // name is mapped to a code.
        int typeCode = GetTypeCode(UnquoteJson(parser.GetText()));

        parser.Select("/json/[" + (index + 1) + "]/value");
        String value = UnquoteJson(parser.GetText());

        String name = "";
        check = !parser.TrySelect("/json/[" + (index + 1) + "]/name");
        if (!check) name = UnquoteJson(parser.GetText());

        result.Add(new TypedValue(name, value, typeCode));
      }
      else {
        throw new AmqpException(202, "Invalid JSON.");
      }
    }

    return result;
  }

  /* General routines for sending and receiving AMQP frames */

  private void PerformAction(int action) {
    int savedTimeout;
    Channel channel;
    PendingContent frame, contentFrame;
    MessageProperties message;
    bool check = action == 0 || this.IsConnected();

    if (!check) throw new AmqpException(1117, "Action impossible while not connected.");
    lock(syncRoot){
    BeginAction();

      switch (action) {
        case 0:
          check = !IsConnected();
          if (!check) throw new AmqpException(104, "Already connected. To reconnect, close the current connection first.");
          // Channels and messages of an earlier connection are gone with it.
          channels.Clear(); pendingConfirms.Clear(); incomingMessages.Clear();

          // The handshake runs under a temporary timeout: ConnectTimeout when it is positive,
          // otherwise the existing connection timeout, or 60 when that is zero. For example,
          // ConnectTimeout 0 and connection timeout 0 give 60. The finally block restores the
          // saved value whether or not the handshake succeeds.
          savedTimeout = this.GetConnectionTimeout();

          if (base.GetConnectTimeout() > 0) {
            this.SetConnectionTimeout(base.GetConnectTimeout());
          }
          else {
            check = !(this.GetConnectionTimeout() == 0);
            if (!check) this.SetConnectionTimeout(60);
          }

          try {
            try {
              SetTransportConnected(true);
              // Sending the protocol header starts the handshake. ProcessFrame handles the
              // server's replies, moving state from 1 through 3 and 6 to 7, which ends this loop.
              Send(protocolHeader);
              state = 1;
              while (!this.IsConnected()){
                WaitStep();
                check = IsTransportConnected();

                // If the transport drops during the handshake, the connect fails with 1120 instead
                // of waiting on.
                if (!check) throw new AmqpException(1120, "Connection dropped by remote host.");
              }

              OnConnectionStatus("Connected to AMQP server.", 0, "OK", "");
              this.OnConnected(0, "OK");

  this.SetConnectionTimeout(savedTimeout);
            }
            catch (AmqpException err) {
              // State goes back to 0 so that setters and a later connect work again. The failure
              // is reported as a status event before it is rethrown.
              state = 0;
              OnConnectionStatus("Disconnected from AMQP server.", err.GetCode(), err.GetDescription(), "");

              throw err;
            }
          } finally {
            this.SetConnectionTimeout(savedTimeout);
          }
          break;
        case 3:
          // Sends connection.close with reply code 200, then waits in state 8 until ProcessFrame
          // sees close-ok and sets state 0. Only then is the transport closed.
          SendFrame(BuildConnectionClose(200, "", 0, 0));
          state = 8;

          while (state != 0) {
            WaitStep();
          }
          
          SetTransportConnected(false);
          break;
        case 1:
          channel = new Channel();
          channel.SetChannelName(channelArg);
          // Every builder below gets the channel id from the channel.
          channel.SetChannelId(this.NextChannelId());
          // Open state 0 means the channel is waiting for channel.open-ok; ProcessChannelFrame
          // sets 1 when it arrives.
          channel.SetOpenState(0);
          SendFrame(this.BuildChannelOpen(channel.GetChannelId()));
          // The channel is added before the wait so that FindChannelById can route the open-ok to
          // it.
          channels.Add(channel);

          while (channel.GetOpenState() != 1){
            WaitStep();
}

          break;
        case 20:
          channel = this.FindChannel(channelArg);
          frame = BuildChannelFlow(channel.GetChannelId(), channelActive);
          // Expected reply keys are the class and method ids joined as text, here 2021 for
          // channel.flow-ok. ProcessChannelFrame builds the same key from each incoming method.
          this.SendAndWait(channel, frame, false, "" + 20 + 21);
          break;
        case 2:
          channel = this.FindChannel(channelArg);
          SendFrame(this.BuildChannelClose(channel.GetChannelId(), 200, "", 0, 0));
          // In state 2, ProcessChannelFrame ignores everything on this channel except close-ok,
          // which sets state 3 and ends the loop.
          channel.SetOpenState(2);

          while (channel.GetOpenState() != 3){
            WaitStep();
}

          channels.Remove(channel);
          break;
        case 4:
          channel = this.FindChannel(channelArg);
          frame = this.BuildExchangeDeclare(channel.GetChannelId(), exchangeArg, exchangeTypeArg, passive, durable, autoDelete, noWait);
          // With noWait no reply is expected, and SendAndWait returns right after sending.
          this.SendAndWait(channel, frame, noWait, "" + 40 + 11);
          break;
        case 5:
          channel = this.FindChannel(channelArg);
          frame = this.BuildExchangeDelete(channel.GetChannelId(), exchangeArg, ifUnused, noWait);
          this.SendAndWait(channel, frame, noWait, "" + 40 + 21);
          break;
        case 6:
          channel = this.FindChannel(channelArg);
          frame = this.BuildQueueDeclare(channel.GetChannelId(), queueArg, passive, durable, exclusive, autoDelete, noWait);
          this.SendAndWait(channel, frame, noWait, "" + 50 + 11);
          break;
        case 7:
          channel = this.FindChannel(channelArg);
          frame = this.BuildQueueBind(channel.GetChannelId(), queueArg, exchangeArg, routingKeyArg, noWait);
          this.SendAndWait(channel, frame, noWait, "" + 50 + 21);
          break;
        case 8:
          channel = this.FindChannel(channelArg);
          frame = this.BuildQueueUnbind(channel.GetChannelId(), queueArg, exchangeArg, routingKeyArg);
          this.SendAndWait(channel, frame, false, "" + 50 + 51);
          break;
        case 9:
          channel = this.FindChannel(channelArg);
          frame = this.BuildQueuePurge(channel.GetChannelId(), queueArg, noWait);
          this.SendAndWait(channel, frame, noWait, "" + 50 + 31);
          break;
        case 10:
          channel = this.FindChannel(channelArg);
          frame = this.BuildQueueDelete(channel.GetChannelId(), queueArg, ifUnused, ifEmpty, noWait);
          this.SendAndWait(channel, frame, noWait, "" + 50 + 41);
          break;
        case 11:
          channel = this.FindChannel(channelArg);
          frame = this.BuildTxSelect(channel.GetChannelId());
          this.SendAndWait(channel, frame, false, "" + 90 + 11);
          break;
        case 12:
          channel = this.FindChannel(channelArg);
          frame = this.BuildTxCommit(channel.GetChannelId());
          this.SendAndWait(channel, frame, false, "" + 90 + 21);
          break;
        case 13:
          channel = this.FindChannel(channelArg);
          frame = this.BuildTxRollback(channel.GetChannelId());
          this.SendAndWait(channel, frame, false, "" + 90 + 31);
          break;
        case 14:
          channel = this.FindChannel(channelArg);
          frame = this.BuildBasicQos(channel.GetChannelId(), prefetchSize, prefetchCount, global);
          this.SendAndWait(channel, frame, false, "" + 60 + 11);
          break;
        case 15:
          channel = this.FindChannel(channelArg);

          check = EncodingHelper.IsNullOrEmpty(consumerTagArg);
          // A tag chosen by the caller is registered before consume is sent. With an empty tag,
          // ProcessChannelFrame registers the server-supplied tag from consume-ok.
          if (!check) channel.AddConsumer(consumerTagArg, noAck);
          frame = this.BuildBasicConsume(channel.GetChannelId(), queueArg, consumerTagArg, this.noLocal, noAck, exclusive, noWait);
          this.SendAndWait(channel, frame, noWait, "" + 60 + 21);
          break;
        case 16:
          channel = this.FindChannel(channelArg);
          // The consumer is removed locally before the cancel goes out; cancel-ok is then checked
          // against consumerTagArg.
          channel.RemoveConsumer(consumerTagArg);
          frame = this.BuildBasicCancel(channel.GetChannelId(), consumerTagArg, noWait);
          this.SendAndWait(channel, frame, noWait, "" + 60 + 31);
          break;
        case 17:
          channel = this.FindChannel(channelArg);
          frame = this.BuildBasicPublish(channel.GetChannelId(), exchangeArg, routingKeyArg, mandatory, immediate);
          SendFrame(frame);

          // Publish sends the method frame and a content header built from pendingMessage before
          // any body; body frames follow through SendMessage.
          contentFrame = this.BuildContentHeader(channel.GetChannelId(), pendingMessage);
          SendFrame(contentFrame);

          // An empty payload sends only the method and header frames. Outside confirm mode it is
          // not tracked and raises no message-out event; in confirm mode the server numbers it,
          // so it takes a sequence number and waits for its confirm like any other message.
          bool hasBody = pendingMessage.Payload() != null && pendingMessage.Payload().Length != 0;
          if (!hasBody && channel.GetChannelMode() != 2) return;

          message = new MessageProperties(this);
          message.CopyFrom(pendingMessage);
          message.SetChannelName(channel.GetChannelName());
          // The message keeps its channel id, which FindConfirmedMessages uses to keep confirms
          // on the right channel.
          message.SetChannelId(channel.GetChannelId());
          message.SetExchange(exchangeArg);
          message.SetRoutingKey(routingKeyArg);
          message.SetDirection(1);

          check = !(channel.GetChannelMode() == 2);
          // In confirm mode the per-channel publish sequence is stored as the delivery tag.
          // FindConfirmedMessages matches the server's delivery tag against it.
          if (!check) message.SetDeliveryTag(channel.NextSequenceNumber());

          pendingConfirms.Add(message);
          if (hasBody) SendMessage(message);
          break;
        case 18:
          channel = this.FindChannel(channelArg);
          channel.SetGetNoAck(noAck);
          frame = this.BuildBasicGet(channel.GetChannelId(), queueArg, noAck);
          // The get waits for no reply here. get-ok and its content, or get-empty, are handled
          // when they arrive in ProcessChannelFrame and reported as MessageIn events.
          this.SendAndWait(channel, frame, true, "");
          break;
        case 19:
          channel = this.FindChannel(channelArg);
          frame = this.BuildBasicRecover(channel.GetChannelId(), requeue);
          this.SendAndWait(channel, frame, false, "" + 60 +  111);
          break;
        case 21:
          channel = this.FindChannel(channelArg);
          frame = this.BuildConfirmSelect(channel.GetChannelId(), noWait);
          this.SendAndWait(channel, frame, noWait, "" + 85 + 11);

          check = !noWait;
          // With noWait no confirm-ok arrives to set the mode, so it is set here; otherwise
          // ProcessChannelFrame sets it when confirm-ok arrives.
          if (!check) channel.SetChannelMode(2);
          break;
      	}
    }
  }

  /* 
   * Called to send locally queued data when more space has opened up,
   * allowing a message to be sent.
  */
  public void SendMessage(MessageProperties message) {
    // Called by Publish for the first chunk and by DoEvents for each later one; the message's
    // channel name must match an open channel.
    Channel channel = this.FindChannel(message.ChannelName());
    // The message is stored on its channel so that DoEvents can resume it if this chunk
    // cannot be completed now.
    channel.SetOutgoingMessage(message);
    channel.UpdateStateFlags(3);
    // The body chunk is capped so that the frame, with its 7-byte header and end byte, fits the
    // negotiated frame size. A larger payload is sent over several calls, driven by DoEvents
    // through the channel's outgoing message.
    byte[] chunk = message.ReadChunk(maxFrameSize - 8);
    // Example: with a negotiated frame size of 131072, each chunk is at most 131064 bytes, so a
    // 300000-byte payload goes out as 131064, 131064 and 37872 bytes over three calls.
    PendingContent frame = new PendingContent();
    frame.SetChannelId(channel.GetChannelId());
    frame.SetBodyBytes(chunk);

    bool check;
    try {
      SendFrame(frame);
    } catch (AmqpException err) {
      // Code 135 means the transport would block. Any other error abandons the message: it leaves
      // pendingConfirms and the channel slot, and the error is rethrown. When the payload is
      // larger than one chunk, a heartbeat frame is sent first.
      check = err.GetCode() == 135;
      if (!check) {
        check = message.Payload().Length <= maxFrameSize - 8;
        if (!check) {
          SendFrame(this.GetHeartbeatFrame());
        }

        pendingConfirms.Remove(message);
        channel.SetOutgoingMessage(null);

        throw err;
      }

      check = !(GetLastSentCount() == 0);
      // If the would-block send took none of the frame, the chunk is handed back with
      // SetUnsentChunk. A partial send does not reach this point, because SendFrame buffers the
      // tail and returns without throwing.
      if (!check) message.SetUnsentChunk(chunk);
    }

    // With no bytes left the message is finished. The channel slot is cleared, a ready-to-send
    // event may fire, and outside confirm mode the message is reported as sent with delivery tag
    // -1. In confirm mode it stays in pendingConfirms until the server's ack or nack.
    check = message.AvailableBytes() > 0;
    if (!check) {
      channel.SetOutgoingMessage(null);
      check = !channel.UpdateStateFlags(4);
      if (!check) this.NotifyChannelReadyToSend(channel.GetChannelName());

      check = channel.GetChannelMode() == 2;
      if (!check) {
        pendingConfirms.Remove(message);
        OnMessageOut(message.ChannelName(), message.Exchange(), message.RoutingKey(), message.MessageId(), -1L, true);
      }
    }
  }

  /// <summary>
  /// Sends the frame and, unless noWaitFlag is set, stores the expected reply key on the channel.
  /// It then loops on WaitStep until ProcessChannelFrame clears the key on a matching method.
  /// </summary>
  private void SendAndWait(Channel channel, PendingContent frame, bool noWaitFlag, String expectedReply) {
    SendFrame(frame);

    bool check = noWaitFlag;
    if (!check) {
      channel.SetExpectedReply(expectedReply);

      while (!EncodingHelper.IsNullOrEmpty(channel.GetExpectedReply())){
        WaitStep();
}
    }
  }

  /* Sends a buffer of data to the server */
  private void SendFrame(PendingContent frame) {
    byte [] data;
    int index;
    
    lock(syncRoot){
      // Frames go out in order: leftover bytes from an earlier partial send are flushed first. If
      // they still block, the 135 from FlushPending propagates and the new frame is not sent.
      bool check = writeBuffer.GetLength() <= 0;

      if (!check) FlushPending();

      data = this.SerializeFrame(frame);
      
      try {
        Send(data);
      } catch (AmqpException err) {
        // On would-block, every channel gets UpdateStateFlags(1).
        check = !(err.GetCode() == 135);
        if (!check) {
          for (index = 0; index < channels.GetCount(); index++){
            ((Channel) channels.GetItem(index)).UpdateStateFlags(1);
}
        }

        // A would-block that still sent part of the frame is absorbed, and the unsent tail goes to
        // writeBuffer for FlushPending. Example: 40 of 100 bytes sent leaves 60 bytes buffered. A
        // would-block with nothing sent, and any other error, is rethrown.
        check = err.GetCode() != 135 || !(GetLastSentCount() > 0);

        if (!check) {
          writeBuffer.WriteBytes(data, GetLastSentCount(), data.Length - GetLastSentCount());
                    LogInfo("TCP would block. "+ GetLastSentCount()+ " out of "+ data.Length+ " bytes sent successfully.");
        } else {
          LogDebug("Failed to send frame.", "Frame");
          throw err;
        }
      }

      check = heartbeat <= 0;
      // The send time is tracked only when heartbeats are on, because DoEvents is its only
      // reader.
      if (!check) lastSendTime = Clock.CurrentTimeMillis();

      this.LogFrame(frame, true);
    }
  }

  /// <summary>
  /// With a connection timeout of zero and the transport not ready, this throws 135 without trying.
  /// Otherwise the whole buffer is taken out and sent. A partial send puts the unsent tail back and
  /// still throws, so the caller sees the block.
  /// </summary>
  private void FlushPending() {
    byte [] data;

    bool check = !(writeBuffer.GetLength() == 0);
    if (!check) return;

    check = this.GetConnectionTimeout() != 0 || base.GetReadyToSend();
    if (!check) throw new AmqpException(135, "Operation would block.");

    data = writeBuffer.ToBytes();
    writeBuffer.Clear();

    try {
      Send(data);
LogInfo("Successfully sent all "+data.Length+" leftover bytes.");
    } catch (AmqpException err) {
      check = err.GetCode() != 135 || !(GetLastSentCount() > 0);
      if (!check) {
        writeBuffer.WriteBytes(data, GetLastSentCount(), data.Length - GetLastSentCount());
LogInfo("Successfully sent "+GetLastSentCount()+" leftover bytes; "+writeBuffer.GetLength()+" bytes still remain.");
      }

      throw err;
    }
  }

  /// <summary>
  /// Builds the wire form: a type byte, the 16-bit channel id, the 32-bit payload size, the payload
  /// and end byte 206. A method payload is the class id, the method id and each argument encoded
  /// without tag or name. Example: connection.close-ok has a 4-byte payload, so its frame is 1 + 2
  /// + 4 + 4 + 1 = 12 bytes. A frame with no method, header or body gets size 0.
  /// </summary>
  private byte [] SerializeFrame(PendingContent frame) {
    ByteBuffer output = new ByteBuffer();
    output.WriteByte(frame.GetFrameType());
    output.WriteInt16(frame.GetChannelId());

    MethodArguments args;
    ByteBuffer payload;
    int index;
    bool check = !frame.IsMethodFrame();
    if (!check) {
      args = frame.GetMethod();
      payload = new ByteBuffer();
      payload.WriteInt16(args.GetClassId());
      payload.WriteInt16(args.GetMethodId());

      for (index = 0; index < args.GetEntryCount(); index++) {
        // Arguments are encoded by EncodeField, so bit flags go out as whole octets, which the
        // Build methods combine beforehand.
        payload.WriteBytes(this.EncodeField(args.GetEntry(index)));
      }

      output.WriteInt32(payload.GetLength());
      output.WriteBytes(payload.ToBytes());
    }
    else {
      check = !frame.IsHeaderFrame();
      if (!check) {
        output.WriteInt32(frame.GetHeaderBytes().Length);
        output.WriteBytes(frame.GetHeaderBytes());
      }
      else {
        check = !frame.IsBodyFrame();
        if (!check) {
          output.WriteInt32(frame.GetBodyBytes().Length);
          output.WriteBytes(frame.GetBodyBytes());
        }
        else {
          output.WriteInt32(0);
        }
      }
    }

    output.WriteByte(206);
    return output.ToBytes();
  }

  /// <summary>
  /// Encodes a bare method argument, with no name and no type tag.
  /// </summary>
  public byte [] EncodeField(TypedValue field) {
    return EncodeValue(field, false);
  }

  /// <summary>
  /// Inside a table or array, a value is prefixed by its name (a length byte plus Latin-1, left out
  /// when empty) and the tag typeCodes[typeCode]; outside, only the value bytes are written.
  /// Integers are written at their width from a parsed long, floats as their bit patterns, strings
  /// with length prefixes, arrays and tables as a 32-bit byte count plus entries, and null as
  /// nothing.
  /// </summary>
  private byte [] EncodeValue(TypedValue field, bool inTable) {
    ByteBuffer output = new ByteBuffer();

    int typeCode = field.TypeCode();

    String value = field.Value();

    String name;
    float floatValue;
    byte [] bytes;
    double doubleValue;
    NativeList entries;
    ByteBuffer arrayBuffer;
    int index;
    TypedValue entry;
    ByteBuffer tableBuffer;

    bool check = !inTable;
    if (!check) {
      name = field.Name();

      check = EncodingHelper.IsNullOrEmpty(name);
      if (!check) {
        // The length byte is the character count; Latin-1 gives one byte per character, so the two
        // match.
        output.WriteByte(name.Length);
        output.WriteBytes(EncodingHelper.StringToLatin1Bytes(name));
      }

      check = typeCode < 0 || typeCode > 17;

      if (!check) output.WriteByte(typeCodes[typeCode]);
    }

    switch (typeCode) {
      case 0:
        // Any casing of TRUE gives 1; any other text gives 0.
        output.WriteByte(EncodingHelper.EqualsIgnoreCase(value, "TRUE") ? 1 : 0);
        break;
      case 1:
        // Values are parsed as long and truncated to the field width; for example, 300 written as
        // a byte becomes 44.
        output.WriteOctet((byte) EncodingHelper.ParseLong(value));
        break;
      case 2:
        output.WriteOctet((byte) EncodingHelper.ParseLong(value));
        break;
      case 3:
        output.WriteInt16(EncodingHelper.ParseLong(value));
        break;
      case 4:
        output.WriteInt16(EncodingHelper.ParseLong(value));
        break;
      case 5:
        output.WriteInt32(EncodingHelper.ParseLong(value));
        break;
      case 6:
        output.WriteInt32(EncodingHelper.ParseLong(value));
        break;
      case 7:
        output.WriteInt64(EncodingHelper.ParseLong(value));
        break;
      case 8:
        output.WriteInt64(EncodingHelper.ParseLong(value));
        break;
      case 9:
        // Single.Parse and Double.Parse use the current culture. The resulting bit pattern is
        // written as an integer of the same size.
        floatValue = Single.Parse(value);
        bytes = BitConverter.GetBytes(floatValue);
        output.WriteInt32((long)BitConverter.ToInt32(bytes, 0));
        break;
      case 10:
        doubleValue = Double.Parse(value);
        bytes = BitConverter.GetBytes(doubleValue);
        output.WriteInt64(BitConverter.ToInt64(bytes, 0));
        break;
      case 11:
        // The decimal value is taken as hex text; DecodeValue reads 5 bytes back and returns them
        // as hex.
        output.WriteBytes(EncodingHelper.FromHex(value));
        break;
      case 12:
        output.WriteByte(value.Length);
        output.WriteBytes(EncodingHelper.StringToLatin1Bytes(value));
        break;
      case 13:
        // Text that is entirely hex is sent as the decoded bytes, and any other text as itself.
        // BuildStartOk passes its fixed response as hex, so that response reaches the wire as
        // bytes.
        check = !EncodingHelper.IsHex(EncodingHelper.StringToLatin1Bytes(value));

        if (!check) {
          output.WriteLongString(EncodingHelper.FromHex(value));
        } else {
          output.WriteLongString(value);
        }
        break;
      case 14:
        entries = ParseJsonTable(value);
        arrayBuffer = new ByteBuffer();

        for (index = 0; index < entries.GetCount(); index++) {
          entry = (TypedValue) entries.GetItem(index);
          // Array entries carry no names, so the name is blanked and only the tag and value are
          // written.
          entry.SetName("");
          arrayBuffer.WriteBytes(this.EncodeValue(entry, true));
        }

        output.WriteInt32(arrayBuffer.GetLength());
        output.WriteBytes(arrayBuffer.ToBytes());
        break;
      case 15:
        output.WriteInt64(EncodingHelper.ParseLong(value));
        break;
      case 16:
        entries = ParseJsonTable(value);
        tableBuffer = new ByteBuffer();

        for (index = 0; index < entries.GetCount(); index++) {
          entry = (TypedValue) entries.GetItem(index);
          tableBuffer.WriteBytes(this.EncodeValue(entry, true));
        }

        // The 32-bit length counts the encoded entries only, not itself.
        output.WriteInt32(tableBuffer.GetLength());
        output.WriteBytes(tableBuffer.ToBytes());
        break;
      case 17:
        break;
      default:
        throw new AmqpException(202, "Unsupported data type \'" + typeCode + "\'.");
    }

    return output.ToBytes();
  }

  /* Reads and parses data in AMQP format into a human readable equivalent */
  public String DecodeTable(byte [] data) {
    // Reads the name length, Latin-1 name, tag byte and value until the data ends, producing the
    // JSON array shape that ParseJsonTable accepts. ReadArgument uses it for table arguments such
    // as the server properties.
    ByteBuffer reader = new ByteBuffer(data);
    TableWriter writer = new TableWriter(null, new Object());
    writer.WriteStartArray();

    while (reader.GetRemaining() > 0) {
      // The name length is masked to the range 0 to 255.
      int nameLength = reader.ReadByte() & 0xFF;
      String name = EncodingHelper.Latin1BytesToString(reader.ReadBytes(nameLength));
      int typeCode = reader.ReadByte();
      String entry = this.DecodeValue(reader, name, typeCode, true);

      writer.WriteRawValue(entry);
    }

    writer.WriteEndArray();
    return writer.GetOutput();
  }

  /// <summary>
  /// The tag is compared against typeCodes entries in type-code order, and the first match decides
  /// how the value is read. Unsigned widths are masked: a 16-bit 0xFFFF gives 65535, not -1. With
  /// asJson the value is wrapped in an object holding an optional name, the value and the type
  /// name; otherwise the bare text is returned.
  /// </summary>
  private String DecodeValue(ByteBuffer reader, String name, int typeCode, bool asJson) {
    String value = "";
    String typeName = "";
    float floatValue;
    double doubleValue;
    int arrayLength;
    ByteBuffer arrayReader;
    TableWriter writer;
    int entryType, tableLength;
    ByteBuffer tableReader;
    int nameLength;
    String entryName;

    bool check = !(typeCode == typeCodes[0]);
    if (!check) {
      value = reader.ReadByte() == 1 ? "true" : "false";
      typeName = "boolean";
    }
    else {
      check = !(typeCode == typeCodes[1]);
      if (!check) {
        value = ((sbyte) reader.ReadByte())+"";
        typeName = "byte";
      }
      else {
        check = !(typeCode == typeCodes[2]);
        if (!check) {
          value = (reader.ReadByte() & 0xFF) + "";
          typeName = "ubyte";
        }
        else {
          check = !(typeCode == typeCodes[3]);
          if (!check) {
            value = reader.ReadInt16()+"";
            typeName = "short";
          }
          else {
            check = !(typeCode == typeCodes[4]);
            if (!check) {
              value = (reader.ReadInt16() & 0xFFFF) + "";
              typeName = "ushort";
            }
            else {
              check = !(typeCode == typeCodes[5]);
              if (!check) {
                value = reader.ReadInt32()+"";
                typeName = "int";
              }
              else {
                check = !(typeCode == typeCodes[6]);
                if (!check) {
                  value = (reader.ReadInt32() & 0xFFFFFFFFL) + "";
                  typeName = "uint";
                }
                else {
                  check = !(typeCode == typeCodes[7]);
                  if (!check) {
                    value = reader.ReadInt64()+"";
                    typeName = "long";
                  }
                  else {
                    check = !(typeCode == typeCodes[8]);
                    if (!check) {
                      value = reader.ReadInt64()+"";
                      typeName = "ulong";
                    }
                    else {
                      check = !(typeCode == typeCodes[9]);
                      if (!check) {
                        // The 32-bit integer's bytes are reinterpreted as a float, the reverse of
                        // EncodeValue case 9.
                        floatValue = BitConverter.ToSingle(BitConverter.GetBytes(reader.ReadInt32()), 0);
                        value = floatValue + "";
                        typeName = "float";
                      }
                      else {
                        check = !(typeCode == typeCodes[10]);
                        if (!check) {
                          doubleValue = BitConverter.Int64BitsToDouble(reader.ReadInt64());
                          value = doubleValue + "";
                          typeName = "double";
                        }
                        else {
                          check = !(typeCode == typeCodes[11]);
                          if (!check) {
                            value = EncodingHelper.ToHex(reader.ReadBytes(5));
                            typeName = "decimal";
                          }
                          else {
                            check = !(typeCode == typeCodes[12]);
                            if (!check) {
                              value = this.ReadShortString(reader);
                              typeName = "sstring";
                            }
                            else {
                              check = !(typeCode == typeCodes[13]);
                              if (!check) {
                                value = reader.ReadLongString();
                                typeName = "string";
                              }
                              else {
                                check = !(typeCode == typeCodes[14]);
                                if (!check) {
                                  arrayLength = reader.ReadInt32();
                                  // The array contents are cut out by their 32-bit length; each
                                  // element is a tag and a value, without a name.
                                  arrayReader = new ByteBuffer(reader.ReadBytes(arrayLength));
                                  writer = new TableWriter(null, new Object());
                                  writer.WriteStartArray();

                                  while (arrayReader.GetRemaining() > 0) {
                                    entryType = arrayReader.ReadByte();
                                    writer.WriteRawValue(this.DecodeValue(arrayReader, "", entryType, true));
                                  }

                                  writer.WriteEndArray();
                                  value = writer.GetOutput();
                                  typeName = "array";
                                }
                                else {
                                  check = !(typeCode == typeCodes[15]);
                                  if (!check) {
                                    value = reader.ReadInt64() + "";
                                    typeName = "timestamp";
                                  }
                                  else {
                                    check = !(typeCode == typeCodes[16]);
                                    if (!check) {
                                      tableLength = reader.ReadInt32();
                                      tableReader = new ByteBuffer(reader.ReadBytes(tableLength));
                                      writer = new TableWriter(null, new Object());
                                      writer.WriteStartArray();

                                      while (tableReader.GetRemaining() > 0) {
                                        nameLength = tableReader.ReadByte() & 0xFF;
                                        entryName = EncodingHelper.Latin1BytesToString(tableReader.ReadBytes(nameLength));

                                        entryType = tableReader.ReadByte();

                                        writer.WriteRawValue(this.DecodeValue(tableReader, entryName, entryType, true));
                                      }

                                      writer.WriteEndArray();
                                      value = writer.GetOutput();
                                      typeName = "table";
                                    }
                                    else {
                                      check = !(typeCode == typeCodes[17]);
                                      if (!check) {
                                        typeName = "null";
                                      }
                                      else {
                                        throw new AmqpException(600, "Invalid field value.");
                                      }
                                    }
                                  }
                                }
                              }
                            }
                          }
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
    }

    check = !asJson;

    if (!check) {
      writer = new TableWriter(null, new Object());
      writer.WriteStartObject();

      check = EncodingHelper.IsNullOrEmpty(name);
      if (!check) writer.WriteProperty("name", name, 2);

      // Table and array values are already JSON from a nested writer and are written with mode 6;
      // every other value uses mode 2.
      check = !typeName.Equals("table") && !typeName.Equals("array");
      if (!check) writer.WriteProperty("value", value, 6);
      else writer.WriteProperty("value", value, 2);

      writer.WriteProperty("type", typeName, 2);
      writer.WriteEndObject();

      value = writer.GetOutput();
    }

    return value;
  }

  /* 
	 * Reassembles messages from the server and sends commands off to the
	 * appropriate parser
	 */
  private void ProcessFrame(PendingContent frame) {
    // Advances the connection handshake according to state, and in state 7 routes frames to their
    // channel. Exceptions thrown here, including a server close and protocol violations, are
    // caught and passed to SetError rather than thrown to ProcessReceivedBytes.
    MethodArguments startArgs, tuneArgs;
    int channelMax, frameMax, heartbeatValue;
    MethodArguments closeArgs;
    String methodName, closeText;
    Channel channel;
    MethodArguments closeOkArgs;

    bool check = heartbeat <= 0;
    // The receive time is stamped for every frame, heartbeats included, and before the state
    // switch. This way any traffic keeps the idle check in DoEvents from firing.
    if (!check) lastReceiveTime = Clock.CurrentTimeMillis();

    this.LogFrame(frame, false);

    lock(syncRoot){
	    try {
	      switch (state) {
	      case 0:
	        // Frames that arrive while disconnected are ignored.
	        break;
	      case 1:
	        this.ExpectMethod(frame, 10, 10);
	        startArgs = frame.GetMethod();
	        // The server must report version major 0, minor 9; anything else fails with 600, with
	        // the version in the text.
	        check = (startArgs.GetEntry(0).AsInteger() == 0L) && (startArgs.GetEntry(1).AsInteger() == 9L);

	        if (!check) throw new AmqpException(600, "Unsupported AMQP version \'" + startArgs.GetEntry(0).AsInteger() + "." + startArgs.GetEntry(1).AsInteger() + "\'.");
	        // ReadArgument decoded server-props to JSON, and parsing it back gives a TypedValue
	        // list.
	        serverProperties = ParseJsonTable(startArgs.GetEntry(2).Text());
	        mechanisms = startArgs.GetEntry(3).Text();
	        locales = startArgs.GetEntry(4).Text();
	        // The client's mechanism and locale must both appear in the server's space-separated
	        // lists, or the handshake fails before start-ok is sent.
	        this.CheckMechanism(mechanisms);
	        this.CheckLocale(locales);
	        // State passes through 2 while start-ok is sent and ends at 3, waiting for tune.
	        state = 2;
	        SendFrame(this.BuildStartOk());
	        state = 3; //awaiting tune
	        break;
	      case 3:
	        this.ExpectMethod(frame, 10, 30);

	        tuneArgs = frame.GetMethod();
	        channelMax = (int) tuneArgs.GetEntry(0).AsInteger();
	        // Each tune value is the smaller of ours and the server's. For example, server
	        // channel-max 2047 against our 65535 gives 2047, and a server heartbeat of 60 against
	        // our 30 gives 30. A heartbeat of 0 on either side gives 0, which turns heartbeats
	        // off.
	        maxChannelCount = (channelMax < maxChannelCount) ? channelMax : maxChannelCount;

	        frameMax = (int) tuneArgs.GetEntry(1).AsInteger();
	        maxFrameSize = (frameMax < maxFrameSize) ? frameMax : maxFrameSize;

	        heartbeatValue = (int) tuneArgs.GetEntry(2).AsInteger();
	        heartbeat = (heartbeatValue < heartbeat) ? heartbeatValue : heartbeat;

	        state = 4;
	        // Tune-ok and connection.open are sent back to back; state 6 then waits for open-ok.
	        SendFrame(this.BuildTuneOk());
	        state = 5;
	        SendFrame(BuildConnectionOpen());
	        state = 6;
	        break;
	      case 6:
	        this.ExpectMethod(frame, 10, 41);
	        // State 7 ends the wait loop in PerformAction case 0.
	        state = 7;
	        break;
	      case 7:
	        check = !(frame.IsHeartbeat());
	        // A heartbeat frame has no other effect; lastReceiveTime was already refreshed above.
	        if (!check) return;

	        // This is a connection close sent by the server. The client replies close-ok, drops
	        // the transport, resets the state to 0 and raises OnDisconnected before throwing, so
	        // the failure leaves no half-open connection behind.
	        check = !(frame.GetChannelId() == 0 && frame.IsMethodFrame() && frame.GetMethod().GetClassId() == 10) || !(frame.GetMethod().GetMethodId() == 50);
	        if (!check) {
	          SendFrame(this.BuildConnectionCloseOk());
	          SetTransportConnected(false);
	          state = 0;

	          closeArgs = frame.GetMethod();
	          methodName = this.GetMethodName((int) closeArgs.GetEntry(2).AsInteger(), (int) closeArgs.GetEntry(3).AsInteger());
	          closeText = methodName + " : " + closeArgs.GetEntry(1).Text();
	          OnDisconnected((int) closeArgs.GetEntry(0).AsInteger(), closeText);
	          throw new AmqpException((int) closeArgs.GetEntry(0).AsInteger(), closeText);
	        }

	        // Frames for unknown channel ids are reported as an error event and otherwise dropped.
	        channel = FindChannelById(frame.GetChannelId());
	        check = (channel == null);
	        if (check) {
                this.OnError(600, "Received a frame with channel Id \'" + frame.GetChannelId()+ "\', but there is no such channel.");
	          return;
	        }

	        ProcessChannelFrame(channel, frame);

	        break;
	      case 8:
	        // While closing, only connection.close-ok matters. It sets state 0, which ends the
	        // wait in PerformAction case 3, and raises status and disconnected events. Other
	        // frames are ignored.
	        check = (frame.IsMethodFrame());
	        if (check) {
	          closeOkArgs = frame.GetMethod();
	          check = closeOkArgs.GetClassId() != 10 || !(closeOkArgs.GetMethodId() == 51);
	          if (!check) {
	            state = 0;
              OnConnectionStatus("Disconnected from AMQP server.", 0, "OK", "");
              OnDisconnected(0, "OK");
	          }
	        }
	        break;
	      }
	    }
	    catch (Exception err) {
	      this.SetError(err);
	    }
    }
  }

  /* 
   * Deals with a frame intended for a channel. This typically optionally takes
   * the frame and fires off one or more responses on that channel.
   */
  private void ProcessChannelFrame(Channel channel, PendingContent frame) {
    // Dispatches a frame by the channel's open state. In state 1, a method that matches the
    // expected reply clears it and records its results. Basic methods start deliveries or settle
    // confirms, a channel.close from the server removes the channel and throws, and content frames
    // assemble the current incoming message and trigger the ack handling.
    MethodArguments args;
    int classId, methodId;
    String methodKey, tag;
    bool active;
    MessageProperties message;
    long deliveryTag;
    bool multiple;
    NativeList confirmed;
    String errorText;
    int index;
    MessageProperties confirmedMessage;
    MethodArguments closeArgs;
    String methodName, closeText;
    MessageProperties content;
    bool complete;
    int[] accept;

   // The channel's open state: 0 opening, 1 open, 2 closing, 3
   // closed. The wait loops in PerformAction cases 1 and 2 poll this value.
   int channelState = channel.GetOpenState();
   bool check;
    switch (channelState) {
    case 0:
      // An opening channel must receive channel.open-ok as its next frame, or ExpectMethod throws
      // 600.
      this.ExpectMethod(frame, 20, 11);
      channel.SetOpenState(1);
      break;
    case 2:
      check = !frame.IsMethodFrame();
      if (!check) {
        args = frame.GetMethod();
        check = args.GetClassId() != 20 || !(args.GetMethodId() == 41);
        if (!check) {
          channel.SetOpenState(3);
        }
      }
      break;
    case 1:
      check = !frame.IsMethodFrame();
      if (!check) {
        args = frame.GetMethod();
        classId = args.GetClassId();
        methodId = args.GetMethodId();
        // The key joins the ids as text; for example, class 50 method 11 gives 5011, the same
        // string PerformAction stored for queue.declare.
        methodKey = "" + classId + "" + methodId;
        check = !methodKey.Equals(channel.GetExpectedReply());

        if (!check) {
          // Clearing the expected reply releases the wait loop in SendAndWait.
          channel.SetExpectedReply("");

          check = classId != 50 || !(methodId == 11);
          if (!check) {
            // queue.declare-ok updates QueueName, QueueMessageCount and QueueConsumerCount;
            // purge-ok and delete-ok update only the message count.
            queueName = args.GetEntry(0).Text();
            queueMessageCount = (int) args.GetEntry(1).AsInteger();
            queueConsumerCount = (int) args.GetEntry(2).AsInteger();
          }
          else {
            check = classId != 50 || (methodId != 41 && methodId != 31);
            if (!check) {
              queueMessageCount = (int) args.GetEntry(0).AsInteger();
            }
            else {
              check = classId != 60 || !(methodId == 21);
              if (!check) {
                consumerTag = args.GetEntry(0).Text();
                check = !EncodingHelper.IsNullOrEmpty(consumerTagArg);
                //handle automatic consumer tag generation 
                if (!check) channel.AddConsumer(consumerTag, noAck);
              }
              else {
                check = classId != 60 || !(methodId == 31);
                if (!check) {
                  tag = args.GetEntry(0).Text();
                  check = tag.Equals(consumerTagArg);

                  // cancel-ok must name the tag that was cancelled. A mismatch throws 600, which
                  // ProcessFrame passes to SetError.
                  if (!check) throw new AmqpException(600, "Attempted to cancel consumer with tag \'" + consumerTagArg+ "\', but a consumer with tag \'"+ tag+ "\' was canceled instead.");
                }
                else {
                  check = classId != 90 || !(methodId == 11);
                  if (!check) {
                    channel.SetChannelMode(1);
                  }
                  else {
                    check = classId != 20 || !(methodId == 21);
                    if (!check) {
                      // flow-ok confirms the state requested by SetChannelActive and updates the
                      // channel's flow flag.
                      channel.SetFlowActive(args.GetEntry(0).AsBoolean());
                    }
                    else {
                      check = classId != 20 || !(methodId == 20);
                      if (!check) {
                        active = args.GetEntry(0).AsBoolean();
                        // channel.flow is answered with flow-ok carrying the same value. The
                        // channel's flags are then updated with 5 when active, which may raise a
                        // ready-to-send event, or with 6 when stopped.
                        SendFrame(BuildChannelFlowOk(channel.GetChannelId(), active));

                        check = !active;
                        if (!check) {
                          check = !channel.UpdateStateFlags(5);
                          if (!check) this.NotifyChannelReadyToSend(channel.GetChannelName());
                        }
                        else {
                          channel.UpdateStateFlags(6);
                        }
                      }
                      else {
                        check = classId != 85 || !(methodId == 11);
                        if (!check) {
                          // confirm-ok switches the channel to mode 2. From then on Publish
                          // numbers messages with NextSequenceNumber and keeps them in
                          // pendingConfirms until acked.
                          channel.SetChannelMode(2);
                        }
                      }}}}}  }      }
          // A matching reply ends processing here.
          break;
        }

        check = !(classId == 60);
        if (!check) {
          check = !(methodId == 60);

          if (!check) {
            // A delivery on a channel whose flow is stopped is treated as a protocol error.
            check = channel.IsFlowActive();
            if (!check) throw new AmqpException(603, "Received a message from the server on a channel that is not currently accepting messages.");

            // Only one message can be in assembly per channel at a time.
            check = channel.GetIncomingMessage() == null;
            if (!check) throw new AmqpException(600, "A new message unexpectedly arrived on channel \'" + channel.GetChannelName()+ "\' before the previous one was fully received.");

            message = new MessageProperties(this);
            // Argument indexes follow the read order in ParseMethodArguments for basic.deliver:
            // consumer tag, delivery tag, redelivered, exchange, routing key.
            message.SetConsumerTag(args.GetEntry(0).Text());
            message.SetDeliveryTag(args.GetEntry(1).AsInteger());
            message.SetRedelivered(args.GetEntry(2).AsBoolean());
            message.SetExchange(args.GetEntry(3).Text());
            message.SetRoutingKey(args.GetEntry(4).Text());
            message.SetChannelId(frame.GetChannelId());

            channel.SetIncomingMessage(message);
            // Content state 0 means the channel now expects a content header for this
            // message.
            channel.SetContentState(0);
            incomingMessages.Add(message);
          }
          else {
            check = !(methodId == 71);
            if (!check) {
              check = channel.GetIncomingMessage() == null;
              if (!check) throw new AmqpException(600, "A new message unexpectedly arrived on channel \'" + channel.GetChannelName()+ "\' before the previous one was fully received.");

              message = new MessageProperties(this);
              // get-ok carries no consumer tag, so none is set here; the ack decision later treats
              // an empty tag as a get.
              message.SetDeliveryTag(args.GetEntry(0).AsInteger());
              message.SetRedelivered(args.GetEntry(1).AsBoolean());
              message.SetExchange(args.GetEntry(2).Text());
              message.SetRoutingKey(args.GetEntry(3).Text());
              message.SetMessageCount((int) args.GetEntry(4).AsInteger());
              message.SetChannelId(frame.GetChannelId());

              channel.SetIncomingMessage(message);
              channel.SetContentState(0);
              incomingMessages.Add(message);
            }
            else {
              check = !(methodId == 72);
              if (!check) {
                // Empty queue: the get's noAck flag is cleared, receivedMessage is reset, and a
                // MessageIn event with empty fields and delivery tag 0 reports that nothing came.
                channel.SetGetNoAck(false);
                receivedMessage.Reset();

                accept = new int[1];
                this.OnMessageIn(channel.GetChannelName(), "", 0, false, "", "", 0, accept);
              }
              else {
                check = !(methodId == 50);
                if (!check) {
                  check = channel.GetIncomingMessage() == null;
                  if (!check) throw new AmqpException(600, "A new message unexpectedly arrived on channel \'" + channel.GetChannelName()+ "\' before the previous one was fully received.");

                  message = new MessageProperties(this);
                  // basic.return starts a message that carries the reply code and text. When
                  // complete, it is reported through MessageReturned instead of MessageIn and is
                  // not acked.
                  message.SetReplyCode((int) args.GetEntry(0).AsInteger());
                  message.SetReplyText(args.GetEntry(1).Text());
                  message.SetExchange(args.GetEntry(2).Text());
                  message.SetRoutingKey(args.GetEntry(3).Text());

                  channel.SetIncomingMessage(message);
                  channel.SetContentState(0);
                  incomingMessages.Add(message);
                }
                else {
                  check = !(methodId == 80 || methodId == 120);
                  if (!check) {
                    deliveryTag = args.GetEntry(0).AsInteger();
                    multiple = args.GetEntry(1).AsBoolean();
                    // An ack or nack that matches no pending message is reported as an error
                    // event, and nothing is removed.
                    confirmed = FindConfirmedMessages(pendingConfirms, channel.GetChannelId(), deliveryTag, multiple);
              
                    check = confirmed.GetCount() != 0;
                    if (!check) {
                      errorText = "Received a " + (methodId == 80 ? "positive" : "negative")
                              + " acknowledgement from the server for delivery tag \'"
                              + deliveryTag
                              + "\', but no message with that delivery tag is awaiting publish confirmation.";
                      this.OnError(600, errorText);
                      break;
                    }
                    else {
                      for (index = 0; index < confirmed.GetCount(); index++) {
                        confirmedMessage = (MessageProperties) confirmed.GetItem(index);
                        pendingConfirms.Remove(confirmedMessage);
                        // Method 80 is an ack and reports success; 120 is a nack and reports
                        // failure.
                        OnMessageOut(channel.GetChannelName(), confirmedMessage.Exchange(), confirmedMessage.RoutingKey(), confirmedMessage.MessageId(), confirmedMessage.DeliveryTag(), methodId == 80);
                      } }   }   }   }   }   }
          break;
        }

        check = !(classId == 20 && methodId == 40);
        if (!check) {
          // A server-initiated channel.close is answered with close-ok and the channel is dropped.
          // The server's code and text are then thrown, with the text prefixed by the public
          // method name from GetMethodName.
          SendFrame(BuildChannelCloseOk(channel.GetChannelId()));
          channel.SetOpenState(3);
          channels.Remove(channel);

          closeArgs = frame.GetMethod();
          methodName = this.GetMethodName((int) closeArgs.GetEntry(2).AsInteger(), (int) closeArgs.GetEntry(3).AsInteger());
          closeText = methodName + " : " + closeArgs.GetEntry(1).Text();

          throw new AmqpException((int) closeArgs.GetEntry(0).AsInteger(), closeText);
        }
      }
      else {
        check = !frame.IsHeaderFrame() && !frame.IsBodyFrame();
        if (!check) {
          content = channel.GetIncomingMessage();

          check = !frame.IsHeaderFrame();
          if (!check) {
            // Content state per channel: 0 expects a header, 1 expects body frames, 2 is complete.
            // A header announcing body size 0 completes the message at once.
            check = channel.GetContentState() == 0;
            if (!check) throw new AmqpException(600, "Received an unexpected content header frame.");
            content.Decode(frame.GetHeaderBytes());
            channel.SetContentState(content.BodySize() == 0 ? 2 : 1);
          }
          else {
            check = channel.GetContentState() == 1;
            if (!check) throw new AmqpException(600, "Received an unexpected content body frame.");
            // The message is complete when AppendPayload returns true.
            complete = content.AppendPayload(frame.GetBodyBytes());
            check = !complete;
            if (!check) channel.SetContentState(2);
          }

          // A finished message leaves the incoming list and the channel slot before it is
          // reported.
          check = content == null || !(channel.GetContentState() == 2);

          if (!check) {
            receivedMessage = content;

            incomingMessages.Remove(content);
            channel.SetIncomingMessage(null);

            // A message is treated as returned only when it has both a nonzero reply code and
            // non-empty reply text.
            check = content.ReplyCode() == 0 || !(content.ReplyText().Length > 0);

            if (!check) {
              OnMessageReturned(channel.GetChannelName(), content.ReplyCode(), content.ReplyText(), content.Exchange(), content.RoutingKey());
              break;
            }

            accept = new int[1];
            this.OnMessageIn(channel.GetChannelName(), receivedMessage.ConsumerTag(), receivedMessage.DeliveryTag(), receivedMessage.IsRedelivered(), receivedMessage.Exchange(), receivedMessage.RoutingKey(), receivedMessage.MessageCount(), accept);

            tag = receivedMessage.ConsumerTag();
            // No ack is sent when the message came from a get issued with noAck, or from a
            // consumer registered with noAck. An empty tag marks a get; the channel's get-no-ack
            // flag holds the get's noAck flag.
            check = (!EncodingHelper.IsNullOrEmpty(tag) || channel.IsGetNoAck()) && (!(!EncodingHelper.IsNullOrEmpty(tag) && channel.FindConsumerIndex(tag) >= 0) || channel.GetConsumerNoAck(receivedMessage.ConsumerTag()));
            // Traced cases: a get with noAck false has an empty tag and a clear get flag, so an
            // ack is sent. A consumer registered with noAck false is found and is not no-ack, so
            // an ack is sent. A non-empty tag that is not registered on the channel skips the ack.
            if (!check) {
              // Accept values: 0 acks this delivery, 1 sends nothing, 2 acks with multiple set,
              // and 3 and 4 send a nack (in RabbitMQ mode, using NackMultiple) or a reject, 3
              // without requeue and 4 with it. Values outside 0 to 4 raise an error event and fall
              // back to 0.
              check = accept[0] >= 0 && !(accept[0] > 4);
              if (!check) {
                  this.OnError(202, "Invalid value \'" + accept[0] + "\' for Accept; must be in the range 0-4. Using the default of \'0\' instead.");
                accept[0] = 0;
              }

              switch (accept[0]) {
              case 0:
                SendFrame(BuildBasicAck(channel.GetChannelId(), receivedMessage.DeliveryTag(), false));
                break;

              case 1:
                break;

              case 2:
                SendFrame(this.BuildBasicAck(channel.GetChannelId(), receivedMessage.DeliveryTag(), true));
                break;

              case 3:
                check = !rabbitMqCompatible;
                if (!check) SendFrame(BuildBasicNack(channel.GetChannelId(), receivedMessage.DeliveryTag(), nackMultiple, false));
                else SendFrame(BuildBasicReject(channel.GetChannelId(), receivedMessage.DeliveryTag(), false));
                break;

              case 4:
                check = !rabbitMqCompatible;

                if (!check) SendFrame(this.BuildBasicNack(channel.GetChannelId(), receivedMessage.DeliveryTag(), nackMultiple, true));
                else SendFrame(this.BuildBasicReject(channel.GetChannelId(), receivedMessage.DeliveryTag(), true));
                break;

              default:
                throw new AmqpException(202, "Invalid value for Accept; must be in the range 0-4.");
              }
            }

            // After a get completes, the channel's get-no-ack flag that was set for that
            // get is cleared.
            check = !EncodingHelper.IsNullOrEmpty(receivedMessage.ConsumerTag());
            if (!check) channel.SetGetNoAck(false);
            break;
          }
          // A header or body frame that does not complete the message is stored; nothing to report.
          break;
        }
      }

      // This is reached only when a branch above did not break, for example a method nobody is
      // waiting for. Such a frame is reported, not thrown.
      this.OnError(600, "An unexpected \'" + this.DescribeFrame(frame) + "\' frame was received.");
      break;
    }
  }

  /// <summary>
  /// Flag arguments shared between the public action methods and PerformAction, like the string
  /// argument fields above. Each call overwrites only the flags its action reads.
  /// </summary>
  bool passive = false;
  bool durable = false;
  bool noWait = false;
  bool ifUnused = false;
  bool exclusive = false;
  bool autoDelete = false;
  bool ifEmpty = false;
  bool global = false;
  bool noAck = false;
  bool noLocal = false;
  bool mandatory = false;
  bool immediate = false;
  bool requeue = false;
  bool channelActive = false;

  /// <summary>
  /// Server names are upper-cased before being compared with the name from GetMechanismName.
  /// </summary>
  private void CheckMechanism(String supported) {
    String[] names = EncodingHelper.Split(supported, " ");
    String mechanism = this.GetMechanismName();
    bool found = false;

    for (int index = 0; index < names.Length; index++) {
      bool check = !names[index].ToUpper().Equals(mechanism);
      if (!check) {
        found = true;
        break;
      }
    }

    if (!found) throw new AmqpException(600, "The AMQP server doesn\'t support the \'" + mechanism + "\' SASL mechanism. Only {" + supported + "} are supported.");
  }

  /// <summary>
  /// Unlike CheckMechanism, the comparison is case-sensitive, so en_US does not match EN_US.
  /// </summary>
  private void CheckLocale(String supported) {
    String[] names = EncodingHelper.Split(supported, " ");
    bool found = false;

    for (int index = 0; index < names.Length; index++) {
      bool check = !names[index].Equals(locale);
      if (!check) {
        found = true;
        break;
      }
    }

    if (!found) throw new AmqpException(600, "The AMQP server doesn\'t support the \'" + locale + "\' locale. Only {" + supported + "} are supported.");
  }

  /// <summary>
  /// Throws 600 unless the frame is a method frame with exactly these class and method ids.
  /// </summary>
  private void ExpectMethod(PendingContent frame, int classId, int methodId) {
    MethodArguments args;
    bool check = !frame.IsMethodFrame();
    if (!check) {
      args = frame.GetMethod();
      check = !(args != null && args.GetClassId() == classId) || !(args.GetMethodId() == methodId);

      if (!check) return;
    }

    throw new AmqpException(600, "Received an unknown frame.");
  }

  private void RequireChannel(String name) {
    if (FindChannel(name) == null) throw new AmqpException(202, "No channel named \'" + name + "\' exists.");
  }

  private void RequireDisconnected(String setting) {
    // Any state but 0, including mid-handshake and closing, counts as connected for these
    // settings.
    if (state != 0) throw new AmqpException(211, setting + " can only be changed before connecting.");
  }

  /// <summary>
  /// Frame logging needs LogLevel 3 or more. The hex dump is left out for connection.start-ok,
  /// which carries the SASL response with the credentials.
  /// </summary>
  private void LogFrame(PendingContent frame, bool outgoing) {
    if (logLevel<3) return;

    LogEntry entry = new LogEntry();
    entry.AppendFormat("[AMQP 0.9.1] %s frame type %s.\r\n", new object[] { outgoing ? "Outgoing" : "Incoming", this.DescribeFrame(frame) });
    bool hasCredentials = frame.IsMethodFrame() && frame.GetMethod().GetClassId() == 10 && frame.GetMethod().GetMethodId() == 11;
    if (!hasCredentials) entry.AppendHexDump(this.SerializeFrame(frame));

    OnLog(3, entry.GetText(), "Frame");
  }

  private void LogInfo(String message) {
    Log(1, message, "Info");
  }

  private void LogDebug(String message, String category) {
    Log(3, message, category);
  }

  /// <summary>
  /// Example: with LogLevel 1 only level-1 messages such as LogInfo pass; LogDebug needs 3.
  /// </summary>
  private void Log(int level, String message, String category) {
    if (level > logLevel) return;
    OnLog(level, message, category);
  }

  /// <summary>
  /// Arguments go in start-ok order: client properties table, mechanism, response, locale. Scheme 1
  /// sends a fixed response given as hex, so EncodeValue writes its raw bytes. Every other scheme
  /// gets its response from SaslResponder, built from the user name, password and authorization
  /// identity.
  /// </summary>
  PendingContent BuildStartOk() {
    MethodArguments args = new MethodArguments(10, 11);
    args.AddEntry("client-properties", AmqpConnection2.SerializeTable(this.clientProperties), 16);

    args.AddEntry("mechanism", GetMechanismName(), 12);

    if (authScheme == 1) {
      String anonymousResponse = EncodingHelper.ToHex(EncodingHelper.StringToBytes("ANONYMOUS"));
      args.AddEntry("response", anonymousResponse, 13);
    }
    else {
      SaslResponder responder = new SaslResponder();
      responder.SetMode(8);

      String plainResponse = responder.GetResponse(this.userName, password, authorizationIdentity);

      args.AddEntry("response", plainResponse, 13);
    }

    args.AddEntry("locale", locale, 12);

    return new PendingContent(0, args);
  }

  /// <summary>
  /// Echoes the values negotiated in the tune step: channel-max and heartbeat as 16-bit fields,
  /// frame-max as a 32-bit field.
  /// </summary>
  PendingContent BuildTuneOk() {
    MethodArguments args = new MethodArguments(10, 31);
    args.AddEntry("channel-max", maxChannelCount+"", 3);
    args.AddEntry("frame-max", maxFrameSize+"", 5);
    args.AddEntry("heartbeat", heartbeat+"", 3);

    return new PendingContent(0, args);
  }

  PendingContent BuildConnectionOpen() {
    MethodArguments args = new MethodArguments(10, 40);
    args.AddEntry("virtual-host", virtualHost, 12);

    args.AddReservedEntry(2);

    return new PendingContent(0, args);
  }

  /// <summary>
  /// class-id and method-id name the method that caused the close; Disconnect passes 0 and 0 with
  /// reply code 200.
  /// </summary>
  PendingContent BuildConnectionClose(int replyCode, String replyText, int classId, int methodId) {
    MethodArguments args = new MethodArguments(10, 50);
    args.AddEntry("reply-code", replyCode+"", 3);
    args.AddEntry("reply-text", replyText, 12);
    args.AddEntry("class-id", classId+"", 3);
    args.AddEntry("method-id", methodId+"", 3);

    return new PendingContent(0, args);
  }

  PendingContent BuildConnectionCloseOk() {
    return new PendingContent(0, new MethodArguments(10, 51));
  }

  PendingContent BuildChannelOpen(int channelId) {
    MethodArguments args = new MethodArguments(20, 10);
    args.AddReservedEntry(1);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// The active flag goes out as one octet, 1 or 0.
  /// </summary>
  PendingContent BuildChannelFlow(int channelId, bool active) {
    MethodArguments args = new MethodArguments(20, 20);
    args.AddEntry("active", active ? "1" : "0", 1);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildChannelFlowOk(int channelId, bool active) {
    MethodArguments args = new MethodArguments(20, 21);
    args.AddEntry("active", active ? "1" : "0", 1);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildChannelClose(int channelId, int  replyCode, String replyText, int classId, int methodId) {
    MethodArguments args = new MethodArguments(20, 40);
    args.AddEntry("reply-code", replyCode+"", 3);
    args.AddEntry("reply-text", replyText, 12);
    args.AddEntry("class-id", classId+"", 3);
    args.AddEntry("method-id", methodId+"", 3);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildChannelCloseOk(int channelId) {
    return new PendingContent(channelId, new MethodArguments(20, 41));
  }

  /// <summary>
  /// Bit values: passive 1, durable 2, auto-delete 4, no-wait 16, with 8 left clear. Example:
  /// durable and no-wait give 18, sent as one octet.
  /// </summary>
  PendingContent BuildExchangeDeclare(int channelId, String exchange, String type, bool passiveFlag, bool durableFlag, bool autoDeleteFlag, bool noWaitFlag) {
    int flags = 0;

    bool check = !passiveFlag;
    if (!check) flags++;

    check = !durableFlag;
    if (!check) flags += 2;

    check = !autoDeleteFlag;
    if (!check) flags += 4;

    check = !noWaitFlag;
    if (!check) flags += 16;

    MethodArguments args = new MethodArguments(40, 10);
    args.AddReservedEntry(2);
    args.AddEntry("", exchange, 12);
    args.AddEntry("", type, 12);
    args.AddEntry("", flags+"", 1);
    args.AddEntry("", SerializeTable(messageHeaders), 16);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// Bits: if-unused 1, no-wait 2.
  /// </summary>
  PendingContent BuildExchangeDelete(int channelId, String exchange, bool ifUnusedFlag, bool noWaitFlag) {
    int flags = 0;

    bool check = !ifUnusedFlag;
    if (!check) flags++;

    check = !noWaitFlag;
    if (!check) flags += 2;

    MethodArguments args = new MethodArguments(40, 20);
    args.AddReservedEntry(2);
    args.AddEntry("", exchange, 12);
    args.AddEntry("", flags + "", 1);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// Bits: passive 1, durable 2, exclusive 4, auto-delete 8, no-wait 16; for example, durable plus
  /// auto-delete gives 10.
  /// </summary>
  PendingContent BuildQueueDeclare(int channelId, String queue, bool passiveFlag, bool durableFlag, bool exclusiveFlag, bool autoDeleteFlag, bool noWaitFlag) {
    int flags = 0;

    bool check = !passiveFlag;
    if (!check) flags++;

    check = !durableFlag;
    if (!check) flags += 2;

    check = !exclusiveFlag;
    if (!check) flags += 4;

    check = !autoDeleteFlag;
    if (!check) flags += 8;

    check = !noWaitFlag;
    if (!check) flags += 16;

    MethodArguments args = new MethodArguments(50, 10);
    args.AddReservedEntry(2);
    args.AddEntry("", queue, 12);
    args.AddEntry("", flags+"", 1);
    args.AddEntry("", SerializeTable(messageHeaders), 16);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildQueueBind(int channelId, String queue, String exchange, String routingKey, bool noWaitFlag) {
    MethodArguments args = new MethodArguments(50, 20);
    args.AddReservedEntry(2);
    args.AddEntry("", queue, 12);
    args.AddEntry("", exchange, 12);
    args.AddEntry("", routingKey, 12);
    args.AddEntry("", noWaitFlag ? "1" : "0", 1);
    args.AddEntry("", SerializeTable(messageHeaders), 16);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildQueueUnbind(int channelId, String queue, String exchange, String routingKey) {
    MethodArguments args = new MethodArguments(50, 50);
    args.AddReservedEntry(2);
    args.AddEntry("", queue, 12);
    args.AddEntry("", exchange, 12);
    args.AddEntry("", routingKey, 12);
    args.AddEntry("", SerializeTable(messageHeaders), 16);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildQueuePurge(int channelId, String queue, bool noWaitFlag) {
    MethodArguments args = new MethodArguments(50, 30);
    args.AddReservedEntry(2);
    args.AddEntry("", queue, 12);
    args.AddEntry("", noWaitFlag ? "1" : "0", 1);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// Bits: if-unused 1, if-empty 2, no-wait 4.
  /// </summary>
  PendingContent BuildQueueDelete(int channelId, String queue, bool ifUnusedFlag, bool ifEmptyFlag, bool noWaitFlag) {
    int flags = 0;

    bool check = !ifUnusedFlag;
    if (!check) flags++;

    check = !ifEmptyFlag;
    if (!check) flags += 2;

    check = !noWaitFlag;
    if (!check) flags += 4;

    MethodArguments args = new MethodArguments(50, 40);
    args.AddReservedEntry(2);
    args.AddEntry("", queue, 12);
    args.AddEntry("", flags+"", 1);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildTxSelect(int channelId) {
    return new PendingContent(channelId, new MethodArguments(90, 10));
  }

  PendingContent BuildTxCommit(int channelId) {
    return new PendingContent(channelId, new MethodArguments(90, 20));
  }

  PendingContent BuildTxRollback(int channelId) {
    return new PendingContent(channelId, new MethodArguments(90, 30));
  }

  /// <summary>
  /// Prefetch size is sent as a 32-bit unsigned field, count as a 16-bit unsigned field, and global
  /// as an octet.
  /// </summary>
  PendingContent BuildBasicQos(int channelId, int  size, int  count, bool globalFlag) {
    MethodArguments args = new MethodArguments(60, 10);
    args.AddEntry("", size+"", 6);
    args.AddEntry("", count+"", 4);
    args.AddEntry("", globalFlag ? "1" : "0", 2);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// Bits: no-local 1, no-ack 2, exclusive 4, no-wait 8; for example, no-ack and exclusive give 6.
  /// </summary>
  PendingContent BuildBasicConsume(int channelId, String queue, String tag, bool noLocalFlag, bool noAckFlag, bool exclusiveFlag, bool noWaitFlag) {
    int flags = 0;

    bool check = !noLocalFlag;
    if (!check) flags++;

    check = !noAckFlag;
    if (!check) flags += 2;

    check = !exclusiveFlag;
    if (!check) flags += 4;

    check = !noWaitFlag;
    if (!check) flags += 8;

    MethodArguments args = new MethodArguments(60, 20);
    args.AddReservedEntry(2);
    args.AddEntry("", queue, 12);
    args.AddEntry("", tag, 12);
    args.AddEntry("", flags+"", 2);
    args.AddEntry("", SerializeTable(messageHeaders), 16);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildBasicCancel(int channelId, String tag, bool noWaitFlag) {
    MethodArguments args = new MethodArguments(60, 30);
    args.AddEntry("", tag, 12);
    args.AddEntry("", noWaitFlag ? "1" : "0", 2);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// Bits: mandatory 1, immediate 2.
  /// </summary>
  PendingContent BuildBasicPublish(int channelId, String exchange, String routingKey, bool mandatoryFlag, bool immediateFlag) {
    int flags = 0;

    bool check = !mandatoryFlag;
    if (!check) flags++;

    check = !immediateFlag;
    if (!check) flags += 2;

    MethodArguments args = new MethodArguments(60, 40);
    args.AddReservedEntry(2);
    args.AddEntry("", exchange, 12);
    args.AddEntry("", routingKey, 12);
    args.AddEntry("", flags + "", 2);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// The header bytes come from MessageProperties.Encode, and SerializeFrame writes them as the
  /// frame payload.
  /// </summary>
  PendingContent BuildContentHeader(int channelId, MessageProperties message) {
    PendingContent frame = new PendingContent();
    frame.SetChannelId(channelId);
    frame.SetHeaderBytes(message.Encode());

    return frame;
  }

  PendingContent BuildBasicAck(int channelId, long deliveryTag, bool multipleFlag) {
    MethodArguments args = new MethodArguments(60, 80);
    args.AddEntry("", deliveryTag+"", 7);
    args.AddEntry("", multipleFlag ? "1" : "0", 1);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildBasicReject(int channelId, long deliveryTag, bool requeueFlag) {
    MethodArguments args = new MethodArguments(60, 90);
    args.AddEntry("", deliveryTag+"", 7);
    args.AddEntry("", requeueFlag ? "1" : "0", 1);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// The noAck flag is sent as an octet; the same flag was stored on the channel by PerformAction
  /// for the later ack decision.
  /// </summary>
  PendingContent BuildBasicGet(int channelId, String queue, bool noAckFlag) {
    MethodArguments args = new MethodArguments(60, 70);
    args.AddReservedEntry(2);
    args.AddEntry("", queue, 12);
    args.AddEntry("", noAckFlag ? "1" : "0", 1);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildBasicRecover(int channelId, bool requeueFlag) {
    MethodArguments args = new MethodArguments(60, 110);
    args.AddEntry("", requeueFlag ? "1" : "0", 1);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// Built on the first call with channel 0 and reused afterwards, so the RabbitMQ flag is read
  /// only at that first call.
  /// </summary>
  PendingContent GetHeartbeatFrame() {
    if (heartbeatFrame == null) {
      heartbeatFrame = new PendingContent();
      heartbeatFrame.SetChannelId(0);
      heartbeatFrame.SetHeartbeat(rabbitMqCompatible);
    }

    return heartbeatFrame;
  }

  /// <summary>
  /// Bits: multiple 1, requeue 2; for example, requeue without multiple gives 2.
  /// </summary>
  PendingContent BuildBasicNack(int channelId, long deliveryTag, bool multipleFlag, bool requeueFlag) {
    int flags = 0;

    bool check = !multipleFlag;
    if (!check) flags++;

    check = !requeueFlag;
    if (!check) flags += 2;

    MethodArguments args = new MethodArguments(60, 120);
    args.AddEntry("", deliveryTag+"", 7);
    args.AddEntry("", flags+"", 1);

    return new PendingContent(channelId, args);
  }

  PendingContent BuildConfirmSelect(int channelId, bool noWaitFlag) {
    MethodArguments args = new MethodArguments(85, 10);
    args.AddEntry("", noWaitFlag ? "1" : "0", 1);

    return new PendingContent(channelId, args);
  }

  /// <summary>
  /// Schemes outside 0 to 2 give an empty name.
  /// </summary>
  private String GetMechanismName() {
    switch (authScheme) {
      case 0: 
        return ("NONE");
      case 1: 
        return ("ANONYMOUS");
      case 2: 
        return ("PLAIN");
    }

    return "";
  }

  /// <summary>
  /// Maps the class and method ids from a close frame to the public method name used in error text.
  /// Class 10 and class 85 give one name whatever the method id, and unknown pairs give Unknown
  /// method.
  /// </summary>
  private String GetMethodName(int classId, int methodId) {
    int value = classId;
    switch (value) {

      case 10:
        return "Connect";
      case 20: 
        value = methodId;
        switch (value) {
    	case 10: 
          return "CreateChannel";
        case 40: 
          return "CloseChannel";
        case 20: 
          return "SetChannelActive";
        }
        break;
      case 40: 
        value = methodId;
        switch (value) {
        case 10: 
          return "DeclareExchange";
        case 20: 
          return "DeleteExchange";
        }
        break;
      case 50:
        value = methodId;
        switch (value) {
        case 10:
          return "DeclareQueue";
        case 20:
          return "BindQueue";
        case 50:
          return "UnbindQueue";
        case 30:
          return "PurgeQueue";
        case 40:
          return "DeleteQueue";
        }
        break;
      case 60:
        value = methodId;
        switch (value) {
        case 20:
          return "Consume";
        case 30:
          return "CancelConsume";
        case 70:
          return "FetchMessage";
        case 40:
          return "PublishMessage";
        case 10:
          return "SetQos";
        case 110:
          return "Recover";
        case 80:
          return "Ack";
        case 90:
          return "Reject";
        case 120:
          return "Nack";
        }
        break;
      case 90: 
        value = methodId;
        switch (value) {
        case 10: 
          return "EnableTransactionMode";
        case 20: 
          return "CommitTransaction";
        case 30: 
          return "RollbackTransaction";
        }
        break;
      case 85: 
        return "EnablePublishConfirms";
    }

    return "Unknown method";
  }

  /// <summary>
  /// Names used in frame logs and in unexpected-frame errors; any unlisted method or frame gives
  /// UNKNOWN TYPE.
  /// </summary>
  private String DescribeFrame(PendingContent frame) {
    MethodArguments args;

    bool check = !frame.IsMethodFrame();
    if (!check) {
      args = frame.GetMethod();
      int value = args.GetClassId();

      switch (value) {
          case 10: 
            value = args.GetMethodId();
            switch (value) {
              case 10: 
                return "CONNECTION.START";
              case 11: 
                return "CONNECTION.START-OK";
              case 20: 
                return "CONNECTION.SECURE";
              case 21: 
                return "CONNECTION.SECURE-OK";
              case 30: 
                return "CONNECTION.TUNE";
              case 31: 
                return "CONNECTION.TUNE-OK";
              case 40: 
                return "CONNECTION.OPEN";
              case 41: 
                return "CONNECTION.OPEN-OK";
              case 50: 
                return "CONNECTION.CLOSE";
              case 51: 
                return "CONNECTION.CLOSE-OK";
            }
            break;
        case 20: 
            value = args.GetMethodId();
            switch (value) {
              case 10: 
                return "CHANNEL.OPEN";
              case 11: 
                return "CHANNEL.OPEN-OK";
              case 40: 
                return "CHANNEL.CLOSE";
              case 41: 
                return "CHANNEL.CLOSE-OK";
              case 20: 
                return "CHANNEL.FLOW";
              case 21: 
                return "CHANNEL.FLOW-OK";
            }
            break;
          case 50: 
            value = args.GetMethodId();
            switch (value) {
              case 10: 
                return "QUEUE.DECLARE";
              case 11: 
                return "QUEUE.DECLARE-OK";
              case 20: 
                return "QUEUE.BIND";
              case 21: 
                return "QUEUE.BIND-OK";
              case 50: 
                return "QUEUE.UNBIND";
              case 51: 
                return "QUEUE.UNBIND-OK";
              case 30: 
                return "QUEUE.PURGE";
              case 31: 
                return "QUEUE.PURGE-OK";
              case 40: 
                return "QUEUE.DELETE";
              case 41: 
                return "QUEUE.DELETE-OK";
            }
            break;
          case 40: 
            value = args.GetMethodId();
            switch (value) {
              case 10: 
                return "EXCHANGE.DECLARE";
              case 11: 
                return "EXCHANGE.DECLARE-OK";
              case 20: 
                return "EXCHANGE.DELETE";
              case 21: 
                return "EXCHANGE.DELETE-OK";
            }
            break;
		case 90:
            value = args.GetMethodId();
            switch (value) {
            case 10:
                return "TX.SELECT";
            case 11:
                return "TX.SELECT-OK";
            case 20:
                return "TX.COMMIT";
            case 21:
                return "TX.COMMIT-OK";
            case 30:
                return "TX.ROLLBACK";
            case 31:
                return "TX.ROLLBACK-OK";
            }
            break;
          case 60: 
            value = args.GetMethodId();
            switch (value) {
              case 10:
                return "BASIC.QOS";
              case 11:
                return "BASIC.QOS-OK";
              case 20:
                return "BASIC.CONSUME";
              case 21:
                return "BASIC.CONSUME-OK";
              case 30:
                return "BASIC.CANCEL";
              case 31:
                return "BASIC.CANCEL-OK";
              case 40:
                return "BASIC.PUBLISH";
              case 50:
                return "BASIC.RETURN";
              case 60:
                return "BASIC.DELIVER";
              case 70:
                return "BASIC.GET";
              case 71:
                return "BASIC.GET-OK";
              case 72:
                return "BASIC.GET-EMPTY";
              case 80:
                return "BASIC.ACK";
              case 90:
                return "BASIC.REJECT";
              case 120:
                return "BASIC.NACK";
              case 110:
                return "BASIC.RECOVER";
              case 111:
                return "BASIC.RECOVER-OK";
            }
            break;
          case 85: 
            {
              value = args.GetMethodId();
              switch (value) 
              {
                case 10:
                  return "CONFIRM.SELECT";
                case 11:
                  return "CONFIRM.SELECT-OK";
              }
            }
            break;
      }
    }

    else {
      check = !frame.IsBodyFrame();
      if (!check) {
        return "CONTENT BODY";
      }

      check = !frame.IsHeaderFrame();
      if (!check) {
        return "CONTENT HEADER";
      }

      check = !frame.IsHeartbeat();
      if (!check) {
        return "HEARTBEAT";
      }
    }

    return "UNKNOWN TYPE";
  }

  /// <summary>
  /// Linear search by name, returning null when absent; RequireChannel turns that null into a 202
  /// error.
  /// </summary>
  private Channel FindChannel(String name) {
    int index;
    for (index = 0; index < channels.GetCount(); index++) {
      Channel channel = (Channel) channels.GetItem(index);
      bool check = !channel.GetChannelName().Equals(name);

      if (!check) return channel;
    }

    return null;
  }

  private Channel FindChannelById(int  channelId) {
    int index;
    for (index = 0; index < channels.GetCount(); index++) {
      Channel channel = (Channel) channels.GetItem(index);
      bool check = !(channel.GetChannelId() == channelId);

      if (!check) return channel;
    }

    return null;
  }

  /// <summary>
  /// A message is selected when it is on the given channel and its tag equals deliveryTag, or, with
  /// multipleFlag, when its tag is lower; &amp;&amp; binds tighter than || here. Example: pending
  /// tags 3, 4 and 5 on one channel, with an ack for 4 and multiple set, select 3 and 4.
  /// </summary>
  private NativeList FindConfirmedMessages(NativeList messages, int channelId, long deliveryTag, bool multipleFlag) {
    NativeList result = new NativeList();
    int index;

    for (index = 0; index < messages.GetCount(); index++) {
      MessageProperties message = (MessageProperties) messages.GetItem(index);
      bool check = message.ChannelId() != channelId || message.DeliveryTag() != deliveryTag && (!multipleFlag || !(message.DeliveryTag() < deliveryTag));
      if (!check) result.Add(message);
    }

    return result;
  }

  /// <summary>
  /// Inverse of GetTypeCode; these names are what SerializeTable writes and DecodeValue reports.
  /// </summary>
  private static String GetTypeName(int typeCode) 
  {
    switch (typeCode) {
      case 0: 
        return "boolean";
      case 1: 
        return "byte";
      case 2: 
        return "ubyte";
      case 3: 
        return "short";
      case 4: 
        return "ushort";
      case 5: 
        return "int";
      case 6: 
        return "uint";
      case 7: 
        return "long";
      case 8: 
        return "ulong";
      case 9: 
        return "float";
      case 10: 
        return "double";
      case 11: 
        return "decimal";
      case 12: 
        return "sstring";
      case 13: 
        return "string";
      case 14: 
        return "array";
      case 15: 
        return "timestamp";
      case 16: 
        return "table";
      case 17: 
        return "null";
      default: 
        throw new AmqpException(202, "Unsupported value type \'" + typeCode + "\'.");
    }
  }

  /// <summary>
  /// Names are matched case-sensitively; an unknown name throws 202, which makes ParseJsonTable
  /// fail.
  /// </summary>
  private static int GetTypeCode(String typeName) {
    bool check = !typeName.Equals("boolean");
    if (!check) return 0;

    check = !typeName.Equals("byte");
    if (!check) return 1;

    check = !typeName.Equals("ubyte");
    if (!check) return 2;

    check = !typeName.Equals("short");
    if (!check) return 3;

    check = !typeName.Equals("ushort");
    if (!check) return 4;

    check = !typeName.Equals("int");
    if (!check) return 5;

    check = !typeName.Equals("uint");
    if (!check) return 6;

    check = !typeName.Equals("long");
    if (!check) return 7;

    check = !typeName.Equals("ulong");
    if (!check) return 8;

    check = !typeName.Equals("float");
    if (!check) return 9;

    check = !typeName.Equals("double");
    if (!check) return 10;

    check = !typeName.Equals("decimal");
    if (!check) return 11;

    check = !typeName.Equals("sstring");
    if (!check) return 12;

    check = !typeName.Equals("string");
    if (!check) return 13;

    check = !typeName.Equals("array");
    if (!check) return 14;

    check = !typeName.Equals("timestamp");
    if (!check) return 15;

    check = !typeName.Equals("table");
    if (!check) return 16;

    check = !typeName.Equals("null");
    if (!check) return 17;

    throw new AmqpException(202, "Unsupported value type name \'" + typeName + "\'.");
  }

  int nextChannelId = 1;

  /// <summary>
  /// Returns the first free id from nextChannelId onward without stepping past it; the next call
  /// moves on, because the channel has been added by then. Ids cycle through 1 to 65534: from 65534
  /// the step gives 0, which is bumped to 1. If the search comes back to its starting id, every id
  /// is taken and 601 is thrown.
  /// </summary>
  private int NextChannelId() {
    int first = nextChannelId;
    bool check;

    do {
      check = !(FindChannelById(nextChannelId) == null);
      if (!check) return nextChannelId;

      nextChannelId = (nextChannelId + 1) % 65535;

      check = !(nextChannelId == 0);
      if (!check) nextChannelId++;

      check = !(nextChannelId == first);
    } while (check);

    throw new AmqpException(601, "The maximum number of channels has been reached.");
  }

  private static String UnquoteJson(String text) {
    int start = 0;
    int end = text.Length;

    bool check = !(start < end && text[start] == '"') || !(text[end - 1] == '"');
    if (!check) {
      start++;
      end--;
    } else {
      return text;
    }

    check = end - start >= 1;
    if (!check) return "";

    // Without any backslash, the inner text is returned as a slice.
    int slash = text.IndexOf('\\', start);
    check = slash >= 0;

    if (!check) return EncodingHelper.Slice(text, start, end);
    StringAccumulator result = new StringAccumulator();

    while (slash >= 0) {
      check = start >= slash;
      if (!check) result.Append(EncodingHelper.Slice(text, start, slash));

      slash++;
      start = slash + 1;

      check = slash < end;
      if (!check) {
        result.Append('\\');
        break;
      }

      char escaped = text[slash];

      switch (escaped) {
        case '\"':
        case '/':
        case '\\':
          result.Append(escaped);
          break;
        case 'b':
          result.Append('\u0008');
          break;
        case 'f':
          result.Append('\u000C');
          break;
        case 'n':
          result.Append('\n');
          break;
        case 'r':
          result.Append('\r');
          break;
        case 't':
          result.Append('\t');
          break;
        case 'u':
          check = slash + 4 >= end;
          if (!check) {
            byte [] hex = new byte [2];
            hex[0] = (byte) (Int32.Parse(EncodingHelper.Slice(text, slash + 1, slash + 3), System.Globalization.NumberStyles.HexNumber) & 0xFF);
            hex[1] = (byte) (Int32.Parse(EncodingHelper.Slice(text, slash + 3, slash + 5), System.Globalization.NumberStyles.HexNumber) & 0xFF);
            result.Append((char) ((((hex[0] & 0xFF) << 8) | (hex[1] & 0xFF))));
            start += 4;
          }
          else {
            result.Append('\\');
            result.Append(escaped);
          }
          break;

        default:
          result.Append('\\');
          result.Append(escaped);
          break;
      }

      slash = text.IndexOf('\\', start);
    }

    check = start >= end;
    if (!check) result.Append(EncodingHelper.Slice(text, start, end));

    return result.GetText();
  }

  /// <summary>
  /// Returns null until the buffer holds a complete frame: 7 header bytes, the payload and the end
  /// byte. Example: a 12-byte method payload needs 20 bytes. The byte after the payload must be
  /// 206, or the data is rejected. On success the consumed bytes and the end byte are removed, so
  /// the caller's loop moves on to the next frame.
  /// </summary>
  public PendingContent ReadFrame(ByteStream buffer) {
    PendingContent frame;
    ByteBuffer reader;
    int frameType;

    bool check = buffer.GetLength() >= 7;
    if (!check) return null;

    frame = new PendingContent();
    reader = new ByteBuffer(buffer.ToBytes());
    frameType = reader.ReadByte();

    // Type 1 is a method, 2 a content header and 3 a content body; 4 and 8 are also accepted, and
    // any other type throws 600.
    check = frameType==1 || frameType==2 || frameType==3 || frameType==4 || frameType==8;

    if (!check) throw new AmqpException(600, "Unrecognized frame type \'"+frameType+"\'.");

    frame.SetChannelId(reader.ReadInt16() & 0xFFFF);
    frame.SetPayloadSize(reader.ReadInt32());

    // The comparison is strictly greater because the end byte must also be present.
    check = reader.GetRemaining() > frame.GetPayloadSize();
    if (!check) return null;

    check = reader.GetByte(reader.Position + frame.GetPayloadSize()) == 206;
    if (!check) throw new AmqpException(600, "Malformed data received.");

    check = !(frameType == 1);
    if (!check) {
      frame.SetMethod(this.ParseMethodArguments(reader.ReadBytes(frame.GetPayloadSize())));
    }

    check = !(frameType == 2);
    if (!check) {
      frame.SetHeaderBytes(reader.ReadBytes(frame.GetPayloadSize()));
    }

    check = !(frameType == 3);
    if (!check) {
      frame.SetBodyBytes(reader.ReadBytes(frame.GetPayloadSize()));
    }

    // Types 4 and 8 carry no method, header or body. The raw type is stored as the frame type so
    // that the frame can be recognised as a heartbeat later.
    check = frameType != 8 && !(frameType == 4);
    if (!check) {
      frame.SetFrameType(frameType);
    }

    buffer.Remove(0, reader.Position + 1);

    return frame;
  }

  /// <summary>
  /// Reads the class and method ids, then the arguments of the incoming methods this client
  /// handles, in wire order; other methods keep an empty argument list. The entry indexes used by
  /// ProcessFrame and ProcessChannelFrame are the order of these reads.
  /// </summary>
  private MethodArguments ParseMethodArguments(byte [] data) {
    ByteBuffer reader = new ByteBuffer(data);
    int classId = reader.ReadInt16() & 0xFFFF;
    int methodId = reader.ReadInt16() & 0xFFFF;
    MethodArguments args = new MethodArguments(classId, methodId);

    if (reader.GetRemaining() == 0) return args;

    int bits;
    int value = args.GetClassId();

    switch (value) {
      case 10: 
        value = args.GetMethodId();
        switch (value) {
          case 10: 
            this.ReadArgument(args, "version-major", 2, reader);
            this.ReadArgument(args, "version-minor", 2, reader);
            this.ReadArgument(args, "server-props", 16, reader);
            this.ReadArgument(args, "mechanisms", 13, reader);
            this.ReadArgument(args, "locales", 13, reader);
            break;
          case 30: 
            this.ReadArgument(args, "channel-max", 4, reader);
            this.ReadArgument(args, "frame-max", 6, reader);
            this.ReadArgument(args, "heartbeat", 4, reader);
            break;
          case 41: 
            // open-ok's single reserved byte is read and dropped.
            reader.ReadByte();
            break;
          case 50: 
            this.ReadArgument(args, "reply-code", 4, reader);
            this.ReadArgument(args, "reply-text", 12, reader);
            this.ReadArgument(args, "class-id", 4, reader);
            this.ReadArgument(args, "method-id", 4, reader);
            break;
        }
        break;
      case 20: 
        value = args.GetMethodId();
        switch (value) {
          case 40: 
            this.ReadArgument(args, "reply-code", 4, reader);
            this.ReadArgument(args, "reply-text", 12, reader);
            this.ReadArgument(args, "class-id", 4, reader);
            this.ReadArgument(args, "method-id", 4, reader);
            break;
          case 20:
            this.ReadArgument(args, "active", 0, reader);
            break;
          case 21:
            this.ReadArgument(args, "active", 0, reader);
            break;
        }
        break;
      case 50: 
        value = args.GetMethodId();
        switch (value) {
          case 11: 
            this.ReadArgument(args, "queue-name", 12, reader);
            this.ReadArgument(args, "message-count", 6, reader);
            this.ReadArgument(args, "consumer-count", 6, reader);
            break;
          case 31: 
            this.ReadArgument(args, "message-count", 6, reader);
            break;
          case 41: 
            this.ReadArgument(args, "message-count", 6, reader);
            break;
        }
        break;
      case 60: 
        value = args.GetMethodId();
        switch (value) {
          case 21: 
            this.ReadArgument(args, "consumer-tag", 12, reader);
            break;
          case 31: 
            this.ReadArgument(args, "consumer-tag", 12, reader);
            break;
          case 60: 
            this.ReadArgument(args, "consumer-tag", 12, reader);
            this.ReadArgument(args, "delivery-tag", 7, reader);
            this.ReadArgument(args, "redelivered", 0, reader);
            this.ReadArgument(args, "exchange", 12, reader);
            this.ReadArgument(args, "routing-key", 12, reader);
            break;
          case 71: 
            this.ReadArgument(args, "delivery-tag", 7, reader);
            this.ReadArgument(args, "redelivered", 0, reader);
            this.ReadArgument(args, "exchange", 12, reader);
            this.ReadArgument(args, "routing-key", 12, reader);
            this.ReadArgument(args, "message-count", 6, reader);
            break;
          case 50: 
            this.ReadArgument(args, "reply-code", 4, reader);
            this.ReadArgument(args, "reply-text", 12, reader);
            this.ReadArgument(args, "exchange", 12, reader);
            this.ReadArgument(args, "routing-key", 12, reader);
            break;
          case 80: 
            this.ReadArgument(args, "delivery-tag", 7, reader);
            this.ReadArgument(args, "multiple", 0, reader);
            break;
          case 120: 
            this.ReadArgument(args, "delivery-tag", 7, reader);
            // nack packs multiple into bit 0 and requeue into bit 1 of one octet; for example, 3
            // sets both.
            bits = reader.ReadByte();
            args.AddEntry("multiple", (bits & 1) == 1 ? "true" : "false", 0);
            args.AddEntry("requeue", (bits & 2) == 2 ? "true" : "false", 0);
            break;
      }
        break;
    }
  
    return args;
  }

  /// <summary>
  /// Type codes match GetTypeName: 0 bit (the lowest bit of an octet), 2 unsigned octet, 4 unsigned
  /// 16-bit, 6 unsigned 32-bit, 7 64-bit, 12 short string, 13 long string, and 16 table, decoded to
  /// JSON by DecodeTable. Unsigned values are masked, so a 32-bit 0xFFFFFFFF gives 4294967295.
  /// </summary>
  private void ReadArgument(MethodArguments args, String name, int type, ByteBuffer reader) {
    int length;
    bool check = !(2 == type);

    if (!check) {
      args.AddEntry(name, (reader.ReadByte() & 0xFF)+"", type);
    } else {
      check = !(4 == type);
      if (!check) {
        args.AddEntry(name, (reader.ReadInt16() & 0xFFFF)+"", type);
      } else {
        check = !(6 == type);
        if (!check) {
          args.AddEntry(name, (reader.ReadInt32() & 0xFFFFFFFFL)+"", type);
        } else {
          check = !(12 == type);
          if (!check) {
            args.AddEntry(name, this.ReadShortString(reader), type);
          } else {
            check = !(13 == type);
            if (!check) {
              args.AddEntry(name, reader.ReadLongString(), type);
            } else {
              check = !(16 == type);
              if (!check) {
                length = reader.ReadInt32();
                args.AddEntry(name, this.DecodeTable(reader.ReadBytes(length)), type);
              } else {
                check = !(7 == type);
                if (!check) {
                  args.AddEntry(name, reader.ReadInt64()+"", type);
                } else {
                  check = !(0 == type);
                  if (!check) {
                    args.AddEntry(name, (byte) (reader.ReadByte() & 0x01) == 1 ? "true" : "false", type);
                  } else {
                    throw new AmqpException("Unsupported argument type.");
}  }  }  }  }  }  }  }
  }

  /// <summary>
  /// One length byte (0 to 255) followed by that many Latin-1 bytes.
  /// </summary>
  private String ReadShortString(ByteBuffer reader) {
    int length = reader.ReadByte() & 0xFF;
    return EncodingHelper.Latin1BytesToString(reader.ReadBytes(length));
  }

// AMQP header that signals to the server that we're initiating a connection
  private static byte [] protocolHeader = new byte [] {65, 77, 81, 80, 0, 0, 9, 1};
  /// <summary>
  /// The index is the type code and the entry is its tag byte. This table and the standard one
  /// below differ at several type codes, so the same value can be tagged differently depending on
  /// RabbitMQCompatible.
  /// </summary>
  private static char [] rabbitTypeCodes = new char [] {'t', 'b', 'B', 's', 'u', 'I', 'i', 'l', ' ', 'f', 'd', 'D', ' ', 'S', 'A', 'T', 'F', 'V'};
  /// <summary>
  /// Selected when RabbitMQCompatible is false; Reset switches back to the RabbitMQ table.
  /// </summary>
  private static char [] standardTypeCodes = {'t', 'b', 'B', 'U', 'u', 'I', 'i', 'L', 'l', 'f', 'd', 'D', 's', 'S', 'A', 'T', 'F', 'V'};
}
}
