/*
 * Implements the client side of an AMQP 1.0 connection on top of the transport in ConnectionBase.
 * Public calls check their arguments, store them in the pending fields and run PerformAction,
 * which sends frames under syncRoot and then blocks in WaitStep until the receive path moves a
 * state value forward. Received bytes go through ProcessReceivedBytes, which checks the 8-byte
 * protocol headers and then cuts frames for HandleFrame, HandleSessionFrame and HandleLinkFrame in
 * turn. Listener events raised on a thread other than the one waiting in an action are queued in
 * callbackCommand and fired by ServiceTick on the waiting thread.
 */
using System;

namespace Iot.Messaging
{
/**
 * The class encapsulating the protocol and AMQP framing.
 * Parses and handles AMQP packets.
 */
    internal sealed class AmqpConnection : ConnectionBase
{
	//The AMQP class
	private IConnectionListener listener = null;
	
	/// <summary>
	/// Credentials go into the SASL init only when saslMode is neither 0 nor 1; with mode 1 the
	/// anonymous response ignores them.
	/// </summary>
	private string username = "";
	private string password = "";
	private string authorizationIdentity = "";
	/// <summary>
	/// LogAt drops any message whose level is above this value. LogFrame needs it at 3 or more, so
	/// frame dumps appear only at the most verbose setting.
	/// </summary>
	private int logLevel = 1;  //defaults for credentials, LogLevel
	/// <summary>
	/// Moved forward by every frame HandleFrame receives. DoEvents closes the connection and throws
	/// once the clock passes it while idleTimeout is above zero.
	/// </summary>
	private long idleDeadline = 0;
	/// <summary>
	/// Moved forward by SendFrame after each outgoing frame. When the peer asked for an idle
	/// timeout, DoEvents sends an empty frame once this time is reached.
	/// </summary>
	private long keepAliveDeadline = 0;

	/// <summary>
	/// When this is still empty as BuildOpen runs, it is filled from GenerateContainerId and kept
	/// for later opens.
	/// </summary>
	private string containerId = "";
	/// <summary>
	/// The constructor calls Reset, which overwrites this initializer, so the working default is
	/// 0x7FFFFFFF.
	/// </summary>
	private long maxFrameSize = 0xFFFFFFFFL;
	/// <summary>
	/// Stays at -1 until the peer's open arrives. Then it holds the smaller of the two sides'
	/// limits, and NextTransferFrame sizes payload chunks from it.
	/// </summary>
	private long negotiatedFrameSize = -1;
	/// <summary>
	/// Sent as handle-max in every begin frame this connection builds.
	/// </summary>
	private long maxLinkHandles = 0xFFFFFFFFL;
	private int maxSessionCount = 0xFFFF;
	/// <summary>
	/// Stays at -1 until the peer's open arrives. Then it holds the smaller of the peer's
	/// channel-max and maxSessionCount, and BeginSession compares the session count against it.
	/// </summary>
	private int channelMax = -1;
	/// <summary>
	/// 0 skips SASL and sends the plain AMQP header. 1 selects the ANONYMOUS mechanism, and any
	/// other value selects PLAIN with the credentials.
	/// </summary>
	private int saslMode = 1;
	/// <summary>
	/// In seconds. BuildOpen sends it in milliseconds, and 0 turns off the local idle check in
	/// DoEvents and HandleFrame.
	/// </summary>
	private int idleTimeout = 15;
	/// <summary>
	/// The peer's idle timeout from its open frame, in milliseconds. It stays -1 until then, and
	/// only a value above zero turns on keep-alive frames.
	/// </summary>
	private long remoteIdleTimeout = -1;
	/// <summary>
	/// Connection state machine, where -1 means down and 9 means open. Connect sets 0, then 14
	/// after sending the SASL header or 2 after sending the AMQP header. Received frames move it
	/// 14→15→17→2, and the peer's AMQP header moves it 2→3. Sending open sets 7, and the peer's
	/// open sets 9. Disconnect sets 11, and the peer's close sets 13.
	/// </summary>
	private int state = -1;
	/// <summary>
	/// The channel NextChannel tries first. It is not advanced after a channel is handed out, so
	/// the next search starts from the same number.
	/// </summary>
	private int nextChannel = 0;
	/// <summary>
	/// In seconds. ReceiveMessage waits this long for a transfer before draining the link, and 0
	/// means it waits with no deadline.
	/// </summary>
	private int fetchTimeout = 60;
	/// <summary>
	/// Copied into each new receiver link. With 1, the link starts with zero credit and messages
	/// come only through ReceiveMessage. With 0, HandleLinkFrame refills credit by itself.
	/// </summary>
	private int receiveMode = 0;
	private long nextHandle = 0;
	/// <summary>
	/// True while the next 8 received bytes must be a protocol header rather than a frame. It is
	/// set when connecting and again after a successful SASL outcome.
	/// </summary>
	private bool expectingHeader = false;
	/// <summary>
	/// Read only when the modified-annotations setting is queried, to choose how the annotations
	/// are rendered.
	/// </summary>
	private bool simplifiedJson = true;
	/// <summary>
	/// When true, SendMessage stamps a new GUID message id on currentMessage before copying it, so
	/// the template keeps the last id.
	/// </summary>
	private bool autoMessageId = false;

	/// <summary>
	/// Arguments of the public call being run. They are written just before PerformAction, which
	/// reads them back by name under the lock.
	/// </summary>
	private string pendingSession = "";
	private string pendingLink = "";
	private string pendingAddress = "";

	/// <summary>
	/// Templates that each new session or link copies at creation. Configuration settings change
	/// them, which affects only sessions and links created afterwards.
	/// </summary>
	private MessageSegment sessionDefaults = new MessageSegment();
	private LinkState linkDefaults = new LinkState();
	/// <summary>
	/// Shared scratch outcome. It is filled or reset around each MessageIn and MessageOutcome
	/// event, so the Reject and Modified settings read and write it while the listener runs.
	/// </summary>
	private DeliveryOutcome outcome = new DeliveryOutcome();
	/// <summary>
	/// Holds received bytes until a whole header or frame is present. The tail of a partial frame
	/// stays here for the next call.
	/// </summary>
	private ByteStream receiveBuffer = new ByteStream();
	/// <summary>
	/// The unsent rest of a frame after a send that would block part way. SendFrame and
	/// OnReadyToSend flush it before anything new goes out, which keeps the byte order.
	/// </summary>
	private ByteStream pendingBytes = new ByteStream();
	/// <summary>
	/// Sent messages whose settlement has not been seen yet. SendBlocking waits until a disposition
	/// removes its message from this list.
	/// </summary>
	private NativeList outgoingMessages = new NativeList();
	/// <summary>
	/// Deliveries still being assembled from transfer frames. They are matched by the delivery id
	/// of their first frame.
	/// </summary>
	private NativeList incomingMessages = new NativeList();
	/// <summary>
	/// Every link across all sessions, in the order they were attached. The link indexes passed to
	/// the listener are positions in this list.
	/// </summary>
	private NativeList links = new NativeList();
	private NativeList sessions = new NativeList();

	/// <summary>
	/// The last fully received message. It is set before MessageIn fires, so the handler can read
	/// it.
	/// </summary>
	private DataMessage incomingMessage = null;
	/// <summary>
	/// Template for outgoing messages. SendMessage copies it, so the caller may change or reuse it
	/// right after the call.
	/// </summary>
	private DataMessage currentMessage = null;
	
	/// <summary>
	/// The two protocol headers this side sends. ProcessReceivedBytes compares the first 8 bytes
	/// from the peer against each of them.
	/// </summary>
	private static byte[] SaslHeader = new byte[]{65,77,81,80,3,1,0,0};
	private static byte[] AmqpHeader = new byte[]{65,77,81,80,0,1,0,0};
	
	/// <summary>
	/// Holds listener events queued by a reader thread until the waiting thread dispatches them in
	/// ServiceTick.
	/// </summary>
	private ChannelCommand callbackCommand = null;

	 /// <summary>
	 /// knownBase becomes the listener only if it implements IConnectionListener; otherwise every
	 /// event is dropped. Reset runs before callbackCommand is created, and Reset does not use it.
	 /// </summary>
	 public AmqpConnection(System.Object knownBase, System.Object managedBase):base(knownBase, managedBase)
	{
		if (knownBase is IConnectionListener)
			listener = (IConnectionListener) knownBase;
		Reset();
		callbackCommand = new ChannelCommand(this);
}
	/**
	 * Returns true if the remote endpoint is connected, false otherwise.
	 */
	public bool IsConnected()
	{
		// Both conditions must hold, so the connection counts as connected only after the open
		// exchange finishes on a live transport.
		return state == 9 && IsTransportConnected();
	}
	
	/**
	 * If true, connects to the provided AMQPHost and initializes the AMQP connection. If false,
	 * disconnects from the remote host and terminates the AMQP connection.
	 */
	public void SetConnected(bool connect)
	{
		// Passing true always calls Connect, which throws when already connected. Passing false
		// disconnects only when connected and is otherwise a no-op.
		if (connect)
			Connect(GetRemoteHost(), GetRemotePort());
		else if (IsConnected())
			this.Disconnect();
	}
	
	public string GetContainerId()
	{
		return containerId;
	}
	
	public void SetContainerId(string value)
	{
		containerId = value;
	}
	
	/**
	 * The most recently received message.
	 */
	public DataMessage GetIncomingMessage()
	{
		return incomingMessage;
	}

	/**
	 * The message that will be sent next.
	 */
	public DataMessage GetCurrentMessage()
	{
		return currentMessage;
	}

	public void SetCurrentMessage(DataMessage value)
	{
		currentMessage = value;
	}
	
	/**
	 * The collection of incoming messages being received.
	 */
	public NativeList GetIncomingMessages()
	{
		return incomingMessages;
	}
	
	/**
	 * The collection of links.
	 */
	public NativeList GetLinks()
	{
		return links;
	}
	
	
	/**
	 * The maximum size of an AMQP frame, in bytes.
	 */
	public long GetMaxFrameSize()
	{
		return maxFrameSize;
	}
	
	public void SetMaxFrameSize(long value)
	{
		maxFrameSize = value;
	}
	
	/**
	 * The maximum number of link handles per session.
	 */
	public long GetMaxLinkHandles()
	{
		return maxLinkHandles;
	}
	
	public void SetMaxLinkHandles(long value)
	{
		maxLinkHandles = value;
	}

	/**
	 * The maximum number of sessions that can be active on the connection.
	 */
	public int GetMaxSessionCount()
	{
		return maxSessionCount;
	}
	
	public void SetMaxSessionCount(int value)
	{
		maxSessionCount = value;
	}
		
	/**
	 * The way that user credentials will be passed to the AMQP peer when
	 * using the SASL authentication mechanism.
	 */
	public int GetSaslMode()
	{
		return saslMode;
	}
	
	public void SetSaslMode(int value)
	{
		saslMode = value;
	}

	/**
	 * The password to be used for authentication.
	 */
	public string GetPassword()
	{
		return password;
	}

	public void SetPassword(string value)
	{
		password = value;
	}
		
	/**
	 * The user identity to be used for authentication.
	 *
	 * This value is ignored if the SASLAuthScheme is saAnonymous.
	 */
	public string GetUsername()
	{
		return username;
	}

	public void SetUsername(string value)
	{
		username = value;
	}

	/**
	 * A collection of the currently active sessions.
	 */
	public NativeList GetSessions()
	{
		return sessions;
	}

	/**
	 * A collection of outgoing messages being sent over AMQP.
	 */
	public NativeList GetOutgoingMessages()
	{
		return outgoingMessages;
	}
		 
	/**
	 * The maximum amount of information logged when calling the Log event.
	 */
	public int GetLogLevel()
	{
		return logLevel;
	}

	public void SetLogLevel(int value)
	{
		logLevel = value;
	}
	
	/**
	 * The amount of time in seconds before reporting an idle timeout.
	 *
	 * To deactivate idle timeout, set IdleTimeout to zero.
	 */
	public int GetIdleTimeout()
	{
		return idleTimeout;
	}

	public void SetIdleTimeout(int value)
	{
		idleTimeout = value;
	}

	public int GetFetchTimeout()
	{
		return fetchTimeout;
	}
	
	public void SetFetchTimeout(int value)
	{
		fetchTimeout = value;
	}

	public int GetReceiveMode()
	{
		return receiveMode;
	}
	
	public void SetReceiveMode(int value)
	{
		receiveMode = value;
	}
	
	public void SetSimplifiedJsonFormat(bool value)
	{
		simplifiedJson = value;
	}

	public bool IsSimplifiedJsonFormat()
	{
		return simplifiedJson;
	}
	
	/**
	 * Returns or sets the value of the specified setting.
	 */
	protected internal override string HandleConfigSetting(FrameReader setting)
	{
		LinkState link;
		// Each branch returns the current value as text when the setting is a query, and otherwise
		// parses and stores the new value, ending at the final return of an empty string. Names
		// not matched here go to the base handler. Setting ProtocolVersion is accepted and
		// ignored.
		if (setting.IsNamed("ProtocolVersion"))
		{
			if (setting.IsQuery())
			{
				return "1.0";
			}
		}
		else if (setting.IsNamed("LogLevel"))
		{
			if (setting.IsQuery())
			{
				return GetLogLevel() + "";
			}
			
			SetLogLevel(setting.GetInt());
		}
		else if (setting.IsNamed("MaxMessageSize"))
		{
			if (setting.IsQuery())
			{
				return linkDefaults.GetMaxMessageSize() + "";
			}
			
			linkDefaults.SetMaxMessageSize(setting.GetLong());
		}
		else if (setting.IsNamed("MaxFrameSize"))
		{
			if (setting.IsQuery())
			{
				return GetMaxFrameSize() + "";
			}
			
			// The mask keeps the value within 31 bits, so 0xFFFFFFFF is stored as 0x7FFFFFFF.
			SetMaxFrameSize(setting.GetLong() & 0x7FFFFFFFL);
		}
		else if (setting.IsNamed("MaxSessionCount"))
		{
			if (setting.IsQuery())
			{
				return GetMaxSessionCount() + "";
			}

			SetMaxSessionCount(setting.GetInt());
		}
		else if (setting.IsNamed("MaxLinkCountPerSession"))
		{
			if (setting.IsQuery())
			{
				return GetMaxLinkHandles() + "";
			}
			
			SetMaxLinkHandles(setting.GetLong() & 0x7FFFFFFFL);
		}
		else if (setting.IsNamed("DefaultSenderSettleMode"))
		{
			if (setting.IsQuery())
			{
				return linkDefaults.GetSndSettleMode() + "";
			}
			
			linkDefaults.SetSndSettleMode(setting.GetInt());
		}
		else if (setting.IsNamed("SenderSettleMode") && (setting.IsQuery()))
		{
			link = this.FindLink(setting.GetParameter());
			if (link == null)
				throw new AmqpException(202, "No link named '" + setting.GetParameter() + "' exists.");
			return link.GetSndSettleMode() + "";
		}
		else if (setting.IsNamed("DefaultCredit"))
		{
			if (setting.IsQuery())
			{
				return linkDefaults.GetLinkCredit() + "";
			}
			
			linkDefaults.SetLinkCredit(setting.GetInt());
		}
		else if (setting.IsNamed("DefaultIncomingWindow"))
		{
			if (setting.IsQuery())
			{
				return sessionDefaults.GetIncomingWindow() + "";
			}
			
			sessionDefaults.SetIncomingWindow(setting.GetInt());
		}
		else if (setting.IsNamed("DefaultOutgoingWindow"))
		{
			if (setting.IsQuery())
			{
				return sessionDefaults.GetOutgoingWindow() + "";
			}

			sessionDefaults.SetOutgoingWindow(setting.GetInt());
		}
		else if (setting.IsNamed("RejectErrorCondition"))
		{
			if (setting.IsQuery())
			{
				return outcome.GetRejectErrorCondition();
			}
			
			outcome.SetRejectErrorCondition(setting.GetString());
		}
		else if (setting.IsNamed("RejectErrorDescription"))
		{
			if (setting.IsQuery())
			{
				return outcome.GetRejectErrorDescription();
			}
			
			outcome.SetRejectErrorDescription(setting.GetString());
		}
		else if (setting.IsNamed("ModifiedDeliveryFailed"))
 		{
			if (setting.IsQuery())
			{
				return outcome.GetModifiedDeliveryFailed() + "";
			}
			
			outcome.SetModifiedDeliveryFailed(setting.GetBool());
		}
		else if (setting.IsNamed("ModifiedUndeliverableHere"))
		{
			if (setting.IsQuery())
			{
				return outcome.GetModifiedUndeliverableHere() + "";
			}
			
			outcome.SetModifiedUndeliverableHere(setting.GetBool());
		}
		else if (setting.IsNamed("ModifiedMessageAnnotations"))
		{
			// The annotations are rendered according to the current simplifiedJson flag.
			if (setting.IsQuery())
			{
				return outcome.GetModifiedMessageAnnotations(simplifiedJson);
			}
			
			outcome.SetModifiedMessageAnnotations(setting.GetString());
		}
		else if (setting.IsNamed("DefaultCreditThreshold"))
		{
			if (setting.IsQuery())
			{
				return linkDefaults.GetCreditThreshold() + "";
			}
			
			linkDefaults.SetCreditThreshold(setting.GetInt());
		}
		else if (setting.IsNamed("SimplifiedJSONFormat"))
		{
			if (setting.IsQuery())
			{
				return IsSimplifiedJsonFormat() + "";
			}
			SetSimplifiedJsonFormat(setting.GetBool());
		}
		else if (setting.IsNamed("GenerateMessageId"))
		{
			if (setting.IsQuery())			
			{
				return autoMessageId + "";
			}
			autoMessageId = setting.GetBool();
		}
		else if (setting.IsNamed("AuthorizationIdentity"))
 		{
			if (setting.IsQuery())
			{
				return authorizationIdentity;
			}
			
			authorizationIdentity = setting.GetString();
		}
		else
		{
			return base.HandleConfigSetting(setting);
		}
		
		return "";
	}
	
	/**
	 * Resets the AMQP state.
	 */
	public override void Reset()
	{
		// Base state is reset first, and then every buffer, list and option goes back to its
		// default. currentMessage is replaced by a fresh message bound to this connection, and the
		// remote port goes back to 5672.
		base.Reset();
		
		receiveBuffer.Clear();
		pendingBytes.Clear();
		linkDefaults.Reset();
		sessionDefaults.Reset();
		links.Clear();
		sessions.Clear();
		outgoingMessages.Clear();
		incomingMessages.Clear();
		
		username = "";
		password = "";
		authorizationIdentity = "";
		incomingMessage = null;
		currentMessage = new DataMessage();	
		logLevel = 1;
		// Both deadlines start at the current time, so the first connection sets them anew when
		// frames flow.
		idleDeadline = Clock.CurrentTimeMillis();
		keepAliveDeadline = Clock.CurrentTimeMillis();
		containerId = "";
		maxFrameSize = 0x7FFFFFFF;
		negotiatedFrameSize = -1;
		maxLinkHandles = 0x7FFFFFFF;
		this.maxSessionCount = 0xFFFF;
		channelMax = -1;
		saslMode = 1;
		idleTimeout = 15;
		remoteIdleTimeout = -1;
		state = -1;
		nextChannel = 0;
		nextHandle = 0;
		expectingHeader = false;
		fetchTimeout = 60;
		receiveMode = 0;
		SetLinger(60);
		outcome.ResetOutcome();
		simplifiedJson = true;
		autoMessageId = false;
		currentMessage.SetConnection(this);
			
		SetRemotePort(5672);
	}
		
	/**
	 * Closes the current connection.
	 */
	public override void Shutdown()
	{
		// An AmqpException from disconnecting is swallowed so that Interrupt always runs under the
		// lock.
		lock(syncRoot)
		{
			try
			{
				SetConnected(false);
			}
			catch (AmqpException)
			{
			}
			this.Interrupt();
		}
	}
		
	/**
	 * Connects to an AMQP Service.
	 *
	 * Connects to the AMQP Service specified by Host and Port.
	 */
	public void Connect(string host, int port)
	{
		// Host and port are stored, so a later SetConnected(true) reconnects to the same endpoint.
		SetRemoteHost(host);
		SetRemotePort(port);
		this.PerformAction(0);
	}
		
	/**
	 * Disconnects from an AMQP Service.
	 *
	 * Closes the AMQP connection.
	 */
	public void Disconnect()
	{
		this.PerformAction(6);
	}
		
	/**
	 * Creates a new session on the AMQP channel.
	 * Creates a new session on the AMQP channel under the specific name.
	 */
	public void BeginSession(string sessionName)
	{
		// Session names must be unique. Names are compared with Equals, so the match is exact and
		// case-sensitive.
		if (this.FindSessionByName(sessionName) != null)
			throw new AmqpException(202, "A session named '" + sessionName + "' already exists.");
		
		if (sessions.GetCount() > channelMax)
			throw new AmqpException(603, "The maximum number of sessions has been reached.");
		
		// pendingSession is written only after the checks pass; PerformAction's case 1 reads it.
		pendingSession = sessionName;
 		this.PerformAction(1);
	}
		
	/**
	 * Ends the specified session.
	 */
	public void EndSession(string sessionName)
	{
		if (this.FindSessionByName(sessionName) == null)
			throw new AmqpException(202, "No session named '" + sessionName + "' exists.");			
			
		pendingSession = sessionName;
		this.PerformAction(5);
	}

	/**
	 * Creates a new receiver link within the specified session.
	 */
	public void AttachReceiver(string sessionName, string linkName, string address)
	{
		MessageSegment session;
		
		session = this.FindSessionByName(sessionName);
		if (session == null)
			throw new AmqpException(202, "No session named '" + sessionName + "' exists.");
		if (this.FindLink(linkName) != null)
			throw new AmqpException(202, "A link named '" + linkName + "' already exists.");
		// A session may not take more links than the handle-max agreed in its begin exchange.
		if (session.GetLinkCount() > session.GetHandleMax())
			throw new AmqpException(603, "The maximum number of links for this session has been reached.");
		
		pendingSession = sessionName;
		pendingLink = linkName;
		pendingAddress = address;
		this.PerformAction(2);
	}

	/**
	 * Creates a new sender link within the specified session.
	 */
	public void AttachSender(string sessionName, string linkName, string address)
	{
		MessageSegment session;
		
		session = this.FindSessionByName(sessionName);
		if (session == null)
			throw new AmqpException(202, "No session named '" + sessionName + "' exists.");		
		if (this.FindLink(linkName) != null)
			throw new AmqpException(202, "A link named '" + linkName + "' already exists.");	
		if (session.GetLinkCount() > session.GetHandleMax())
			throw new AmqpException(603, "The maximum number of links for this session has been reached.");
		
		pendingSession = sessionName;
		pendingLink = linkName;
		pendingAddress = address;
		this.PerformAction(3);
	}

	/**
	 * Ends the specified link within its parent session.
	 */
	public void DetachLink(string linkName)
	{
		if (this.FindLink(linkName) == null)
			throw new AmqpException(202, "No link named '" + linkName + "' exists.");
			
		pendingLink = linkName;
		this.PerformAction(4);
	}

	/**
	 * Sends an outgoing message on the specified sender link.
	 */
	public void SendMessage(string linkName)
	{
		LinkState link;
		
		link = this.FindLink(linkName);
		if (link == null)
			throw new AmqpException(202, "No link named '" + linkName + "' exists.");
		// Role 0 is a sender and role 1 a receiver. Link state 3 means the attach exchange has
		// finished. When the link lacks credit or window, the call throws 135 with the link's own
		// reason text.
		if (link.GetRole() != 0)
			throw new AmqpException(202, "The specified link is a receiver link and cannot send messages.");
		if (link.GetLinkState() != 3)
			throw new AmqpException(202, "The specified link is not attached.");
		if (!link.IsReadyToSend())
			throw new AmqpException(135, link.GetBlockedReason());
		
		pendingLink = linkName;
		this.PerformAction(7);
	}
	
	/**
	 * Receives an incoming message on the specified receiver link.
	 */
	public void ReceiveMessage(string linkName)
	{
		LinkState link;
		
		link = this.FindLink(linkName);
		if (link == null)
			throw new AmqpException(202, "No link named '" + linkName + "' exists.");
		if (link.GetRole() != 1)
			throw new AmqpException(202, "The specified link is a sender link and cannot receive messages.");
		if (link.GetLinkState() != 3)
			throw new AmqpException(202, "The specified link is not attached.");
		// Only receivers created while receiveMode was 1 can fetch; automatic links get messages
		// through MessageIn without this call.
		if (link.GetReceiveMode() != 1)
			throw new AmqpException(202, "The specified receiver link is operating in rmAutomatic (0) mode; this method is only valid rmSyncGet (1) mode.");
		
		pendingLink = linkName;
		this.PerformAction(8);
	}
	
	/**
	 * Resets the message that will be sent next.
	 */
	public void ResetCurrentMessage()
	{
		// The message is rebound to this connection after its reset, so later sends can still
		// reach it.
		currentMessage.Reset();
		currentMessage.SetConnection(this);
	}
		
	public override void ToggleTlsPort()
	{
		// Only the two default ports are swapped, so a custom port stays as set. For example,
		// turning SSL on while the port is 5672 moves it to 5671, and turning it off moves it
		// back.
		if (GetSSLEnabled() && GetRemotePort() == 5672)
			SetRemotePort(5671);
		if (!GetSSLEnabled() && GetRemotePort() == 5671)
			SetRemotePort(5672);
	}

////////
//The following methods are mostly protocol logic:
////////
		
	public override void ProcessReceivedBytes(byte[] data, bool last)
	{
		byte[] header;
		Frame frame;
		// Bytes are appended first. With fewer than 8 bytes while a header is expected, the call
		// returns and leaves them buffered. A header is accepted only in the matching state: the
		// AMQP header in 2 moves to 3, and the SASL header in 14 moves to 15. Anything else throws
		// 600.
		receiveBuffer.WriteBytes(data);
		if (expectingHeader)
		{
			if (receiveBuffer.GetLength() < 8)
				return;
			
			header = receiveBuffer.GetBytes(0, 8);
			if (ByteStream.BytesEqual(header, AmqpHeader))
			{
				if (state != 2)
					throw new AmqpException(600, "Unexpected AMQP header.");
				state = 3;
				LogDebug("Receive AMQP Header(['A', 'M', 'Q', 'P', 0, 1, 0, 0])", "Frame");
				LogInfo("AMQP Header is exchanged.");
			}
			else if (ByteStream.BytesEqual(header, SaslHeader))
			{
				if (state != 14)
					throw new AmqpException(600, "Unexpected SASL header.");
				state = 15;
				LogDebug("Receive SASL Header(['A', 'M', 'Q', 'P', 3, 1, 0, 0])", "Frame");
				LogInfo("SASL Header is exchanged.");
			}
			else
			{
				throw new AmqpException(600, "Invalid AMQP header.");
			}
			
			expectingHeader = false;
			receiveBuffer.Remove(0, 8);
		}
		
		// Every complete frame in the buffer is handled in order, and a partial frame stays
		// buffered until more bytes arrive.
		while ((frame = Frame.TryParse(receiveBuffer)) != null)
		{
			this.HandleFrame(frame);
		}
	}
		
	public void NotifyLinkReadyToSend(string linkName)
	{
		// When another thread is blocked in an action, the event is queued and this thread waits
		// until it is dispatched. Otherwise it fires directly with the link's index in links.
		if (waitingThread != null && waitingThread != Monitors.GetCurrentThread())
		{
			callbackCommand.QueueLinkReadyToSend(linkName);
			WaitForCallbacks();
		}
		else if (listener != null)
		{
			listener.FireLinkReadyToSend(linkName, this.IndexOfLink(linkName));
		}
	}
	
	public override void OnConnected(int code, string description)
	{
		if (listener != null)
		{
			// An OK report is dropped while the open exchange is unfinished. PerformAction raises
			// its own OK once the state reaches 9.
			if (code == 0 && description.Equals("OK") && !IsConnected())
				return;
				
			listener.FireConnected(code, description);
		}
	}
		
	public override void OnConnectionStatus(string connectionEvent, int code, string description, string extra)
	{
		if (listener != null)
		{
			listener.FireConnectionStatus(connectionEvent, code, description);
		}
	}
		
	public override void OnDisconnected(int code, string description)
	{
		if(listener != null)
		{
			listener.FireDisconnected(code, description);
		}
	}

	public override void OnError(int code, string description)
	{
		if (waitingThread != null && waitingThread != Monitors.GetCurrentThread())
		{
			callbackCommand.QueueError(code, description);
			WaitForCallbacks();
		}
		else if (listener != null)
		{
			listener.FireError(code, description);
		}
	}
	
	/// <summary>
	/// Leftover bytes are flushed first. If that throws, for example because it would still block,
	/// no link is told it can send.
	/// </summary>
	public override void OnReadyToSend()
	{
		try
		{
			FlushPendingBytes();
		}
		catch (AmqpException)
		{
			return;
		}
		
		// Each link's flag is updated for event 3, and only links whose UpdateStateFlag returns
		// true get a ready-to-send event.
		for (int i = 0; i < links.GetCount(); i++)
		{
			LinkState link = (LinkState)links.GetItem(i);
			
			if (link.UpdateStateFlag(3))
			 NotifyLinkReadyToSend(link.GetLinkName());
		}
	}
	
	public void OnLog(int level, string message, string logType)
	{
		if(listener != null)
		{
			listener.FireLog(level, message, logType);
		}
	}
	
	/// <summary>
	/// result is filled by the listener. The caller reads result[0] after this returns, which is
	/// why the queued path blocks in WaitForCallbacks until dispatch.
	/// </summary>
	public void OnMessageIn(string sessionName, string linkName, string messageId, int[] result)
	{
		if (waitingThread != null && waitingThread != Monitors.GetCurrentThread())
		{
			callbackCommand.QueueMessageIn(sessionName, linkName, messageId, result);
			WaitForCallbacks();
		}
		else if (listener != null)
		  {
 		  listener.FireMessageIn(sessionName, IndexOfSession(sessionName), linkName, this.IndexOfLink(linkName), messageId, result);
		}
	}

	public void OnMessageOut(string sessionName, string linkName, string messageId)
	{
		if (waitingThread != null && waitingThread != Monitors.GetCurrentThread())
		{
			callbackCommand.QueueMessageOut(sessionName, linkName, messageId);
			WaitForCallbacks();
		}
		else if (listener != null)
		{
			listener.FireMessageOut(sessionName, IndexOfSession(sessionName), linkName, this.IndexOfLink(linkName), messageId);
		}
	}

	public void OnMessageOutcome(string sessionName, string linkName, string messageId, int direction, int messageOutcome)
	{
		if (waitingThread != null && waitingThread != Monitors.GetCurrentThread())
		 {
			callbackCommand.QueueMessageOutcome(sessionName, linkName, messageId, direction, messageOutcome);
			WaitForCallbacks();
		}
		else if (listener != null)
		{
			listener.FireMessageOutcome(sessionName, IndexOfSession(sessionName), linkName, this.IndexOfLink(linkName), messageId, direction, messageOutcome);
		}
	}

	/**
	 * Reenter user code to get return value
	 */	
	internal void WaitForCallbacks()
	{
		// Waiters on syncRoot are woken so the blocked thread can run ServiceTick. This thread
		// then sleeps in 20 ms steps until the queue is idle or an error is pending.
		Monitors.PulseAll(syncRoot);
		while (pendingError == null && !callbackCommand.IsIdle())
		    Monitors.Sleep(syncRoot, 20);
	}

	/**
	 * Fires on the waiting (owner) thread the event that the reader thread queued.
	 */
	internal override void ServiceTick(int timeout)
	{
		base.ServiceTick(timeout);
		// Only the thread registered as waiting fires the queued events, so listener code runs on
		// that thread.
		if (Monitors.GetCurrentThread() == waitingThread)
			callbackCommand.Dispatch();
	}

	/**
	 * Processing for AMQP
	 */	
	 public void DoEvents()
	{
		// WaitStep runs before taking the lock. Then, while connected, each link's unfinished
		// message gets one more frame, and the idle and keep-alive checks run.
		base.WaitStep();

		lock(syncRoot)
		{
			int i;
			DataMessage message;
			Frame frame;
			CloseFrame close;

			if (IsConnected())
			{
				for (i = 0; i < links.GetCount(); i++)
				{
					message = ((LinkState)links.GetItem(i)).GetSendingMessage();
					if (message != null)
					{
						SendNonBlocking(message);
					}
				}

				// After idleTimeout seconds without any received frame, a close carrying
				// resource-limit-exceeded is sent and 201 is thrown. The state is not changed
				// here.
				if (idleTimeout > 0 && Clock.CurrentTimeMillis() > idleDeadline)
				{
					frame = BuildClose();
					close = (CloseFrame)frame.Performative();
					close.SetError(new ErrorCondition("amqp:resource-limit-exceeded", "Idle timeout; the AMQP peer has not been heard from in over " + idleTimeout + " seconds."));
					this.SendFrame(frame);
					throw new AmqpException(201, "Idle timeout; the AMQP peer has not been heard from in over " + idleTimeout + " seconds.");
				}

				// SendFrame moves keepAliveDeadline to half the remote timeout after every send.
				// For example, a remote 30000 ms timeout means an empty frame follows 15 seconds
				// after the last outgoing frame.
				if (remoteIdleTimeout > 0 && Clock.CurrentTimeMillis() >= keepAliveDeadline)
				{
					this.SendFrame(BuildEmptyFrame());
				}
			}
		}
	}
	
	private void PerformAction(int action)
	{
		int previousTimeout;
		MessageSegment session;
		LinkState sender;
		LinkState receiver;
		LinkState link;
		DataMessage message;
		long deadline;
		
		// Every action except connect needs an open connection. This is checked before the lock is
		// taken.
		if (action != 0 && !IsConnected())
			throw new AmqpException(1117, "Action impossible while not connected.");
		
		lock(syncRoot)
		{
			BeginAction();
			
			switch (action)
			{
				// Connect runs the whole handshake on the calling thread. WaitStep feeds received
				// frames to HandleFrame, which moves the state, and each wait loop throws 1120 if
				// the transport drops.
				case 0:
					// Connect
					if (IsConnected())
						throw new AmqpException(104, "Already connected. To reconnect, close the current connection first.");
					// Sessions, links and messages of an earlier connection are gone with it.
					links.Clear();
					sessions.Clear();
					outgoingMessages.Clear();
					incomingMessages.Clear();
					
					// During the handshake the connection timeout is replaced by the connect
					// timeout, or by 60 when both are 0. The finally block restores it. For
					// example, a connect timeout of 10 applies only until open completes.
					previousTimeout = GetConnectionTimeout();
					if (base.GetConnectTimeout() > 0)
						this.SetConnectionTimeout(base.GetConnectTimeout());
					else if (GetConnectionTimeout() == 0)
						this.SetConnectionTimeout(60);
					
					try
					{
						SetTransportConnected(true);
						
						// The state and expectingHeader are set before the header goes out, so the
						// peer's reply header is parsed as a header.
						state = 0;
						expectingHeader = true;
						
						if (saslMode == 0)
						{
							//No SASL authentication
							LogDebug("Sending AMQP header: ['A', 'M', 'Q', 'P', 0, 1, 0, 0].", "Frame");
							Send(AmqpHeader);
							LogInfo("AMQP header sent.");
							state = 2;
						}
						else
						{
							LogDebug("Sending SASL header: ['A', 'M', 'Q', 'P', 3, 1, 0, 0].", "Frame");
							Send(SaslHeader);
							LogInfo("SASL header sent.");
							state = 14;
						}
						// Block until the AMQP header has been exchanged
						while (state != 3)
						{
							base.WaitStep();
							if (!IsTransportConnected())
								throw new AmqpException(1120, "Connection dropped by remote host.");
						}
						
						// Open is sent only after the AMQP header has been exchanged in both
						// directions. State 7 makes HandleFrame expect the peer's open.
						this.SendFrame(BuildOpen());
						state = 7;
						
						while (!IsConnected())
						{
							base.WaitStep();
							if (!IsTransportConnected())
								throw new AmqpException(1120, "Connection dropped by remote host.");
						}
						
						OnConnectionStatus("Connected to AMQP peer.", 0, "OK", "");
						this.OnConnected(0, "OK");
					}
					catch (AmqpException ex)
					{
						// A failed handshake leaves the connection in state -1, reports the code
						// to the listener and rethrows.
						state = -1;
						OnConnectionStatus("Disconnected from AMQP server.", ex.GetCode(), ex.GetDescription(), "");
						throw ex;
					}
					finally
					{
						this.SetConnectionTimeout(previousTimeout);
					}
					break;
					
				case 1: // Begin Session
					// The session copies the defaults and takes the first free channel. It enters
					// the list before waiting, so HandleFrame can match the peer's begin reply by
					// channel and move it to state 3.
					session = new MessageSegment();
					session.CopyFrom(sessionDefaults);
					
					session.SetName(pendingSession);
					session.SetChannel(NextChannel());
					
					this.SendFrame(BuildBegin(session));
					session.SetState(1);
					
					sessions.Add(session);
					
					// Block our thread until our session is started
					while (session.GetState() != 3)
						base.WaitStep();
					break;
					
				// The link is registered in links and in its session before AttachLink sends the
				// attach, so the peer's reply can be matched by name. If the attach fails,
				// AttachLink removes it again.
				case 3: // Attach (Sender)
					session = this.FindSessionByName(pendingSession);
					
					sender = new LinkState();
					sender.CopyFrom(linkDefaults);
					
					sender.SetChannel(session.GetChannel());
					sender.SetLinkName(pendingLink);
					
					sender.SetHandle(NextLinkHandle());
					sender.SetRole(0);
					
					sender.SetTargetAddress(pendingAddress);
					
					sender.SetSession(session);
					
					links.Add(sender);
					session.AddLink(sender);
					
					AttachLink(sender, true);
 					break;
					
				// In receive mode 1 the link starts with zero credit, so the peer sends nothing
				// until ReceiveMessage grants one. The flow sent after the attach tells the peer
				// the starting credit.
				case 2: // Attach (Receiver)
					session = this.FindSessionByName(pendingSession);
					
					receiver = new LinkState();
					receiver.CopyFrom(linkDefaults);
					
					receiver.SetChannel(session.GetChannel());
					receiver.SetLinkName(pendingLink);
					
					receiver.SetHandle(NextLinkHandle());
					receiver.SetRole(1);
					
					receiver.SetSourceAddress(pendingAddress);
					if (receiveMode == 1)
						receiver.SetLinkCredit(0);
					receiver.SetReceiveMode(receiveMode);
					
					receiver.SetSession(session);
					
					links.Add(receiver);
					session.AddLink(receiver);
					
					AttachLink(receiver, true);
					
					this.SendFrame(BuildFlow(session, receiver));
					break;
					
				// The sent message is a copy, registered with the session for lookup by delivery
				// id and with outgoingMessages until it is settled. A connection timeout above 0
				// sends it to the end now; 0 sends one frame and leaves the rest to DoEvents.
				case 7: // Send Message
					link = this.FindLink(pendingLink);
					
					if (autoMessageId)
						currentMessage.SetMessageId(NewMessageId());
					
					message = new DataMessage();
					message.CopyFrom(currentMessage);
					
					message.SetSession(link.GetSession());
					message.SetLink(link);
					
					message.GetSession().AddMessage(message);

					message.SetDirection(1);
					outgoingMessages.Add(message);
					if (GetConnectionTimeout() > 0)
						this.SendBlocking(message);
					else
						SendNonBlocking(message);
					break;
				
				case 4: // Detach Link
					// State 4 waits for the peer's detach, after which HandleLinkFrame sets 6. The
					// link is then removed from both lists.
					link = this.FindLink(pendingLink);
					
					this.SendFrame(this.BuildDetach(link));
					link.SetLinkState(4);

					// Block our thread until our link is closed
					while (link.GetLinkState() != 6)
						base.WaitStep();
					this.DropLink(link);
					break;
				
				case 5: // End Session
					// State 4 waits for the peer's end, after which HandleSessionFrame sets 5. The
					// session and its links are then dropped.
					session = this.FindSessionByName(pendingSession);
					
					this.SendFrame(BuildEnd(session.GetChannel()));
					session.SetState(4);
					
					while (session.GetState() != 5)
						base.WaitStep();
					this.DropSession(session);
					break;

				case 6: // Disconnect
					// State 11 makes HandleFrame ignore everything except the peer's close, which
					// sets 13.
					this.SendFrame(BuildClose());
					state = 11;
					
					while (state != 13)
						base.WaitStep();
					break;
					
				case 8: // FetchMessage
					// One credit is granted and the loop pumps DoEvents until a transfer uses it
					// up or the deadline passes. For example, a fetchTimeout of 60 gives a
					// deadline 60000 ms from now.
					link = this.FindLink(pendingLink);
					
					link.SetLinkCredit(1);
					link.SetDrain(false);
					
					this.SendFrame(this.BuildFlow(link.GetSession(), link));
					
					deadline = fetchTimeout == 0 ? long.MaxValue : Clock.CurrentTimeMillis() + fetchTimeout * 1000;
					while (Clock.CurrentTimeMillis() < deadline && link.GetLinkCredit() > 0)
					 DoEvents();
					
					if (link.GetLinkCredit() > 0)
					{
						// With credit still left, a drain flow asks the peer to use it up or give
						// it back. The loop then waits until the credit reaches zero or the
						// session is dropped, and throws 201 either way.
						link.SetDrain(true);
						
						this.SendFrame(this.BuildFlow(link.GetSession(), link));
						
						// The peer may end the session instead of answering the drain.
						while (link.GetLinkCredit() > 0 && link.GetSession() != null)
							DoEvents();
						
						throw new AmqpException(201, "Fetch message timeout; did not receive a message from the AMQP peer.");
					}
					break;
			}
		}
	}
	
	/// <summary>
	/// Leftover bytes go first, so frames never interleave. If that flush would block, its
	/// exception propagates and this frame is not sent.
	/// </summary>
	private void SendFrame(Frame frame)
	{
		int i;
		byte[] bytes;
		lock (syncRoot)
		{
			FlushPendingBytes();
			
			try
			{
				Send(frame.Encode());
			}
			catch (AmqpException ex)
			{
				// On 135 every link's flag is updated for event 2, so IsReadyToSend can report the
				// blocked transport.
				if (ex.GetCode() == 135)
				{
					for (i = 0; i < links.GetCount(); i++)
						((LinkState)links.GetItem(i)).UpdateStateFlag(2);
				}
				
				// When part of the frame went out, the rest is queued and the frame counts as sent
				// without an exception. For example, with 1000 bytes and 600 sent, bytes 600–999
				// go to pendingBytes. A block with nothing sent is rethrown.
				if (ex.GetCode() == 135 && GetLastSentCount() > 0) //OperationWouldBlock, sent some bytes
				{
					bytes = frame.Encode();
					pendingBytes.WriteBytes(bytes, GetLastSentCount(), bytes.Length - GetLastSentCount());
					LogInfo("TCP would block. " + GetLastSentCount() + " out of " + bytes.Length + " bytes sent successfully.");
				}
				else
				{
					LogDebug("Failed to send frame.", "Frame");
					throw ex;
				}
			}
			
			// The keep-alive deadline moves even after a partial send, since bytes did reach the
			// transport.
			if (remoteIdleTimeout > 0)
				keepAliveDeadline = Clock.CurrentTimeMillis() + (remoteIdleTimeout / 2);
			LogFrame(frame, true);
		}
	}
	
	private void FlushPendingBytes()
	{
		byte[] bytes;
		// With nothing queued this returns at once, so it costs nothing on every SendFrame.
		if (pendingBytes.GetLength() == 0)
			return;

		// With a connection timeout of 0, the send is non-blocking. If the transport is not ready,
		// this throws 135 and leaves the queue intact.
		if (GetConnectionTimeout() == 0 && !base.GetReadyToSend())
			throw new AmqpException(135, "Operation would block.");

		// The queue is emptied before sending. On a partial send the unsent tail is queued again,
		// and the exception is always rethrown. For example, with 400 bytes queued and 150 sent,
		// 250 remain.
		bytes = pendingBytes.ToBytes();
		pendingBytes.Clear();

		try
		{
			Send(bytes);
			LogInfo("Successfully sent all " + bytes.Length + " leftover bytes.");
		}
		catch (AmqpException ex)
		{
			if (ex.GetCode() == 135 && GetLastSentCount() > 0)
			{
				pendingBytes.WriteBytes(bytes, GetLastSentCount(), bytes.Length - GetLastSentCount());
				LogInfo("Successfully sent " + GetLastSentCount() + " leftover bytes; " + pendingBytes.GetLength() + " bytes still remain.");
			}
			throw ex;
		}
	}
	
	private void HandleFrame(Frame frame)
	{
		string[] mechanisms;
		int saslCode;
		OpenFrame open;
		long performative;
		MessageSegment session;
		int channel;
		ErrorCondition closeError;
		ErrorCondition finalError;

		// Any received frame counts as activity. The deadline allows one extra second, so with
		// idleTimeout 15 it is 16000 ms from now.
		if (idleTimeout > 0)
			idleDeadline = Clock.CurrentTimeMillis() + ((idleTimeout + 1) * 1000);
		LogFrame(frame, false);
		
		// Any AmqpException raised while handling the frame is passed to SetError instead of
		// reaching the reader loop.
		lock (syncRoot)
		{
			try
			{
				switch (state)
				{
				case 15: // Receive SASL Mechanisms and send SASL Init
					// State 15 accepts only SASL_MECHANISM (64). Its list must contain the
					// mechanism chosen by saslMode before the init is sent.
					ExpectFrame(frame, 64);
					mechanisms = ((SaslMechanisms) frame.Performative()).GetSaslServerMechanisms();
					this.CheckSaslMechanism(mechanisms);
					this.SendFrame(BuildSaslInit());
					state = 17;
					break;
					
				case 17: // Receive SASL Outcome
					ExpectFrame(frame, 68);
					saslCode = ((SaslOutcome) frame.Performative()).GetSaslCode();
					// A non-zero SASL code throws 602 with the text from GetSaslErrorText.
					if (saslCode != 0)
						throw new AmqpException(602, GetSaslErrorText(saslCode));

					// expectingHeader is set before the AMQP header goes out, so the peer's reply
					// header is checked in ProcessReceivedBytes.
					expectingHeader = true;
					Send(AmqpHeader);
					state = 2;
					break;
					
				case 7: // Receive Open
					ExpectFrame(frame, 16);
					open = (OpenFrame) frame.Performative();
					// Each limit takes the smaller of the two sides. For example, a peer
					// channel-max of 100 against a maxSessionCount of 65535 gives 100.
					channelMax = open.GetChannelMax() > maxSessionCount ? maxSessionCount : open.GetChannelMax();
					negotiatedFrameSize = open.GetMaxFrameSize() > maxFrameSize ? maxFrameSize : open.GetMaxFrameSize();
					remoteIdleTimeout = open.GetIdleTimeout();
					state = 9;
					break;

				case 9: // Active processing
					performative = frame.PerformativeCode();
					// The codes are BEGIN, END, ATTACH, DETACH, FLOW, DISPOSITION and TRANSFER.
					// Any other performative while open is ignored here, except CLOSE.
					if (performative == 17 || performative == 23 || performative == 18 || performative == 22 || performative == 19 || performative == 21 || performative == 20)
					{
						session = null;

						if (performative == 17)
						{
							// A BEGIN reply is matched by its remote-channel field, which echoes
							// our local channel. Other frames are matched by the peer's channel
							// recorded from that reply.
							channel = ((BeginFrame) frame.Performative()).GetRemoteChannel();
							session = FindSessionByChannel(channel);
							if (session == null)
							{
								this.OnError(600, "No session with local channel Id '" + channel + "' exists.");
								return;
							}
						}
						else
						{
							session = FindSessionByRemoteChannel(frame.Channel());
							if (session == null)
							{
								this.OnError(600, "No session with remote channel Id '" + frame.Channel() + "' exists.");
								return;
							}
						}

						// Process
						HandleSessionFrame(session, frame);
					}
					else if (frame.PerformativeCode() == 24) // Close received from the peer
					{
						// The peer's close is answered and the transport is dropped. An error
						// condition throws, so state 13 is reached only on a clean close.
						this.SendFrame(BuildClose());
						SetTransportConnected(false);
						
						closeError = ((CloseFrame) frame.Performative()).GetError();
						if (closeError == null) 
						{
							OnConnectionStatus("Disconnected from AMQP peer.", 0, "OK", "");
							OnDisconnected(0, "OK");
						}
						else
						{
							throw new AmqpException(600, FormatError(closeError, 0));
						}
						
						state = 13;
					}
					break;
				
				case 11: // Disconnecting (Receive Close)
					// While disconnecting, every frame except CLOSE (24) is ignored.
					if (frame.PerformativeCode() != 24)
						return;
					
					SetTransportConnected(false);
					
					finalError = ((CloseFrame) frame.Performative()).GetError();
					if (finalError == null)
					{	
						OnConnectionStatus("Disconnected from AMQP peer.", 0, "OK", "");
						OnDisconnected(0, "OK");
					}
					else
					{
						throw new AmqpException(600, FormatError(finalError, 0));
					}
					
					state = 13;
					break;

				case 12:
				case 13: // Disconnected (Ignore Everything)
					break;

				// Any frame in an unlisted state is a protocol error. This covers states 2 and 3,
				// when only a header is expected.
				default:
					throw new AmqpException(600, "AMQP protocol error.");
				}
			}
			catch (AmqpException ex)
			{
				SetError(ex);
			}
		}
	}
	
	private void HandleSessionFrame(MessageSegment session, Frame frame)
	{
		BeginFrame begin;
		long performative, handle;
		LinkState link;
		AttachFrame attach;
		FlowFrame flow;
		int i;
		DispositionFrame disposition;
		DataMessage message;
		ErrorCondition endError, error;

		switch (session.GetState())
		{
			case 1:
				// A new session accepts only BEGIN. The reply gives the peer's channel and first
				// outgoing id, its windows, and a handle-max lowered to ours if larger.
				ExpectFrame(frame, 17);
				
				session.SetRemoteChannel(frame.Channel());
				
				begin = (BeginFrame) frame.Performative();
				session.SetNextIncomingId(begin.GetNextOutgoingId());
				session.SetRemoteIncomingWindow(begin.GetIncomingWindow());
				session.SetRemoteOutgoingWindow(begin.GetOutgoingWindow());
				session.SetHandleMax(begin.GetHandleMax() > session.GetHandleMax() ? session.GetHandleMax() : begin.GetHandleMax());
				
				session.SetState(3);
				break;

			case 3:
				performative = frame.PerformativeCode();
				if (performative == 18 || performative == 22)
				{
					handle = 0;
					link = null;

					// ATTACH is matched by link name and DETACH by the peer's handle. A miss is
					// reported through OnError and the frame is dropped.
					if (performative == 18)
					{
						attach = (AttachFrame) frame.Performative();
						link = this.FindLink(attach.GetName());
						if (link == null)
						{
							this.OnError(600, "No link with name '" + attach.GetName() + "' exists.");
							break;
						}
					}

					if (performative == 22)
					{
						handle = ((DetachFrame) frame.Performative()).GetHandle();
						link = session.FindLinkByRemoteHandle(handle);
						if (link == null)
						{
							this.OnError(600, "No link with handle '" + handle + "' exists.");
							break;
						}
					}

					HandleLinkFrame(session, link, frame);
				}
				else if (performative == 19) // Flow
				{
					LogInfo("Flow frame received; updating state for session '" + session.GetName() + "'.");
					flow = (FlowFrame) frame.Performative();
					if (flow.HasNextOutgoingId())
						session.SetNextIncomingId(flow.GetNextOutgoingId());

					if (flow.HasOutgoingWindow())
						session.SetRemoteOutgoingWindow(flow.GetOutgoingWindow());

					// The remote incoming window is next-incoming-id plus incoming-window minus
					// our next outgoing id. For example, 10 + 100 − 15 gives 95 more transfers
					// allowed. Without next-incoming-id the frame throws 600.
					if (flow.HasNextIncomingId())
						session.SetRemoteIncomingWindow(flow.GetNextIncomingId() + flow.GetIncomingWindow() - session.GetNextOutgoingId());
					else
						throw new AmqpException(600, "Malformed flow frame received; the 'next-incoming-id' field is missing.");
					
					// Each link in the session is updated for event 1, because a larger window may
					// unblock senders.
					for (i = 0; i < session.GetLinkCount(); i++)
					{
						link = session.GetLink(i);
						if (link.UpdateStateFlag(1))
							NotifyLinkReadyToSend(link.GetLinkName());
					}
					
					// A flow that carries link fields is also handled at link level, using the
					// link found by its handle.
					if (flow.HasItem(4))
					{
						link = session.FindLinkByRemoteHandle(flow.GetHandle());
						HandleLinkFrame(session, link, frame);
					}
				}
				else if (performative == 21) // Disposition
				{
					disposition = (DispositionFrame) frame.Performative();
					// HandleLinkFrame settles the whole first..last range
					message = session.FindMessage(disposition.GetFirst());
					if (message == null)
						this.OnError(600, "Malformed disposition frame received.");
					else
						HandleLinkFrame(session, message.GetLink(), frame);
				}
				else if (performative == 20) // Transfer
				{
					link = session.FindLinkByRemoteHandle(((TransferFrame) frame.Performative()).GetHandle());
					HandleLinkFrame(session, link, frame);
				}
				else if (performative == 23)	// End
				{
					// The peer ended the session; respond
					this.SendFrame(BuildEnd(session.GetChannel()));

					endError = ((EndFrame) frame.Performative()).GetError();
					if (endError != null)
						this.OnError(600, FormatError(endError, 1));
					
					session.SetState(5);
					this.DropSession(session);
				}
				break;
			
			case 4: // Ending (Receive End)
				// While ending, only END (23) counts. An error in it throws, and otherwise state 5
				// releases the wait in PerformAction.
				if (frame.PerformativeCode() != 23)
					return;

				error = ((EndFrame) frame.Performative()).GetError();
				if (error != null)
					throw new AmqpException(600, FormatError(error, 1));
				
				session.SetState(5);
				break;
			}
	}
	
	private void HandleLinkFrame(MessageSegment session, LinkState link, Frame frame)
	{
		AttachFrame attach;
		int role;
		long performative;
		FlowFrame flow;
		DispositionFrame disposition;
		DeliveryOutcome deliveryState;
		long first, last, id;
		DataMessage message;
		TransferFrame transfer;
		int settleMode;
		int[] result;
		ErrorCondition detachError, error;

		switch (link.GetLinkState())
		{
			case 1:
				// A link in state 1 accepts only ATTACH. The names must match and the roles must
				// differ, with true meaning receiver (1). The max message size takes the smaller
				// side.
				ExpectFrame(frame, 18);
				
				attach = (AttachFrame) frame.Performative();
				if (!link.GetLinkName().Equals(attach.GetName()))
					throw new AmqpException(600, "Malformed attach frame; the local and remote link names do not match.");
				
				link.SetRemoteHandle(attach.GetHandle());
				role = attach.GetRole() ? 1 : 0;
				if (role == link.GetRole())
					throw new AmqpException(600, "Malformed attach frame; the local and remote link roles are the same.");

				if (attach.HasMaxMessageSize())
					link.SetMaxMessageSize(attach.GetMaxMessageSize() > link.GetMaxMessageSize() ? link.GetMaxMessageSize() : attach.GetMaxMessageSize());
				
				// A receiver adopts the sender's settle modes and initial delivery count from the
				// attach, where the attach carries them.
				if (link.GetRole() == 1)
				{
					if (attach.HasSndSettleMode())
						link.SetSndSettleMode(attach.GetSndSettleMode());
					if (attach.HasRcvSettleMode())
						link.SetRcvSettleMode(attach.GetRcvSettleMode());
					if (attach.HasInitialDeliveryCount())
						link.SetDeliveryCount((int) attach.GetInitialDeliveryCount());
				}
				
				link.SetLinkState(3);
				break;
				
			case 3:
				performative = frame.PerformativeCode();
				
				if (performative == 19)
				{
					LogInfo("Flow frame received; updating state for link '" + link.GetLinkName() + "'.");
					flow = (FlowFrame) frame.Performative();
					
					if (link.GetRole() == 0)
					{
						// The delivery-count may be null before the receiver has seen the attach; it then counts from 0.
						if (!flow.HasLinkCredit())
							throw new AmqpException(600, "Malformed flow frame; the credit field must be present.");

						// Sender credit is the receiver's delivery-count plus link-credit minus
						// our delivery count. For example, 5 + 10 − 8 gives 7. A missing
						// delivery-count is read as 0, and a missing credit field throws.
						link.SetLinkCredit(flow.GetDeliveryCount() + flow.GetLinkCredit() - link.GetDeliveryCount());
						link.SetDrain(flow.IsDrain());
					}
					else
					{
						// The receiver keeps its own credit: the sender's flow (possibly the echo of an older
						// flow) takes from it only the deliveries counted beyond ours, as after a drain.
						if (flow.HasDeliveryCount() && flow.GetDeliveryCount() > link.GetDeliveryCount())
						{
							// For example, our count 3 with credit 1, and a sender flow with count
							// 4, leaves credit 0 and count 4. This is how a drain in
							// ReceiveMessage finishes.
							link.SetLinkCredit(link.GetLinkCredit() - (flow.GetDeliveryCount() - link.GetDeliveryCount()));
							link.SetDeliveryCount(flow.GetDeliveryCount());
						}
						if (flow.HasAvailable())
							link.SetAvailable(flow.GetAvailable());
					}
					
					// A flow may restore credit, so the link is updated for event 0 and told it
					// can send if that returns true.
					if (link.UpdateStateFlag(0))
						NotifyLinkReadyToSend(link.GetLinkName());
				}
				else if(performative == 21) // Disposition
				{
					disposition = (DispositionFrame) frame.Performative();
					if (link.GetRole() == 0) //sender link
					{
						deliveryState = disposition.GetState();
						
						first = disposition.GetFirst();
						// Without last, the range covers only first. Each id is settled in order,
						// and the loop stops at the first id with no message.
						last = disposition.HasLast() ? disposition.GetLast() : first;
 
						for (id = first; id <= last; id++)
						{
							message = session.FindMessage(id);
							if (message == null)
							{
								this.OnError(600, "Malformed disposition frame received.");
								break;
							}
							
							if (disposition.IsSettled())
								message.SetSequence(2);
							
							session.RemoveMessage(id);

							// The peer's state is copied into the shared outcome only while
							// OnMessageOutcome runs, with direction 1 for outgoing, and is reset
							// afterwards.
							outcome.CopyFrom(deliveryState);
							OnMessageOutcome(session.GetName(), link.GetLinkName(), message.GetMessageId(), 1, deliveryState.GetOutcomeKind());
							outcome.ResetOutcome();
							
							// Removing the message releases the wait at the end of SendBlocking.
							outgoingMessages.Remove(message);
							this.OnMessageOut(session.GetName(), link.GetLinkName(), message.GetMessageId());
						}
					}
				}
				else if (performative == 20) // Transfer
				{
					transfer = (TransferFrame) frame.Performative();
					// Each transfer frame uses one unit of session window and of link credit, even
					// mid-delivery.
					session.ConsumeCredit();
					link.ConsumeCreditWithoutFlag();
					
					// Continuation frames join the delivery started by the frame with the same
					// delivery id. An unknown id starts a new incoming message.
					message = this.FindIncomingMessage(transfer.GetDeliveryId());
					
					if (message == null)
					{
						message = new DataMessage();
						message.SetDirection(2);
						message.SetConnection(this);
						
						incomingMessages.Add(message);
					}
					
					message.AddFrame(frame);
					if (transfer.IsSettled())
						message.SetReceivedSettled(true);
					
					// The settle-mode checks and delivery run only on the last frame. Sender mode
					// 0 forbids settled messages and mode 1 forbids unsettled ones.
					if (!transfer.HasMore())
					{
						if (message.IsReceivedSettled() && link.GetSndSettleMode() == 0)
							throw new AmqpException(600, "Sender's settle mode is 'unsettled', but a settled message was received.");
						if (!message.IsReceivedSettled() && link.GetSndSettleMode() == 1)
							throw new AmqpException(600, "Sender's settle mode is 'settled', but an unsettled message was received.");
						
						// Under the mixed sender mode (2), each transfer's own receiver settle
						// mode decides. Otherwise the link's decides, and only mode 0 is handled.
						settleMode = link.GetSndSettleMode() == 2 ? transfer.GetRcvSettleMode() : link.GetRcvSettleMode();
						
						if (settleMode == 0)	//first
						{
							message.ParseSections();
							message.SetSettled(message.IsReceivedSettled());
							
							// The message leaves the assembly list and becomes incomingMessage
							// before MessageIn, so the handler reads it through
							// GetIncomingMessage.
							incomingMessage = message;
							incomingMessages.Remove(message);
							
							result = new int[1];
							
							outcome.ResetOutcome();
							outcome.SetInMessageHandler(true);
							
							OnMessageIn(session.GetName(), link.GetLinkName(), message.GetMessageId(), result);
							// For an unsettled delivery, the kind the handler wrote into result[0]
							// must lie in 0–3. It is sent back as a settled receiver disposition
							// and reported with direction 0.
							if (!message.IsReceivedSettled() && (link.GetSndSettleMode() != 1))
							{
								if ((result[0] < 0) || (result[0] > 3))
									throw new AmqpException(202, "Invalid message state '" + result[0] + "'.");
								
								outcome.SetOutcomeKind(result[0]);
								this.SendFrame(BuildDisposition(1, transfer.GetDeliveryId(), true, session.GetChannel(), outcome));
								OnMessageOutcome(session.GetName(), link.GetLinkName(), message.GetMessageId(), 0, outcome.GetOutcomeKind());
								outcome.ResetOutcome();
							}
						}
						else
							throw new AmqpException("QoS2 Message is not supported.");
					}
					
					// In automatic mode the session window is refilled from the defaults when it
					// reaches 0. Link credit is refilled to its maximum once it falls to the
					// threshold; for example, with a threshold of 2, credit 2 triggers a flow.
					if (link.GetReceiveMode() == 0)	//automatic
					{
						if (session.GetIncomingWindow() <= 0)
						{
							LogInfo("Incoming window has dropped below threshold; sending a flow frame to update it to " + (sessionDefaults.GetIncomingWindow()) + ".");
							session.SetIncomingWindow(sessionDefaults.GetIncomingWindow());
							session.SetOutgoingWindow(sessionDefaults.GetOutgoingWindow());
							this.SendFrame(this.BuildFlow(session, null));
						}
						if (link.GetLinkCredit() <= link.GetCreditThreshold())
						{
							LogInfo("Link credit has dropped below threshold; sending a flow frame to update it to " + (linkDefaults.GetLinkCredit()) + ".");
							link.SetLinkCredit(link.GetMaxCredit());
							this.SendFrame(this.BuildFlow(session, link));
						}
					}
				}
				else if (performative == 22)	// Detach
				{
					// The peer's detach is answered at once. Its error goes to OnError, and the
					// link is marked closed and dropped.
					this.SendFrame(this.BuildDetach(link));

					detachError = ((DetachFrame) frame.Performative()).GetError();
					if (detachError != null)
						this.OnError(600, FormatError(detachError, 2));
					
					link.SetLinkState(6);
					this.DropLink(link);
				}
				break;
				
			case 4: // Detaching (Receive Detach)
				// While detaching, only DETACH (22) counts. An error in it throws, and otherwise
				// state 6 releases the wait in PerformAction.
				if (frame.PerformativeCode() != 22)
					return;

				error = ((DetachFrame) frame.Performative()).GetError();
				if (error != null)
					throw new AmqpException(600, FormatError(error, 2));
				
				link.SetLinkState(6);
				break;
		}
	}
	
	private Frame NextTransferFrame(DataMessage message)
	{
		Frame frame;
		
		// The newest frame still marked unsent is returned first, so a frame that failed with
		// nothing written is retried before new bytes are read.
		int i = message.GetFrameCount() - 1;
		while (i >= 0)
		{
			frame = message.GetFrame(i);
			if (frame.SentState() == 0)
				return frame;
			i--;
		}
		
		// null tells the send loops the message is done: every byte has been framed and every
		// frame sent.
		if (message.GetRemainingBytes() <= 0)
			return null;

		MessageSegment session = message.GetSession();
		LinkState link = message.GetLink();

		frame = BuildTransfer(link, null);
		
		TransferFrame transfer = (TransferFrame) frame.Performative();
		transfer.SetDeliveryId(message.GetDeliveryId());
		transfer.SetMore(true);
		if (link.GetSndSettleMode() == 2)
			transfer.SetSettled(message.IsSettled());
		
		// The frame, its header and transfer included, stays within the negotiated frame size.
		long room = negotiatedFrameSize - frame.Encode().Length;
		int size = (int) (room < link.GetMaxMessageSize() ? room : link.GetMaxMessageSize());
		byte[] chunk = message.GetRemainingBytes() > size ? new byte[size] : new byte[(int) message.GetRemainingBytes()];
		
		// The warning is raised only for the first chunk, when nothing has been read yet.
		if (message.GetReadOffset() == 0)
		{
			if (message.GetValueType() != 16 && (!EncodingHelper.IsNullOrEmpty(message.GetContentEncoding()) || !EncodingHelper.IsNullOrEmpty(message.GetContentType())))
			{
				this.OnError(202, "Warning: ContentType and ContentEncoding are ignored unless message's ValueType is mvtBinary (16).");
			}
		}
		
		message.ReadBytes(chunk, size);
		frame.SetPayload(chunk);
		transfer.SetMore(message.GetRemainingBytes() > 0);

		message.AddFrame(frame);
		frame.SetMessage(message);
		frame.SetLink(link);

		frame.SetSession(session);
		return frame;
	}
	
	/// <summary>
	/// Every frame of the message is sent before returning. The loop waits while the link is
	/// blocked and no other send is in progress.
	/// </summary>
	private void SendBlocking(DataMessage message)
	{
		LogInfo("Starting blocking send for message with delivery Id '" + message.GetDeliveryId() + "'.");
		MessageSegment session = message.GetSession();
		LinkState link = message.GetLink();

		try
		{
			link.SetSendingMessage(message);
			Frame frame;
			while ((frame = NextTransferFrame(message)) != null)
			{
				if (!link.IsReadyToSend())
				{
					if (session.GetRemoteIncomingWindow() <= 0)
						LogInfo("Outgoing window for session '" + session.GetName() + "' has been consumed, waiting...");
					if (link.GetLinkCredit() <= 0)
						LogInfo("All credit for link '" + link.GetLinkName() + "' has been consumed, waiting...");

					if (!link.IsSendingInProgress())
					{
						while (!link.IsReadyToSend())
							base.WaitStep();
					}
				}
				
				this.SendFrame(frame);
				frame.SetSentState(1);
				// Credit is consumed once per delivery, on its last frame. Every frame advances
				// the session window.
				if (!((TransferFrame) frame.Performative()).HasMore())
					link.ConsumeCredit();
				session.AdvanceWindow();
			}
			
			message.SetSequence(1);

			// Sender mode 1, or mode 2 with a settled message, finishes at once. Otherwise the
			// call blocks until a disposition removes the message from outgoingMessages.
			if (message.GetLink().GetSndSettleMode() == 1 || (message.GetLink().GetSndSettleMode() == 2 && message.IsSettled()))
			{
				message.GetSession().RemoveMessage(message.GetDeliveryId());
				outgoingMessages.Remove(message);

				this.OnMessageOut(session.GetName(), link.GetLinkName(), message.GetMessageId());
			}
			else
			{
				while (outgoingMessages.IndexOf(message) >= 0)
					base.WaitStep();
			}
			
			link.SetSendingMessage(null);
			LogInfo("Successfully sent message with delivery Id '" + message.GetDeliveryId() + "'.");
		}
		catch (AmqpException ex)
		{
			// Any failure aborts the delivery and removes the message before rethrowing.
			AbortSend(message);
			throw ex;
		}
	}
	
	/// <summary>
	/// Sends at most one frame per call. DoEvents keeps calling it through the link's sending
	/// message until every frame is out.
	/// </summary>
	private void SendNonBlocking(DataMessage message)
	{
		LogInfo("Starting non-blocking send for message with delivery Id '" + message.GetDeliveryId() + "'.");
		MessageSegment session = message.GetSession();
		LinkState link = message.GetLink();

		// A blocked link gets no frame, only a log line giving the reason, unless a send is
		// already in progress on it.
		if (!link.IsReadyToSend() && !link.IsSendingInProgress())
		{
			LogInfo(link.GetBlockedReason());
			return;
		}

		Frame frame = NextTransferFrame(message);
		link.SetSendingMessage(message);
		link.UpdateStateFlag(4);
		
		try
		{
			this.SendFrame(frame);
			frame.SetSentState(1);
		}
		catch (AmqpException ex)
		{
			// On 135 the frame stays marked unsent, so the next call's NextTransferFrame returns
			// it again. Any other code aborts the send.
			if (ex.GetCode() != 135)	//OperationWouldBlock
			{
				AbortSend(message);
				throw ex;
			}
			else
				return;
		}
		
		// Once every byte is out, the link is freed. Settled-on-send modes report MessageOut at
		// once, and others wait for a disposition.
		if (message.GetRemainingBytes() <= 0) //all sent
		{
			message.SetSequence(1);
			link.SetSendingMessage(null);
			
			if (link.UpdateStateFlag(5))
				NotifyLinkReadyToSend(link.GetLinkName());

			if (link.GetSndSettleMode() == 1 || (link.GetSndSettleMode() == 2 && message.IsSettled()))
			{
				session.RemoveMessage(message.GetDeliveryId());
				outgoingMessages.Remove(message);

				this.OnMessageOut(session.GetName(), link.GetLinkName(), message.GetMessageId());
			}
		}

		if (!((TransferFrame) frame.Performative()).HasMore())
			link.ConsumeCredit();
		session.AdvanceWindow();
		LogInfo("Successfully sent message with delivery Id '" + message.GetDeliveryId() + "'.");
	}
	
	private void AbortSend(DataMessage message)
	{
		// A delivery cut into several frames and not all sent yet is aborted.
		Frame frame = NextTransferFrame(message);
		// A delivery spread over several frames and not finished is ended by an aborted transfer,
		// so the peer can drop what it received. A single-frame delivery is only removed.
		if (frame != null && (message.GetFrameCount() > 1 || ((TransferFrame) frame.Performative()).HasMore()))
		{
			((TransferFrame) frame.Performative()).SetAborted(true);
			this.SendFrame(frame);
		}

		outgoingMessages.Remove(message);
		message.GetLink().SetSendingMessage(null);
		message.GetSession().RemoveMessage(message.GetDeliveryId());
	}
	
	//Logging helpers:
	private void LogFrame(Frame frame, bool outgoing)
	{
		// The SASL init frame, whose initial response is built from the credentials, is logged
		// without a hex dump.
		if (logLevel < 3)
			return;
		
		LogEntry entry = new LogEntry();
		
		long code = frame.PerformativeCode();
		entry.AppendFormat("[AMQP] %s packet type (%d) %s.\r\n", new object[] { outgoing ? "Outgoing" : "Incoming", (int) code, GetPerformativeName(code) });
		if (code != 65)
			entry.AppendHexDump(frame.Encode());
		
		OnLog(3, entry.GetText(), "Frame");
	}
	
	private void LogInfo(string message)
	{
		LogAt(1, message, "Info");
	}

	private void LogDebug(string message, string logType)
	{
		LogAt(3, message, logType);
	}

	private void LogAt(int level, string message, string logType)
	{
		// Lower levels are more important. Info messages use 1 and debug and frame messages use 3.
		if (level > logLevel) return;
		
		OnLog(level, message, logType);
	}
	
	/// <summary>
	/// Gives the names used in frame logs and in ExpectFrame's messages. Unlisted codes show their
	/// number.
	/// </summary>
	public static string GetPerformativeName(long code)
	{
		if (code == 0)
			return "EMPTY";
		if (code == 16)
			return "OPEN";
		if (code == 17)
			return "BEGIN";
		if (code == 18)
			return "ATTACH";
		if (code == 20)
			return "TRANSFER";
		if (code == 19)
			return "FLOW";
		if (code == 21)
			return "DISPOSITION";
		if (code == 22)
			return "DETACH";
		if (code == 24)
			return "CLOSE";
		if (code == 23)
			return "END";
		if (code == 64)
			return "SASL_MECHANISM";
		if (code == 66)
			return "SASL_CHALLENGE";
		if (code == 65)
			return "SASL_INIT";
		if (code == 67)
			return "SASL_RESPONSE";
		if (code == 68)
			return "SASL_OUTCOME";
		return "UNKNOWN FRAME (" + code + ")";
	}

////////
//The following (mostly) test for/return various protocol artifacts, etc.
////////

	public static void ExpectFrame(Frame frame, int expected)
	{
		// Throws 600 naming both the expected and the received performative.
		if (frame.PerformativeCode() != expected)
		{
			string message = "Expected a " + GetPerformativeName(expected) + " frame, but received a " + GetPerformativeName(frame.PerformativeCode()) + " frame instead.";
			throw new AmqpException(600, message);
		}
	}
	
	private void CheckSaslMechanism(string[] mechanisms)
	{
		if (mechanisms == null)
			throw new AmqpException(600, "AMQP peer doesn't support any SASL mechanisms.");
		
		// The peer's mechanism list is compared after upper-casing each entry, so case does not
		// matter. A null list throws.
		string wanted = saslMode == 1 ? "ANONYMOUS" : "PLAIN";
		bool found = false;
		int i;
		for (i = 0; i < mechanisms.Length; i++)
		{
			if (mechanisms[i].ToUpper().Equals(wanted))
			{
				found = true;
				break;
			}
		}
		
		if (!found)
			throw new AmqpException(600, "AMQP peer doesn't support the '" + wanted + "' SASL mechanism.");
	}
	
	private string GenerateContainerId()
	{
		// The current milliseconds are concatenated with this object's hash code. For example,
		// 1000 and 42 give "100042".
		return Clock.CurrentTimeMillis() + "" + GetHashCode();
	}
	
	private string NewMessageId()
	{
		return EncodingHelper.NewGuid();
	}

	private Frame BuildSaslInit()
	{
		SaslInit init = new SaslInit();
		// Frame type 1 marks a SASL frame. For ANONYMOUS the initial response is the mechanism
		// name's bytes, and PLAIN takes its response from SaslResponder.
		init.SetMechanism(saslMode == 1 ? "ANONYMOUS" : "PLAIN");
		init.SetHostname(GetRemoteHost());
		
		if (saslMode == 1)
		{
			init.SetInitialResponse(EncodingHelper.StringToBytes("ANONYMOUS"));
		}
		else
		{
			SaslResponder responder = new SaslResponder();
			string response = responder.GetResponse(username, password, authorizationIdentity);
			init.SetInitialResponse(EncodingHelper.StringToBytes(response));
		}
		
		Frame frame = new Frame();
		frame.SetFrameType(1);
		frame.SetPerformative(init);
		return frame;
	}
	
	private Frame BuildOpen()
	{
		OpenFrame open = new OpenFrame();
		
		if (containerId.Equals(""))
			containerId = GenerateContainerId();
		open.SetContainerId(containerId);
		
		open.SetHostname(GetRemoteHost());
		open.SetMaxFrameSize(maxFrameSize);
		open.SetChannelMax(maxSessionCount);
		// Seconds are converted to milliseconds, so 15 becomes 15000.
		open.SetIdleTimeout(idleTimeout * 1000);
		
		Frame frame = new Frame();
		frame.SetPerformative(open);
		
		return frame;
	}
	
	private Frame BuildClose()
	{
		CloseFrame close = new CloseFrame();
		Frame frame = new Frame();
		frame.SetPerformative(close);
		return frame;
	}
	
	private Frame BuildBegin(MessageSegment session)
	{
		BeginFrame begin = new BeginFrame();
		begin.SetNextOutgoingId(session.GetNextOutgoingId());
		begin.SetIncomingWindow(session.GetIncomingWindow());
		begin.SetOutgoingWindow(session.GetOutgoingWindow());
		begin.SetHandleMax(maxLinkHandles);
		
		Frame frame = new Frame();
		frame.SetPerformative(begin);
		// The frame goes on the session's local channel; the peer answers with its own channel in
		// the reply.
		frame.SetChannel(session.GetChannel());
		
		return frame;
	}
	
	private Frame BuildEnd(int channel)
	{
		EndFrame end = new EndFrame();
		
		Frame frame = new Frame();
		frame.SetPerformative(end);
		frame.SetChannel(channel);
		
		return frame;
	}
	
	private Frame BuildAttach(LinkState link)
	{
		AttachFrame attach = new AttachFrame();
		
		attach.SetName(link.GetLinkName());
		attach.SetHandle(link.GetHandle());
		// The attach carries this link's own settle modes, addresses and initial delivery count. A
		// receiver gets the peer's values back in its reply.
		attach.SetRole(link.GetRole() == 1);
		attach.SetSndSettleMode(link.GetSndSettleMode());
		attach.SetRcvSettleMode(link.GetRcvSettleMode());
		attach.SetSourceAddress(link.GetSourceAddress());
		attach.SetTargetAddress(link.GetTargetAddress());
		attach.SetMaxMessageSize(link.GetMaxMessageSize());
		attach.SetInitialDeliveryCount(link.GetInitialDeliveryCount());
		
		Frame frame = new Frame();
		frame.SetPerformative(attach);
		frame.SetChannel(link.GetSession().GetChannel());
		
		return frame;
	}
	
	private Frame BuildDetach(LinkState link)
	{
		DetachFrame detach = new DetachFrame();
		// closed is true, so the detach asks for the link to be closed.
		detach.SetClosed(true);
		detach.SetHandle(link.GetHandle());
		
		Frame frame = new Frame();
		frame.SetPerformative(detach);
		frame.SetChannel(link.GetSession().GetChannel());
		
		return frame;
	}
	
	private Frame BuildTransfer(LinkState link, byte[] payload)
	{
		Frame frame = new Frame();
		TransferFrame transfer = new TransferFrame();
		transfer.SetHandle(link.GetHandle());
		// The delivery tag is the link's delivery count as 4 bytes. settled is set only under
		// sender mode 1, and NextTransferFrame sets it for mode 2.
		transfer.SetDeliveryTag(EncodingHelper.LongToBytes(link.GetDeliveryCount(), 4));
		transfer.SetSettled(link.GetSndSettleMode() == 1);
		transfer.SetRcvSettleMode(link.GetRcvSettleMode());
		
		frame.SetPerformative(transfer);
		frame.SetPayload(payload);
		
		frame.SetChannel(link.GetSession().GetChannel());
		
		return frame;
	}
	
	private Frame BuildFlow(MessageSegment session, LinkState link)
	{
		Frame frame = new Frame();
		FlowFrame flow = new FlowFrame();
		flow.SetNextIncomingId(session.GetNextIncomingId());
		flow.SetIncomingWindow(session.GetIncomingWindow());
		flow.SetNextOutgoingId(session.GetNextOutgoingId());
		flow.SetOutgoingWindow(session.GetOutgoingWindow());
		
		// A null link yields a session-only flow, as used to refill the incoming window.
		if (link != null)
		{
			flow.SetHandle(link.GetHandle());
			flow.SetDeliveryCount(link.GetDeliveryCount());
			flow.SetLinkCredit(link.GetLinkCredit());
			flow.SetDrain(link.IsDrain());
		}
		
		frame.SetPerformative(flow);
		frame.SetChannel(session.GetChannel());
		return frame;
	}
	
	private Frame BuildDisposition(int role, long first, bool settled, int channel, DeliveryOutcome deliveryState)
	{
		Frame frame = new Frame();
		DispositionFrame disposition = new DispositionFrame();
		disposition.SetRole(role == 1);
		// Only first is set, so each disposition covers a single delivery.
		disposition.SetFirst(first);
		disposition.SetSettled(settled);
		disposition.SetState(deliveryState);
		
		frame.SetPerformative(disposition);
		frame.SetChannel(channel);
		
		return frame;
	}
	
	private Frame BuildEmptyFrame()
	{
		// A frame with no performative serves as the keep-alive heartbeat sent by DoEvents.
		return new Frame();
	}
	
	private MessageSegment FindSessionByName(string name)
	{
		for (int i = 0; i < sessions.GetCount(); i++)
		{
			MessageSegment session = (MessageSegment)sessions.GetItem(i);
			if (session.GetName().Equals(name)) return session;
		}
		return null;
	}
	
	private MessageSegment FindSessionByRemoteChannel(int channel)
	{
		for(int i = 0; i < sessions.GetCount(); i++)
		{
			MessageSegment session = (MessageSegment)sessions.GetItem(i);
			if(session.GetRemoteChannel() == channel) return session;
		}
		return null;
	}
	
	private MessageSegment FindSessionByChannel(int channel)
	{
		for(int i = 0; i < sessions.GetCount(); i++)
		{
			MessageSegment session = (MessageSegment)sessions.GetItem(i);
			if(session.GetChannel() == channel) return session;
		}
		return null;
	}
	
	private LinkState FindLink(string name)
	{
		for (int i = 0; i < links.GetCount(); i++)
		{
			LinkState link = (LinkState)links.GetItem(i);
			if (link.GetLinkName().Equals(name)) return link;
		}		
		return null;
	}

	private LinkState FindLinkByHandle(long handle)
	{
		for (int i = 0; i < links.GetCount(); i++)
		{
			LinkState link = (LinkState)links.GetItem(i);
			if (link.GetHandle() == handle) return link;
		}		
		return null;
	}

	/// <summary>
	/// Each entry is matched by its first frame, so each message in the list holds at least one
	/// frame.
	/// </summary>
	private DataMessage FindIncomingMessage(long deliveryId)
	{
		for (int i = 0; i < incomingMessages.GetCount(); i++)
		{
			DataMessage message = (DataMessage)incomingMessages.GetItem(i);
			TransferFrame transfer = (TransferFrame)message.GetFrame(0).Performative();
			if (transfer.GetDeliveryId() == deliveryId)
				return message;
		}
		return null;
	}
	
	private string GetSaslErrorText(int code)
	{
		switch (code)
		{
		case 1:
			return "Connection authentication failed due to an unspecified problem with the supplied credentials.";
		case 2:
			return "Connection authentication failed due to a system error.";
		case 3:
			return "Connection authentication failed due to a system error that is unlikely to be corrected without intervention.";
		case 4:
			return "Connection authentication failed due to a transient system error.";
		default:
			return "Unknown SASL code.";
		}
	}
		
	/// <summary>
	/// The scope chooses which extra conditions count as known: 0 for connection, 1 for session, 2
	/// for link. An unknown condition is wrapped in a marker, and info is written one key per line.
	/// </summary>
	private string FormatError(ErrorCondition error, int scope)
	{
		string condition = error.GetCondition();
		if (!IsKnownCondition(scope, condition))
			condition = "UNKNOWN ERROR CONDITION '" + condition + "'";
		
		string text = "Condition: " + condition;
		if (error.HasDescription())
			text = text + "\r\nDescription: " + error.GetDescription();
		if (error.HasInfo())
		{
			text += "\r\nInfo:";
			System.Collections.Hashtable info = error.GetInfo();
			for (System.Collections.IEnumerator keys = Monitors.GetKeys(info); keys.MoveNext(); )
			{
				text = text + "\r\n\t" + keys.Current + " : " + Monitors.GetValue(info, keys.Current);
			}
		}
		return text;
	}
	
	private bool IsKnownCondition(int scope, string condition)
	{
		if ("amqp:internal-error".Equals(condition) ||
			"amqp:not-found".Equals(condition) ||
			"amqp:unauthorized-access".Equals(condition) ||
			"amqp:decode-error".Equals(condition) ||
			"amqp:resource-limit-exceeded".Equals(condition) ||
			"amqp:not-allowed".Equals(condition) ||
			"amqp:invalid-field".Equals(condition) ||
			"amqp:not-implemented".Equals(condition) ||
			"amqp:resource-locked".Equals(condition) ||
			"amqp:precondition-failed".Equals(condition) ||
			"amqp:resource-deleted".Equals(condition) ||
			"amqp:illegal-state".Equals(condition) ||
			"amqp:frame-size-too-small".Equals(condition))
			return true;
		
		if (scope == 0)
		{
			if ("amqp:connection:forced".Equals(condition) ||
			"amqp:connection:framing-error".Equals(condition) ||
			"amqp:connection:redirect".Equals(condition))
			return true;
		}
		else if (scope == 1)
		{
			if ("amqp:session:window-violation".Equals(condition) ||
			"amqp:session:errant-link".Equals(condition) ||
			"amqp:session:handle-in-use".Equals(condition) ||
			"amqp:session:unattached-handle".Equals(condition))
			return true;
		}
		else if (scope == 2)
		{
			if ("amqp:link:detach-forced".Equals(condition) ||
			"amqp:link:transfer-limit-exceeded".Equals(condition) ||
			"amqp:link:message-size-exceeded".Equals(condition) ||
			"amqp:link:redirect".Equals(condition) ||
			"amqp:link:stolen".Equals(condition))
			return true;
		}
		
		return false;
	}
	
	private int NextChannel()
	{
		// The search starts from the last channel returned and wraps to 0 after 65534. If it comes
		// back to the start with every channel in use, it throws 603.
		int start = nextChannel;
		do
		{
			if (FindSessionByChannel(nextChannel) == null)
				return nextChannel;
			nextChannel = (nextChannel + 1) % 65535;
		} while (nextChannel != start);
		
		throw new AmqpException(603, "The maximum number of channels has been reached.");
	}

	private long NextLinkHandle()
	{
		// Works like NextChannel over the link list, wrapping to 0 after 4294967294.
		long start = nextHandle;
		do
		{
			if (this.FindLinkByHandle(nextHandle) == null)
				return nextHandle;
			nextHandle = (nextHandle + 1) % 4294967295L;
		} while (nextHandle != start);
		
		throw new AmqpException(603, "The maximum number of link handles has been reached.");
	}
	
	/// <summary>
	/// Returns -1 when no link has the name; this value is passed to the listener as is.
	/// </summary>
	private int IndexOfLink(string name)
	{
		for(int i = 0; i < links.GetCount(); i++)
		{
			LinkState link = (LinkState)links.GetItem(i);
			if(link.GetLinkName().Equals(name)) return i;
		}
		return -1;
	}
	
	private int IndexOfSession(string name)
	{
		for(int i = 0; i < sessions.GetCount(); i++)
		{
			MessageSegment session = (MessageSegment)sessions.GetItem(i);
			if(session.GetName().Equals(name)) return i;
		}
		return -1;
	}
	
	/// <summary>
	/// After the attach is sent, the thread waits for the peer's reply to set state 3. It fails if
	/// the session is dropped meanwhile. On any failure, the link is taken out of its session and
	/// the list when removeOnFailure is set, and the exception is wrapped.
	/// </summary>
	private bool AttachLink(LinkState link, bool removeOnFailure)
	{
		try
		{
			this.SendFrame(this.BuildAttach(link));
			link.SetLinkState(1);
			
			// Block our thread until our link is opened, or the peer refuses it by ending the session
			while (link.GetLinkState() != 3)
			{
				if (link.GetSession() == null)
					throw new AmqpException(600, "The AMQP peer ended the session.");
				base.WaitStep();
			}
			
			return true;
		}
		catch (System.Exception ex)
		{
			if (removeOnFailure && link.GetSession() != null)
			{
				link.GetSession().RemoveLink(link);
				link.SetSession(null);
				links.Remove(link);
			}
			
			throw new AmqpException(ex);
		}
	}
	
	private void DropSession(MessageSegment session)
	{
		// Each link's session is cleared before it leaves the list, so loops waiting on that link
		// see the null and stop.
		sessions.Remove(session);
		for (int i = 0; i < session.GetLinkCount(); i++)
		{
			session.GetLink(i).SetSession(null);
			links.Remove(session.GetLink(i));
		}
	}
	
	private void DropLink(LinkState link)
	{
		// The link leaves the global list and its session. Clearing its session ends any wait that
		// checks for it.
		links.Remove(link);
		MessageSegment session = link.GetSession();
		session.RemoveLink(link);
		link.SetSession(null);
	}
}
}
