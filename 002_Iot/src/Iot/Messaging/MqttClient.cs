using System;
using System.Windows.Forms;

#pragma warning disable 1591, 618

namespace Iot.Messaging
{
	/// <summary>
	/// Keeps four packet queues plus a set of connection fields that every other member reads, and
	/// routes every transport operation through the private Transport* helpers so the same MQTT
	/// logic works over either transport.
	/// </summary>
	sealed class MqttClient : ConnectionBase
	{
		/// <summary>
		/// Holds received bytes until they form whole packets; ParsePacket removes each complete
		/// packet and leaves a trailing partial one here for the next call.
		/// </summary>
		ByteStream			receiveBuffer = new ByteStream();
		/// <summary>
		/// Holds the unsent tail of a packet after a partial send; SendPacket flushes it before
		/// anything new so bytes reach the server in order.
		/// </summary>
		ByteStream			pendingBytes = new ByteStream();
		/// <summary>
		/// Outgoing QoS 1 and 2 publishes waiting for their acknowledgement, each carrying an ack
		/// state from 0 to 4 in StateNames.
		/// </summary>
		NativeList			outgoingMessages = new NativeList();
		/// <summary>
		/// Incoming QoS 2 publishes waiting for PUBREL; a QoS 1 publish is added and removed again
		/// within the same HandlePacket call.
		/// </summary>
		NativeList			incomingMessages = new NativeList();
		/// <summary>
		/// SUBSCRIBE and UNSUBSCRIBE packets waiting for SUBACK or UNSUBACK, matched by packet id.
		/// </summary>
		NativeList			subUnsubPackets = new NativeList();
		NativeList			otherPackets = new NativeList();
		
		/// <summary>
		/// Next candidate packet id, kept in 1..65535 and wrapped back to 1 by NextPacketId.
		/// </summary>
		int			lastPacketId = 1;
		/// <summary>
		/// 0 means disconnected, 1 means CONNECT was sent and CONNACK is awaited, 2 means the
		/// server accepted the connection.
		/// </summary>
		int			connectionState = 0;
		int			logLevel = 1;
		/// <summary>
		/// 0 means nothing pending, 1 means a send stopped partway and bytes wait in pendingBytes,
		/// 2 means the transport signalled readiness and the next ServiceTick should flush them.
		/// </summary>
		int			sendState = 0;
		/// <summary>
		/// Retain and duplicate apply to the next Publish call only and are reset to false once
		/// that call returns.
		/// </summary>
		bool		retain = false;
		bool		duplicate = false;
		bool		sessionPresent = false;
		string		topicDelimiter = ",";
		/// <summary>
		/// When non-empty, replaces the qos argument of the next Subscribe call and is then
		/// cleared.
		/// </summary>
		string		topicQosArray = "";
		/// <summary>
		/// Millisecond timestamps used by the keep-alive check; they are updated only while
		/// keepAliveSeconds is above zero, and a pingSentTime of 0 means no PINGREQ is outstanding.
		/// </summary>
		long		lastReceiveTime = 0;
		long		lastSendTime = 0;
		long		pingSentTime = 0;
		/// <summary>
		/// AutoReconnect is the user setting; reconnectEnabled turns true only after a successful
		/// connect and false on every explicit Connect or Disconnect, so reconnection happens only
		/// after a session had been set up.
		/// </summary>
		bool		autoReconnect = false;
		bool		reconnectEnabled = false;
		string		sessionStateFile = "";
		/// <summary>
		/// Age in seconds after which an unacknowledged outgoing message is sent again; 0 turns
		/// republishing off.
		/// </summary>
		int			republishInterval = 60;
		/// <summary>
		/// Packet id of the most recent QoS 1 or 2 publish, or -1 after a QoS 0 publish.
		/// </summary>
		int			outgoingPacketId = -1;
		string		clientId = "";
		string		userName = "";
		string		password = "";
		string		willTopic = "";
		string		willMessage = "";
		/// <summary>
		/// CONNECT flag byte; the default value 2 is the clean session bit, and the setters below
		/// toggle the will, will QoS, will retain, password and user name bits.
		/// </summary>
		int			connectFlags = 2;
		/// <summary>
		/// Keep-alive period in seconds sent in CONNECT; 0 turns off the ping logic in ServiceTick.
		/// </summary>
		int			keepAliveSeconds = 0;
		/// <summary>
		/// Protocol level byte written into CONNECT; level 4 is MQTT 3.1.1.
		/// </summary>
		int			protocolVersion = 4;

		/// <summary>
		/// Chosen by SetServerUri from the URI scheme and read by every Transport* helper.
		/// </summary>
		bool useWebSocket = false;

		ClientEventForwarder webSocket = null;
		
		string		serverHost = "";
		string		serverUri = "";
  		/// <summary>
  		/// Stays null when the owner is not a ClientEventSink, in which case all events are
  		/// dropped.
  		/// </summary>
  		ClientEventSink	eventSink = null;
		/// <summary>
		/// Queue for events raised on threads other than waitingThread, drained by ServiceTick on
		/// that thread.
		/// </summary>
		PendingAction pendingActions = null;

		/// <summary>
		/// The default port 1883 is the standard unencrypted MQTT port; ToggleTlsPort swaps it for
		/// 8883.
		/// </summary>
		public MqttClient(object owner, object syncObject) : base(owner, syncObject)
		{
			if (owner is ClientEventSink) { eventSink = (ClientEventSink)owner; }

			pendingActions = new PendingAction(this);
			webSocket = new ClientEventForwarder(this);
			SetCharset("UTF-8");
			SetRemotePort(1883);
		}

	
		/// <summary>
		/// Both conditions are needed: CONNACK having been accepted and the underlying transport
		/// still being open.
		/// </summary>
		public bool IsConnected()
		{ return (connectionState == 2 && TransportConnected()); }


		/// <summary>
		/// Passing true always attempts a connect with the stored URI and port, so calling it while
		/// already connected ends in the "Already connected" exception from EnqueueAction; passing
		/// false disconnects only when connected.
		/// </summary>
		public void SetConnected(bool connected)
		{
			if (connected)
				Connect(GetServerUri(), GetRemotePort());
			else if (IsConnected())
				Disconnect();
		} 

	
		
		public string GetServerHost()
		{ return serverHost; }

		/// <summary>
		/// The same value is also set as the base connection's local host, and TransportConnect
		/// hands it to the WebSocket forwarder as its local host.
		/// </summary>
		public void SetServerHost(string host)
		{
			serverHost = host;
            base.SetLocalHost(host);
		}

		public void SetServerUri(string uri)
		{
			useWebSocket = (uri.ToLower().StartsWith("ws://") || uri.ToLower().StartsWith("wss://"));
			serverUri = uri; 
		}

		public string GetServerUri()
		{ return serverUri; }
		
		
		public string GetClientId()
		{ return clientId; }

		public void SetClientId(string id)
		{ clientId = id; }
		
		
		public int GetKeepAliveSeconds()
		{ return keepAliveSeconds; } 

		/// <summary>
		/// This setter and the will setters below refuse changes whenever connectionState is not 0,
		/// which includes the connecting state 1.
		/// </summary>
		public void SetKeepAliveSeconds(int seconds)
		{
			if (connectionState != 0) throw new AmqpException(212, "Cannot change KeepAliveInterval when already connected.");

			keepAliveSeconds = seconds;
		}
		
			
		public string GetWillTopic()
		{ return willTopic; }

		/// <summary>
		/// Bit 4 is the will flag, kept in step with whether a will topic is present.
		/// </summary>
		public void SetWillTopic(string topic)
		{
			if (connectionState != 0) throw new AmqpException(212, "You cannot change WillTopic when already connected.");
			if (topic == null || topic.Length == 0) { connectFlags &= ~4; willTopic = ""; }	
			else { connectFlags |= 4; willTopic = topic; }
		}

					
		public string GetPassword()
		{ return password; }

		/// <summary>
		/// Bit 64 is the password flag; BuildConnectPacket clears it again when no user name is
		/// set.
		/// </summary>
		public void SetPassword(string value)
		{ if (value == null || value.Length == 0) { connectFlags &= ~64; password = ""; } else { connectFlags |= 64; password = value; } }

		public string GetUserName()
		{ return userName; }

		/// <summary>
		/// Bit 128 is the user name flag.
		/// </summary>
		public void SetUserName(string value)
		{ if (value == null || value.Length == 0) { connectFlags &= ~128; userName = ""; } else { connectFlags |= 128; userName = value; } }

					   
		public string GetWillMessage()
		{ return willMessage; }

		/// <summary>
		/// No flag bit belongs to the message; it is written into CONNECT only when a will topic is
		/// set.
		/// </summary>
		public void SetWillMessage(string message)
		{
			if (connectionState != 0) throw new AmqpException(212, "You cannot change WillMessage when already connected.");
			willMessage = message;
		}
		
		
		/// <summary>
		/// The clean session bit is not guarded by connectionState; RestoreSession clears it so the
		/// server keeps the restored session.
		/// </summary>
		public bool GetCleanSession()
		{ return ((connectFlags & 2) > 0); } 

		public void SetCleanSession(bool clean)
		{ if (clean) connectFlags |= 2; else connectFlags &= ~2; }


		public bool GetWillRetain()
		{ return ((connectFlags & 32) > 0); }

		public void SetWillRetain(bool value)
		{
			if (connectionState != 0) throw new AmqpException(212, "You cannot change WillRetain when already connected.");
			if (value) connectFlags |= 32; else connectFlags &= ~32;
		}

		
		/// <summary>
		/// Will QoS sits in bits 3 and 4 (mask 24); for QoS 2 the stored bits are 16, and (16 &amp;
		/// 24) &gt;&gt; 3 gives back 2.
		/// </summary>
		public int GetWillQoS()
		{ return (connectFlags & 24) >> 3; }

		public void SetWillQoS(int qos)
		{
			if (connectionState != 0) throw new AmqpException(212, "You cannot change WillQoS when already connected.");
			// The old QoS bits are cleared first so that lowering the value, for example from 2 to
			// 1, leaves no stale bit behind.
			ValidateQos(qos); connectFlags &= ~24; if (qos > 0) connectFlags |= qos << 3;
		}

		
		public int GetLogLevel()
		{ return logLevel; } 

		public void SetLogLevel(int level)
		{ logLevel = level; }
		

		public NativeList GetOutgoingMessages()
		{ return outgoingMessages; }

		public NativeList GetIncomingMessages()
		{ return incomingMessages; }

		/// <summary>
		/// Reports ready only when the transport is idle and no leftover bytes from a partial send
		/// remain.
		/// </summary>
		public override bool GetReadyToSend()
		{ return (TransportIdle() && pendingBytes.GetLength() == 0); }


		/// <summary>
		/// For a query the current value comes back as text; otherwise the value is applied and ""
		/// is returned, and names not matched here go to the WebSocket or base handler depending on
		/// the current transport.
		/// </summary>
		protected internal override string HandleConfigSetting(FrameReader option)
		{

			if (option.IsNamed("ProtocolVersion"))
			{
			    // ProtocolVersion is read-only here; a set request changes nothing and returns "".
			    if (option.IsQuery())
    			{ return "" + protocolVersion; }
			}
			else if (option.IsNamed("WillQoS"))
			{
                if (option.IsQuery())
                { return "" + GetWillQoS(); }

				SetWillQoS(option.GetInt());
			}
			else if (option.IsNamed("WillRetain"))
			{
                if (option.IsQuery())
                { return "" + GetWillRetain(); }

				SetWillRetain(option.GetBool());
			}
			else if (option.IsNamed("Retain"))
			{
				if (option.IsQuery())
				{ return "" + retain; }

				retain = option.GetBool();
			}
			else if (option.IsNamed("Duplicate"))
			{
                if (option.IsQuery())
                { return "" + duplicate; }

				duplicate = option.GetBool();
			}
			else if (option.IsNamed("SessionPresent"))
			{
				// SessionPresent is answered only while connected; at any other time the query
				// returns "".
				if (option.IsQuery() && IsConnected())
				{ return "" + sessionPresent; }
			}
			else if (option.IsNamed("TopicDelimiter"))
			{
                if (option.IsQuery())
                { return "" + topicDelimiter; }

				topicDelimiter = option.GetString();
			}
			else if (option.IsNamed("TopicQoSArray"))
			{
                if (option.IsQuery())
                { return "" + topicQosArray; }

				topicQosArray = option.GetString();
			}
			else if (option.IsNamed("LogLevel"))
			{
                if (option.IsQuery())
                { return "" + GetLogLevel(); }

				SetLogLevel(option.GetInt());
			}
			else if (option.IsNamed("AutoReconnect"))
			{
                if (option.IsQuery())
                { return "" + autoReconnect; }

				autoReconnect = option.GetBool();
			}
			else if (option.IsNamed("SessionStateFile"))
			{
				if (option.IsQuery())
				{ return "" + sessionStateFile; }

				sessionStateFile = option.GetString();
			}
			else if (option.IsNamed("RepublishInterval"))
			{
                if (option.IsQuery())
                { return "" + republishInterval; }

				republishInterval = option.GetInt();
				// Negative values are clamped to 0, which turns republishing off.
				if (republishInterval < 0) republishInterval = 0;
			}
			else if (option.IsNamed("SendCustomPacket"))
			{
				if (!option.IsQuery())
				{
					// The hex text is sent as a raw packet through SendPacket, bypassing the
					// connection check and ack tracking of EnqueueAction.
					byte[] data = EncodingHelper.FromHex(option.GetValue());
					MqttPacket packet = new MqttPacket(data);
					this.SendPacket(packet);
				}
				
			}
			
			else if (option.IsNamed("OutgoingPacketId") && option.IsQuery())
			{ return "" + outgoingPacketId; }
			
			else
				return useWebSocket ? webSocket.HandleConfigSetting(option) : base.HandleConfigSetting(option);
			
			return "";
		}

		public override void Dispose()
		{
			base.Dispose();
			// The forwarder is disposed after the base connection whether or not it was ever used.
			webSocket.Dispose();
		}

		/// <summary>
		/// Puts the MQTT settings, queues, timers and transport choice back to their constructor
		/// values; eventSink and pendingActions are kept.
		/// </summary>
		public override void Reset()
		{
			base.Reset();

			connectFlags = 2;
			keepAliveSeconds = 0;
			protocolVersion = 4;
			clientId = "";
			userName = "";
			password = "";
			willTopic = "";
			willMessage = "";
			lastPacketId = 1;
			retain = false;
			duplicate = false;
			sessionPresent = false;
			connectionState = 0;
			topicDelimiter = ",";
			topicQosArray = "";
			logLevel = 1;
			receiveBuffer.Clear();
			outgoingMessages.Clear();
			incomingMessages.Clear();
			subUnsubPackets.Clear();
			otherPackets.Clear();
			lastReceiveTime = 0;
			lastSendTime = 0;
			pingSentTime = 0;
			autoReconnect = false;
			reconnectEnabled = false;
			sessionStateFile = "";
			useWebSocket = false;

			// The old forwarder is disposed before a new one replaces it, so no state from a
			// previous WebSocket session survives a Reset.
			webSocket.Dispose();
			webSocket = new ClientEventForwarder(this);

			pendingBytes.Clear();
			sendState = 0;
			republishInterval = 60;
			serverHost = "";
			serverUri = "";

			SetCharset("UTF-8");
			outgoingPacketId = -1;
			SetRemotePort(1883);
		}
		#region Actions Implementation
		/// <summary>
		/// Disconnect errors are swallowed so that Interrupt always runs while syncRoot is held.
		/// </summary>
		public override void Shutdown()
		{
			lock (syncRoot)
			{
				try { SetConnected(false); }
				catch(AmqpException) { }
				Interrupt();
			}
		}
		#endregion
		#region iot Actions

		/// <summary>
		/// Clears reconnectEnabled so a failing explicit connect is not retried automatically;
		/// EnqueueAction then blocks until CONNACK arrives or the attempt fails.
		/// </summary>
		public void Connect(String uri, int port)
		{
			reconnectEnabled = false;
			SetServerUri(uri);
			SetRemotePort(port);
			EnqueueAction(0, BuildConnectPacket());
		}

		public void Disconnect()
		{
			reconnectEnabled = false;
			// Packet type 14 is DISCONNECT, which has no body.
			EnqueueAction(4, new MqttPacket(14));
		}

		/// <summary>
		/// When topicQosArray is set it replaces the single QoS for this call; it is cleared only
		/// after EnqueueAction returns, so a failed subscribe keeps it for the next attempt.
		/// </summary>
		public void Subscribe(String topicFilter, int qos)
		{
			String qosText = "" + qos;
			if (topicQosArray.Length > 0) qosText = topicQosArray;

			// Packet type 8 is SUBSCRIBE; the filter text and QoS text are split with
			// topicDelimiter inside SubscribePacket.
			SubscribePacket packet = new SubscribePacket(8, NextPacketId(), topicFilter, qosText, topicDelimiter);
			EnqueueAction(2, packet);

			topicQosArray = "";
		}

		public void Unsubscribe(String topicFilter)
		{
			// Packet type 10 is UNSUBSCRIBE, which carries no QoS values.
			SubscribePacket packet = new SubscribePacket(10, NextPacketId(), topicFilter, "", topicDelimiter);
			EnqueueAction(3, packet);
		}

		public void PublishText(String topic, int qos, String message)
		{
			Publish(topic, qos, EncodingHelper.StringToBytes(message));
		}

		/// <summary>
		/// A packet id is taken only for QoS 1 and 2, while QoS 0 uses id 0; the retain and
		/// duplicate flags are consumed here and reset only when EnqueueAction returns without
		/// throwing.
		/// </summary>
		public void Publish(String topic, int qos, byte[] payload)
		{	
			ValidateTopic(topic);
			ValidateQos(qos);

			MqttPacket packet = new PublishPacket(duplicate, qos, retain, topic, qos > 0 ? NextPacketId() : 0, payload);
			EnqueueAction(1, packet);

			duplicate = false;
			retain = false;
		}

		/// <summary>
		/// Writes one "STATE|hex\r\n" line per stored message, outgoing first and then incoming, so
		/// RestoreSession can rebuild both queues; the text also goes to sessionStateFile when that
		/// is set and is returned either way.
		/// </summary>
		public String SaveSession()
		{
			LogEntry data = new LogEntry();

			LogVerbose("Saving session data...", "Session");

			lock (syncRoot)
			{

				LogDebug("Outgoing messages count: " + outgoingMessages.GetCount(), "Session");

				for (int i = 0; i < outgoingMessages.GetCount(); i++)
				{
					PublishPacket msg = (PublishPacket)outgoingMessages.GetItem(i);
					data.Append(StateNames[msg.GetAckState()] + "|" + EncodingHelper.ToHex(msg.ToBytes()) + "\r\n");
				}

				// The separator line holds only a space, so RestoreSession trims it to empty and
				// skips it; queue membership on restore depends on the state name alone.
				if (incomingMessages.GetCount() > 0) data.Append(" \r\n");

				LogDebug("Incoming messages count: " + incomingMessages.GetCount(), "Session");

				for (int i = 0; i < incomingMessages.GetCount(); i++)
				{
					PublishPacket msg = (PublishPacket)incomingMessages.GetItem(i);
					// Incoming QoS 1 entries are skipped, so only QoS 2 messages waiting for
					// PUBREL are written on the incoming side.
					if (msg.GetQos() == 1) continue;

					data.Append(StateNames[msg.GetAckState()] + "|" + EncodingHelper.ToHex(msg.ToBytes()) + "\r\n");
				}
			}

			if (sessionStateFile.Length > 0)
			{
				LogVerbose("Saving session data to file '" + sessionStateFile + "'...", "Session");
				TextFileWriter writer = null;
                
				try
				{
					writer = new TextFileWriter(sessionStateFile);
					writer.Write(data.ToText());
					writer.Flush();
				}
                catch (System.IO.IOException ioEx)
                {
                    // Only IOException is wrapped into the 305 error; other exceptions from the
                    // writer propagate unchanged.
                    throw new AmqpException(305, "Failed to save session data to file '" + sessionStateFile + "': " + AmqpException.GetMessageText(ioEx));
                }
				finally
				{
					if (writer != null)
					{
						// Errors while closing are ignored so they cannot replace the result or an
						// exception already thrown.
						try { writer.Close(); }
						catch (Exception) { }
					}
				}
			}

			LogVerbose("Successfully saved session data.", "Session");
			
			return data.GetText();
		}

		/// <summary>
		/// When sessionStateFile is set, the file content replaces the sessionData argument
		/// entirely; each non-blank line such as "OUTGOING_WAIT_PUBACK|&lt;hex&gt;" is parsed back
		/// into a PublishPacket with state 0 and appended to outgoingMessages.
		/// </summary>
		public void RestoreSession(String sessionData)
		{
			if (sessionStateFile.Length > 0)
			{
                LogVerbose("Restoring session data from file '" + sessionStateFile + "'...", "Session");
				BinaryFileReader reader = null;

				try
				{
					reader = new BinaryFileReader(sessionStateFile);
					// The whole file is read into one buffer sized from the reader's length and
					// decoded as a single string.
					byte[] buffer = new byte[reader.GetLength()];
					reader.Read(buffer, 0, buffer.Length);
					sessionData = EncodingHelper.BytesToString(buffer);
				}
                catch (System.IO.IOException ioEx)
                {
                    throw new AmqpException(305, "Failed to restore session data from file '" + sessionStateFile + "': " + AmqpException.GetMessageText(ioEx));
                }
				finally
				{
					if (reader != null)
					{
						try { reader.Close(); }
						catch (Exception) { }
					}
				}
			}
            else
            {
                LogVerbose("Restoring session data...", "Session");
            }

			PublishPacket message = null;
			try
			{
				string[] lines = EncodingHelper.Split(sessionData, "\r\n");

				for (int i = 0; i < lines.Length; i++)
				{
					if (lines[i].Trim().Length == 0)
						continue;
                    
					string[] parts = EncodingHelper.Split(lines[i], "|");
					// Any AmqpException raised in this loop, including the more specific ones
					// here, is rethrown by the catch below as the generic 504 error; entries
					// parsed before a malformed line stay in the queues.
					if (parts.Length < 2) throw new AmqpException(504, "The state data entry is malformed.");

					string stateName = parts[0].Trim();
					string encoded = parts[1].Trim();

					int state = GetStateIndex(stateName);
					if (state == -1) throw new AmqpException(504, "The message state is invalid.");

					message = (PublishPacket)MqttPacket.ParsePacket(new ByteStream(EncodingHelper.FromHex(encoded)));
					if (message == null) throw new AmqpException(504, "The message data is malformed.");

					message.SetAckState(state);

					// States 0 to 4 are the OUTGOING_* names and 5 to 9 the INCOMING_* names in
					// StateNames.
					if (state >= 0 && state <= 4) outgoingMessages.Add(message);
					else incomingMessages.Add(message);
				}
			}
			catch (AmqpException)
			{
				throw new AmqpException(504, "The message data is malformed.");
			}
			// Clean session is turned off so the server keeps the session state matching the
			// restored queues.
			SetCleanSession(false);

			LogVerbose("Successfully restored session data.", "Session");;
		}

		/// <summary>
		/// Only the two default ports are swapped; with TLS on, 1883 becomes 8883, with TLS off,
		/// 8883 becomes 1883, and any other port is left alone.
		/// </summary>
		public override void ToggleTlsPort()
		{
			if (GetSSLEnabled() && GetRemotePort() == 1883) SetRemotePort(8883);
			if (!GetSSLEnabled() && GetRemotePort() == 8883) SetRemotePort(1883);
		}
		
		/// <summary>
		/// Parses in a loop until ParsePacket returns null, so one chunk can carry several packets
		/// and a trailing partial packet waits in receiveBuffer for more bytes.
		/// </summary>
		public override void ProcessReceivedBytes(byte[] data, bool last)
		{
			receiveBuffer.WriteBytes(data);
			MqttPacket packet = null;
			while ((packet = MqttPacket.ParsePacket(receiveBuffer)) != null) HandlePacket(packet);
		}

		public override void OnConnected(int code, string description)
		{
			if (eventSink != null)
			{
  		        // A success report that arrives before CONNACK has been accepted is swallowed, so
  		        // the Connected event fires for MQTT success only (from EnqueueAction), while
  		        // failure codes always pass through.
  		        if (code == 0 && description.Equals("OK") && !IsConnected()) return;
				eventSink.FireConnected(code, description);
			}
		}

		public override void OnConnectionStatus(string connectionEvent, int code, string description, string detail)
		{
			if (eventSink != null) { eventSink.FireConnectionStatus(connectionEvent, code, description); }
		}

		public override void OnDisconnected(int code, string description)
		{
			// Resets the MQTT state whenever the transport reports a disconnect, so IsConnected
			// turns false even without a DISCONNECT packet.
			connectionState = 0;
			if (eventSink != null) { eventSink.FireDisconnected(code, description); }
		}

		public override void OnError(int code, string description)
		{
			if (eventSink != null) { eventSink.FireError(code, description); }
		}

		public override void OnReadyToSend()
		{
			// When leftover bytes wait after a partial send, readiness only moves sendState to 2
			// so ServiceTick flushes them; the ReadyToSend event is raised only when nothing is
			// left over.
			if (pendingBytes.GetLength() > 0 && sendState == 1)
				sendState = 2;

			else if (eventSink != null)
			{
				eventSink.FireReadyToSend();
			}
		}

		public void RaiseLog(int level, string message, string logType)
		{
			if (eventSink != null) { eventSink.FireLog(level, message, logType); }
		}

		public void RaiseMessageIn(int packetId, string topic, int qos, byte[] payload, bool retained, bool dup)
		{
			// Events raised on a thread other than waitingThread are queued and handed to the waitingThread thread. This
			// thread then waits until they are dispatched, or until pendingError is set.
			if (waitingThread != null && Monitors.GetCurrentThread() != waitingThread)
			{
                pendingActions.QueueMessageIn(packetId, topic, qos, payload, retained, dup);
                PumpCallbacks();
			}
			else if (eventSink != null) { eventSink.FireMessageIn(packetId, topic, qos, payload, retained, dup); }
		}

		/// <summary>
		/// Follows the same hand-off as RaiseMessageIn, and so do the three Raise methods after it.
		/// </summary>
		public void RaiseSubscribed(string topicFilter, int qos, int resultCode)
		{
			if (waitingThread != null && Monitors.GetCurrentThread() != waitingThread)
			{
			    pendingActions.QueueSubscribed(topicFilter, qos, resultCode);
			    PumpCallbacks();
		    }
		    else if (eventSink != null) { eventSink.FireSubscribed(topicFilter, qos, resultCode); }
		}

		public void RaiseUnsubscribed(String topicFilter)
		{
			if (waitingThread != null && Monitors.GetCurrentThread() != waitingThread)
			{
			pendingActions.QueueUnsubscribed(topicFilter);
			PumpCallbacks();
			}
			else if (eventSink != null) { eventSink.FireUnsubscribed(topicFilter); }
		}

		public void RaiseMessageAck(int packetId, int direction, int index)
		{
			if (waitingThread != null && Monitors.GetCurrentThread() != waitingThread)
			{
			pendingActions.QueueMessageAck(packetId, direction, index);
			PumpCallbacks();
			}
			else if (eventSink != null) { eventSink.FireMessageAck(packetId, direction, index); }
		}

		public void RaiseMessageOut(int packetId, string topic, int qos, byte[] payload, bool retained, bool dup)
		{
			if (waitingThread != null && Monitors.GetCurrentThread() != waitingThread)
			{
			pendingActions.QueueMessageOut(packetId, topic, qos, payload, retained, dup);
			PumpCallbacks();
			}
			else if (eventSink != null) { eventSink.FireMessageOut(packetId, topic, qos, payload, retained, dup); }
		}
		
		internal void PumpCallbacks()
		{
			// Wakes threads waiting on syncRoot so the waiting thread can run ServiceTick and
			// dispatch the queued events.
			Monitors.PulseAll(syncRoot);

			// Polls in 20 ms steps. The loop ends once the queued events have been dispatched by
			// ServiceTick on the waitingThread thread, or when pendingError becomes non-null.
			while (pendingError == null && !pendingActions.IsIdle())
				Monitors.Sleep(syncRoot, 20);
		}

		/// <summary>
		/// Runs in this order: a transport tick that may trigger Reconnect, dispatch of queued
		/// events on waitingThread, then under syncRoot the flush of leftover bytes, the keep-alive
		/// check and republishing of stale messages.
		/// </summary>
		internal override void ServiceTick(int timeout)
		{
			try
			{
				TransportServiceTick(timeout);
			}
			catch(AmqpException ex)
			{
				// Reconnection is attempted only when the user enabled AutoReconnect and a
				// connection had succeeded; in every other case the transport error propagates to
				// the caller.
				if (reconnectEnabled && autoReconnect)
				{
					OnError(ex.GetCode(), ex.GetDescription());
					Reconnect();
				}
				else
					throw(ex);
			}
			finally
			{
				// Queued events are dispatched only on the waitingThread thread, even when the tick failed.
				if (Monitors.GetCurrentThread() == waitingThread)
					pendingActions.Dispatch();
			}
			
				lock (syncRoot)
			{
				if (IsConnected())
				{
					
					bool failed = false;
					if (sendState == 2)
					{
						// A failed flush skips keep-alive and republishing for this tick; after a
						// partial send FlushPending sets sendState to 1 to await readiness, and
						// otherwise sendState stays 2 and the flush is tried again next tick.
						try { FlushPending(); } catch (Exception) { failed = true; }
						// OnReadyToSend runs while sendState is still 2 but pendingBytes is empty,
						// so it raises ReadyToSend to the user, and only then is sendState reset
						// to 0.
						if (!failed) { OnReadyToSend(); sendState = 0; }
					}
					
					if (GetKeepAliveSeconds() > 0 && !failed)
					{
						long now = Clock.CurrentTimeMillis();
						// A PINGREQ goes out, while no ping is outstanding, when nothing has been
						// received or nothing has been sent for a full keep-alive period. With 30
						// seconds, silence of more than 30000 ms in either direction triggers it.
						if (pingSentTime == 0 && ((now - lastReceiveTime > GetKeepAliveSeconds() * 1000) || (now - lastSendTime > GetKeepAliveSeconds() * 1000)))
						{
							// Packet type 12 is PINGREQ.
							SendPacket(new MqttPacket(12));

							pingSentTime = now;
						}
						// With a keep-alive of 30 and a PINGREQ sent at time t, no PINGRESP by t +
						// 30001 ms ends the connection and throws error 201.
						if (pingSentTime > 0 && (now - pingSentTime > GetKeepAliveSeconds() * 1000))
						{
							Disconnect();
							throw new AmqpException(201, "MQTT server failed to send PINGRESP within " + GetKeepAliveSeconds() + " seconds.");
						}
					}

					if (republishInterval > 0 && !failed)
					{
						// With an interval of 60 and a current time of 100000 ms the threshold is
						// 40000, so a message stamped 39000 is resent and one stamped 41000 is
						// not.
						long threshold = Clock.CurrentTimeMillis() - republishInterval * 1000;
						for (int i = 0; i < outgoingMessages.GetCount(); i++)
						{
							PublishPacket message = (PublishPacket)outgoingMessages.GetItem(i);
							if (threshold > message.GetTimestamp())
								Resend(message, "RepublishInterval expired: ");
						}
					}
				}
			}
		}

		/// <summary>
		/// Every action runs under syncRoot; action 0 connects, 1 publishes, 2 subscribes, 3
		/// unsubscribes and 4 disconnects, and with a connection timeout above zero the blocking
		/// actions wait in WaitStep until their queue drains.
		/// </summary>
		private void EnqueueAction(int action, MqttPacket packet)
		{
			lock (syncRoot)
			{
				TransportCheck();
				
				switch (action)
				{
					case 0:
						if (connectionState == 2) throw new AmqpException(104, "Already connected. To reconnect, close the current connection first.");
						// The current timeout is saved and replaced by the value from GetConnectTimeout(), or 60
						// when both are zero, so the CONNACK wait below cannot hang with no limit.
						// It is restored in finally.
						int savedTimeout = GetConnectionTimeout();
						if (GetConnectTimeout() > 0) SetConnectionTimeout(GetConnectTimeout());
						else if (GetConnectionTimeout() == 0) SetConnectionTimeout(60);
		
						try
						{
							// connectionState must be 1 before the CONNECT goes out, because
							// HandlePacket rejects a CONNACK in any other state.
							TransportConnect(true);
							
							connectionState = 1;
							SendPacket(packet);
							
							// WaitStep is repeated until CONNACK moves the state to 2; if the
							// transport closes meanwhile, the loop fails with 1120 instead of
							// waiting for the timeout.
							while (!IsConnected()) { WaitStep();  if (!TransportConnected()) throw new AmqpException(1120, "Connection dropped by remote host."); }
							
							OnConnectionStatus("Connected to MQTT server.", 0, "OK", "");
							OnConnected(0, "OK");
							// Set only after a full MQTT connect, which is what allows ServiceTick
							// to start Reconnect later.
							reconnectEnabled = true;
							
							// The caller's timeout is put back before ResendOutgoing so resending
							// waits under that timeout rather than the connect one.
							SetConnectionTimeout(savedTimeout);
							
							ResendOutgoing();
						}
						catch (AmqpException ex)
						{
							// A failed connect returns to state 0 and reports the status before
							// rethrowing; reconnectEnabled stays false.
							connectionState = 0;
							OnConnectionStatus("Disconnected from MQTT server.", ex.GetCode(), ex.GetDescription(), "");
							throw (ex);
						}
						finally
						{
							SetConnectionTimeout(savedTimeout);
						}

						break;

					case 4:
						// Disconnecting while not connected does nothing; otherwise DISCONNECT is
						// sent before the transport is closed.
						if (IsConnected())
						{
							SendPacket(packet);
							TransportConnect(false);
							
							connectionState = 0;
							OnConnectionStatus("Disconnected from MQTT server.", 0, "OK", "");
							OnDisconnected(0, "OK");
						}
						break;

					case 1:
						if (!IsConnected()) throw new AmqpException(1117, "Action impossible while not connected.");

						SendPacket(packet);

						if (packet.GetQos() > 0)
						{
							((PublishPacket)packet).SetAckState(packet.GetQos() == 2 ? 1 : 0);
							outgoingMessages.Add(packet);

							outgoingPacketId = packet.GetPacketId();

							if (GetConnectionTimeout() > 0)
							{
								// The wait ends when the whole outgoing queue is empty, so it also
								// waits for earlier messages that are still unacknowledged.
								do { WaitStep(); } while (outgoingMessages.GetCount() > 0);
							}
						}
						else
						{
							PublishPacket published = (PublishPacket)packet;

							outgoingPacketId = -1;
							// No acknowledgement will come for QoS 0, so MessageOut is raised at
							// once with packet id -1.
							RaiseMessageOut(-1, published.GetTopic(), published.GetQos(), published.ReadPayload(), published.IsRetained(), published.HasDuplicateFlag());
						}

						break;

					case 2:
						if (!IsConnected()) throw new AmqpException(1117, "Action impossible while not connected.");

						SendPacket(packet);
						subUnsubPackets.Add(packet);
						if (GetConnectionTimeout() > 0)
						{
							// As with publishing, the wait covers every pending SUBSCRIBE and
							// UNSUBSCRIBE, not just this packet.
							do { WaitStep(); } while (subUnsubPackets.GetCount() > 0);
						}
						break;

					case 3:
						if (!IsConnected()) throw new AmqpException(1117, "Action impossible while not connected.");

						SendPacket(packet);
						subUnsubPackets.Add(packet);
						if (GetConnectionTimeout() > 0)
						{
							do { WaitStep(); } while (subUnsubPackets.GetCount() > 0);
						}
						break;
				}
			}
		}

		/// <summary>
		/// Leftover bytes are flushed first to keep stream order; on a would-block error (135)
		/// after a partial send the unsent tail is kept, so for a 100-byte packet with 40 bytes
		/// sent the last 60 wait in pendingBytes and sendState becomes 1.
		/// </summary>
		private void SendPacket(MqttPacket packet)
		{
			lock (syncRoot)
			{
				if (pendingBytes.GetLength() > 0) FlushPending();

				try
				{
					TransportSend(packet.ToBytes());
				}
				catch (AmqpException ex)
				{
					// A would-block with zero bytes sent is rethrown like any other error, since
					// nothing of the packet went out.
					if (ex.GetCode() == 135 && TransportBytesSent() > 0)
					{
						pendingBytes.WriteBytes(packet.ToBytes(), TransportBytesSent(), packet.ToBytes().Length - TransportBytesSent());
						LogInfo("TCP would block. " + TransportBytesSent() + " out of " + packet.ToBytes().Length + " bytes sent successfully.");
						sendState = 1;
					}
					else
					{
						LogDebug("Failed to send packet.", "Packet");
						throw ex;
					}
				}

				// lastSendTime is only tracked when keep-alive is on, matching the check in
				// ServiceTick.
				if (GetKeepAliveSeconds() > 0) lastSendTime = Clock.CurrentTimeMillis();

				LogPacket(packet, true);
			}
		}

		/// <summary>
		/// Dispatches on the MQTT packet type; any AmqpException raised while handling is passed to
		/// TransportFail instead of reaching the reader, while an unmatched id on PUBACK, PUBREC,
		/// PUBCOMP or PUBREL only raises OnError and returns.
		/// </summary>
		private void HandlePacket(MqttPacket packet)
		{
			if (GetKeepAliveSeconds() > 0) lastReceiveTime = Clock.CurrentTimeMillis();
			
			LogPacket(packet, false);
			
			lock (syncRoot)
			{
				try
				{
					int packetType = packet.GetPacketType();
					switch (packetType)
					{
						case 2: // CONNACK
							if (connectionState == 1)
							{
								// Bit 0 of the first CONNACK byte is the session-present flag and
								// the second byte is the return code; any non-zero code fails the
								// connect with the text from GetConnAckMessage.
								sessionPresent = ((packet.ReadByte() & 0x01) == 0x01);

								int returnCode = packet.ReadByte() & 0xFF;
								if (returnCode != 0)
								{
									connectionState = 0;
									throw new AmqpException(500, GetConnAckMessage(returnCode));
								}

								connectionState = 2;
							}
							else
							{
								throw new AmqpException(500, "Already connected, but received a CONNACK packet.");
							}
							break;

						case 4: // PUBACK
							// For QoS 1 the PUBACK completes delivery: the ack event is raised
							// with the queue index, then the message is removed and MessageOut is
							// raised.
							int pubAckIndex = FindPacket(outgoingMessages, packet.GetPacketId());
							if (pubAckIndex < 0)
							{
								OnError(500, "No unacknowledged packet found in OutgoingMessages queue with Id '" + packet.GetPacketId() + "'.");
								return;
							}
							PublishPacket pubAckMessage = (PublishPacket)outgoingMessages.GetItem(pubAckIndex);

							if (pubAckMessage.GetQos() != 1) throw new AmqpException(500, "Sent a PUBLISH packet with QoS=2, but received a PUBACK packet.");

							RaiseMessageAck(pubAckMessage.GetPacketId(), 0, pubAckIndex);

							outgoingMessages.RemoveItem(pubAckIndex);

							RaiseMessageOut(pubAckMessage.GetPacketId(), pubAckMessage.GetTopic(), pubAckMessage.GetQos(), pubAckMessage.ReadPayload(), pubAckMessage.IsRetained(), pubAckMessage.HasDuplicateFlag());

							break;
						case 5: // PUBREC
							int pubRecIndex = FindPacket(outgoingMessages, packet.GetPacketId());
							if (pubRecIndex < 0)
							{
								OnError(500, "No unacknowledged packet found in OutgoingMessages queue with Id '" + packet.GetPacketId() + "'.");
								return;
							}
							PublishPacket pubRecMessage = (PublishPacket)outgoingMessages.GetItem(pubRecIndex);
							
							if (pubRecMessage.GetQos() != 2) throw new AmqpException(500, "Sent a PUBLISH packet with QoS=1, but received a PUBREC packet.");

							// State 2 (OUTGOING_SEND_PUBREL) covers the PUBREL send, and state 3
							// (OUTGOING_WAIT_PUBCOMP) follows once it has gone out, which is also
							// the state Resend uses to send PUBREL again.
							pubRecMessage.SetAckState(2);
							SendPacket(CreateAck(6, pubRecMessage.GetPacketId()));
							pubRecMessage.SetAckState(3);
							break;

						case 7: // PUBCOMP
							int pubCompIndex = FindPacket(outgoingMessages, packet.GetPacketId());
							if (pubCompIndex < 0)
							{
								OnError(500, "No unacknowledged packet found in OutgoingMessages queue with Id '" + packet.GetPacketId() + "'.");
								return;
							}
							PublishPacket pubCompMessage = (PublishPacket)outgoingMessages.GetItem(pubCompIndex);
							
							if (pubCompMessage.GetQos() != 2) throw new AmqpException(500, "Sent a PUBLISH packet with QoS=1, but received a PUBCOMP packet.");

							RaiseMessageAck(pubCompMessage.GetPacketId(), 0, pubCompIndex);

							outgoingMessages.RemoveItem(pubCompIndex);

							RaiseMessageOut(pubCompMessage.GetPacketId(), pubCompMessage.GetTopic(), pubCompMessage.GetQos(), pubCompMessage.ReadPayload(), pubCompMessage.IsRetained(), pubCompMessage.HasDuplicateFlag());

							break;

						case 9: // SUBACK
							int subAckIndex = FindPacket(subUnsubPackets, packet.GetPacketId());
							if (subAckIndex < 0) throw new AmqpException(500, "No unacknowledged packet found in SubUnsubPackets queue with Id '" + packet.GetPacketId() + "'.");
							SubscribePacket subscribe = (SubscribePacket)subUnsubPackets.GetItem(subAckIndex);
							// ReadAcknowledgement fills the return payload; one Subscribed event
							// is raised per return byte, paired by position with the filters and
							// QoS levels.
							subscribe.ReadAcknowledgement(packet);

							String[] topics = subscribe.GetTopicFilters();
							int[] qosLevels = subscribe.GetQosLevels();
							byte[] results = subscribe.GetReturnPayload();

							for (int i = 0; i < subscribe.GetReturnPayload().Length; i++)
							{
								RaiseSubscribed(topics[i], qosLevels[i], results[i]);
							}

							subUnsubPackets.RemoveItem(subAckIndex);
							
							break;

						case 11: // UNSUBACK
							int unsubAckIndex = FindPacket(subUnsubPackets, packet.GetPacketId());
							if (unsubAckIndex < 0) throw new AmqpException(500, "No unacknowledged packet found in SubUnsubPackets queue with Id '" + packet.GetPacketId() + "'.");
							// One Unsubscribed event carries the whole topic text of the original
							// request.
							RaiseUnsubscribed(((SubscribePacket)subUnsubPackets.GetItem(unsubAckIndex)).GetTopicsText());
							subUnsubPackets.RemoveItem(unsubAckIndex);

							break;

						case 3: // PUBLISH
							PublishPacket incoming = (PublishPacket)packet;

							// A redelivered message replaces any stored copy with the same id, so
							// the queue never holds two entries for that id.
							if (incoming.HasDuplicateFlag())
							{
								int existingIndex = FindPacket(incomingMessages, incoming.GetPacketId());
								if (existingIndex >= 0) incomingMessages.RemoveItem(existingIndex);
							}

							switch (incoming.GetQos())
							{
								case 0: // QoS=0 method
									// QoS 0 messages are delivered at once with packet id -1 and
									// never stored.
									RaiseMessageIn(-1, incoming.GetTopic(), incoming.GetQos(), incoming.ReadPayload(), incoming.IsRetained(), incoming.HasDuplicateFlag());
									break;

								case 1: // QoS=1 method
									// QoS 1 is delivered on arrival: the message is stored briefly
									// in state 5, PUBACK is sent, the ack event names its index,
									// and it is removed before MessageIn is raised.
									incoming.SetAckState(5);
									incomingMessages.Add(incoming);
									
									SendPacket(CreateAck(4, incoming.GetPacketId()));
									RaiseMessageAck(incoming.GetPacketId(), 1, incomingMessages.GetCount() - 1);

									incomingMessages.RemoveItem(incomingMessages.GetCount() - 1);

									RaiseMessageIn(incoming.GetPacketId(), incoming.GetTopic(), incoming.GetQos(), incoming.ReadPayload(), incoming.IsRetained(), incoming.HasDuplicateFlag());

									break;

								case 2: // QoS=2 method
									// QoS 2 is stored in state 6, PUBREC is sent, and it then
									// waits in state 7 (INCOMING_WAIT_PUBREL); it is delivered to
									// the user only when PUBREL arrives.
									incoming.SetAckState(6);
									incomingMessages.Add(incoming);

									SendPacket(CreateAck(5, incoming.GetPacketId()));
									
									incoming.SetAckState(7);
									break;
							}

							break;

						case 6: // PUBREL
							int pubRelIndex = FindPacket(incomingMessages, packet.GetPacketId());
							if (pubRelIndex < 0)
							{
								OnError(500, "No unacknowledged packet found in IncomingMessages queue with Id '" + packet.GetPacketId() + "'.");
								return;
							}
							PublishPacket pubRelMessage = (PublishPacket)incomingMessages.GetItem(pubRelIndex);

							if (pubRelMessage.GetQos() != 2) throw new AmqpException(500, "Sent a PUBLISH packet with QoS=1, but received a PUBCOMP packet.");

							// PUBCOMP (type 7) is sent in state 8, then the message is
							// acknowledged, removed and finally delivered through MessageIn.
							pubRelMessage.SetAckState(8);
							SendPacket(CreateAck(7, pubRelMessage.GetPacketId()));
							RaiseMessageAck(packet.GetPacketId(), 1, pubRelIndex);

							incomingMessages.RemoveItem(pubRelIndex);

							RaiseMessageIn(pubRelMessage.GetPacketId(), pubRelMessage.GetTopic(), pubRelMessage.GetQos(), pubRelMessage.ReadPayload(), pubRelMessage.IsRetained(), pubRelMessage.HasDuplicateFlag());
							
							break;

						case 13: // PINGRESP
							// Clearing pingSentTime lets ServiceTick send the next PINGREQ and
							// stops the PINGRESP timeout.
							pingSentTime = 0;
							break;
					}
					// Wakes any thread blocked in PumpCallbacks or waiting on syncRoot, so a caller
					// waiting for an acknowledgement re-checks its queue after every handled
					// packet.
					Monitors.PulseAll(syncRoot);
				}
				catch (AmqpException ex)
				{
					TransportFail(ex);
				}
			}
		}
		
		/// <summary>
		/// The buffer is copied and cleared before sending; after a partial send the unsent tail is
		/// queued again and sendState becomes 1, and the exception is always rethrown; with a zero
		/// timeout and a busy transport it throws 135 without touching the buffer.
		/// </summary>
		private void FlushPending()
		{
			if (pendingBytes.GetLength() == 0) return;
			if (GetConnectionTimeout() == 0 && !TransportIdle()) throw new AmqpException(135, "Operation would block.");

			byte[] msg = pendingBytes.ToBytes();
			pendingBytes.Clear();

			try
			{
				TransportSend(msg);
                LogInfo("Successfully sent all " + msg.Length + " leftover bytes.");
			}
			catch (AmqpException ex)
			{
				if (ex.GetCode() == 135 && TransportBytesSent() > 0)
				{
					pendingBytes.WriteBytes(msg, TransportBytesSent(), msg.Length - TransportBytesSent());
					LogInfo("Successfully sent " + TransportBytesSent() + " leftover bytes; " + pendingBytes.GetLength() + " bytes still remain.");
					sendState = 1;
				}
				throw ex;
			}
		}

		/// <summary>
		/// Resends every stored message, then blocks until the server has acknowledged all of them.
		/// </summary>
		private void ResendOutgoing()
		{
			LogInfo("Connected. Resending outgoing messages...");
			
			for (int i = 0; i < outgoingMessages.GetCount(); i++)
				Resend((PublishPacket)outgoingMessages.GetItem(i), "");
			
			while (outgoingMessages.GetCount() > 0) WaitStep();
			
			LogInfo("Successfully resent outgoing messages.");
		}

		/// <summary>
		/// States 0 and 1 resend the PUBLISH with the DUP flag and reset the state from its QoS;
		/// state 3 resends PUBREL; all other states are left untouched.
		/// </summary>
		private void Resend(PublishPacket message, String prefix)
		{
			if (message.GetAckState() == 0 || message.GetAckState() == 1)
			{
				LogInfo(prefix + "Resending message with Id " + message.GetPacketId() + ".");
				message.SetDuplicate(true);
				SendPacket(message);
				message.SetAckState(message.GetQos() == 1 ? 0 : 1);
			}
			else if (message.GetAckState() == 3)
			{
				LogInfo(prefix + "Resending PUBREL for message with Id " + message.GetPacketId() + ".");
				SendPacket(CreateAck(6, message.GetPacketId()));
				message.SetAckState(3);
			}
		}

		/// <summary>
		/// Exact, case-sensitive match against StateNames; -1 means the name is unknown.
		/// </summary>
		private int GetStateIndex(String stateName)
		{
			int index = 0;
			
			for (index = 0; index < StateNames.Length; index++)
			{
				if (StateNames[index].Equals(stateName))
				{
					return index;
				}
			}
			
			return -1;
		}
 

		/// <summary>
		/// Drops the transport without raising events, then retries connecting with no attempt
		/// limit; after each failure it reports an error and waits 5 seconds while servicing the
		/// transport in 50 ms ticks with errors ignored.
		/// </summary>
		private void Reconnect()
		{
			reconnectEnabled = false;
			TransportAbort(false, false);
			
			while (!IsConnected())
			{
				try
				{
					// Reset before each attempt so an outstanding ping or leftover bytes from the
					// lost connection do not carry over.
					connectionState = 0;
					pingSentTime = 0;
					pendingBytes.Clear();
					LogVerbose("Starting reconnection...", "Reconnect");
					EnqueueAction(0, BuildConnectPacket());
					LogVerbose("Successfully reconnected.", "Reconnect");
				}
				catch (Exception ex)
				{
					OnError(0, "Error while reconnecting: " + AmqpException.GetMessageText(ex));
					LogVerbose("Failed to reconnect: " + AmqpException.GetMessageText(ex), "Reconnect");

					long waitUntil = Clock.CurrentTimeMillis() + 5000;
					
					while (Clock.CurrentTimeMillis() < waitUntil)
					{
						try { TransportServiceTick(50); }
						catch (Exception) { }
					}
				}
			}
		}

		/// <summary>
		/// Skips ids still held by outgoing or subscribe queues; with lastPacketId 5 and ids 5 and
		/// 6 in use it returns 7 and leaves 8 as the next candidate, and after 65535 it wraps to 1,
		/// so 0 is never returned.
		/// </summary>
		private int NextPacketId()
		{
			int attempts = 0;
			while (IsPacketIdInUse(lastPacketId) && attempts < 65535)
			{
				lastPacketId++;
				attempts++;
				
				if (lastPacketId > 65535) lastPacketId = 1;
			}

			if (attempts > 65535) throw new AmqpException(501, "No more packet Ids are available.");

			int packetId = lastPacketId;
			lastPacketId++;
			if (lastPacketId > 65535) lastPacketId = 1;

			return packetId;
		}

		private MqttPacket CreateAck(int packetType, int packetId)
		{
			MqttPacket ack = new MqttPacket(packetType);
			// PUBREL needs the fixed-header flag value that a QoS of 1 produces in the protocol.
			if (packetType == 6) ack.SetQos(1);
			ack.WritePacketId(packetId);
			return ack;
		}
		
		/// <summary>
		/// Builds CONNECT: protocol name "MQTT", the protocol level, the adjusted flag byte and the
		/// keep-alive seconds, then client id, optional will topic and message, and optional user
		/// name and password, in that order.
		/// </summary>
		private MqttPacket BuildConnectPacket()
		{
			MqttPacket packet = new MqttPacket(1); 
			packet.WriteString("MQTT"); 
			packet.WriteByte(protocolVersion);

			int flags = connectFlags;
			// Without a will topic, the will retain and will QoS bits are cleared, so the CONNECT
			// flags describe no will. Without a user name the password flag is cleared, as the
			// password is then not written.
			if (willTopic.Length == 0) { flags &= ~32; flags &= ~24; }
			if (userName.Length == 0) flags &= ~64;
			packet.WriteByte(flags);
			
			packet.WritePacketId(keepAliveSeconds);

			if (clientId.Length == 0) 
			{
				// The server can only keep a session for a known client id, so a generated id is
				// allowed with clean session only.
				if (!GetCleanSession()) throw new AmqpException(202, "Must specify a ClientId when not using a clean session.");

				// The generated id is stored, so later reconnects reuse it until Reset clears it.
				clientId = GenerateClientId();
			}

			packet.WriteString(clientId);

			if (willTopic.Length > 0) { packet.WriteString(willTopic); packet.WriteString(willMessage); }

			// The password is written only when a user name is present.
			if (userName.Length > 0 ) {
				packet.WriteString(userName); 
				if (password.Length > 0 ) {
					packet.WriteString(password);
				}
			}

			return packet;
		}

		/// <summary>
		/// Concatenates the current millisecond time and this object's hash code as decimal text.
		/// </summary>
		private String GenerateClientId()
		{
			return (Clock.CurrentTimeMillis() + "" + GetHashCode());
		}

		/// <summary>
		/// The limit applies to the encoded byte length, so a multi-byte character counts more than
		/// once; wildcards and NUL are not allowed in a topic name being published to.
		/// </summary>
		private void ValidateTopic(String topic)
		{
			int length = EncodingHelper.StringToBytes(topic).Length;
			if (length < 1 || length > 65535) throw new AmqpException(502, "Topic name must be between '1' and '65535' characters long.");
			if (topic.Contains("#") || topic.Contains("+") || topic.Contains("" + '\0')) throw new AmqpException(502, "Topic name must not contain any wildcard or null characters (#, +, \\0).");
		}

		private bool IsPacketIdInUse(int packetId)
		{
			// Only outgoing publishes and subscribe requests reserve ids; incoming packet ids are
			// not checked.
			return (FindPacket(outgoingMessages, packetId) >= 0 || FindPacket(subUnsubPackets, packetId) >= 0);
		}

		/// <summary>
		/// Linear search returning the first packet with a matching id, or -1.
		/// </summary>
		private int FindPacket(NativeList list, int packetId)
		{
			int index = 0;
			for (index = 0; index < list.GetCount(); index++)
			{
				MqttPacket packet = (MqttPacket)list.GetItem(index);
				if (packet.GetPacketId() == packetId) return index;
			}

			return -1;
		}
		
		private void ValidateQos(int qos) { if (qos > 2 || qos < 0) throw new AmqpException(505, "Invalid QoS; must be 0, 1, or 2."); }
 

		/// <summary>
		/// Texts for the CONNACK return codes 1 to 5 defined by MQTT 3.1.1.
		/// </summary>
		private String GetConnAckMessage(int returnCode)
		{
			if (returnCode == 2) return "The Client identifier is correct UTF-8 but not allowed by the Server";
			else if (returnCode == 1) return "The Server does not support the level of the MQTT protocol requested by the Client";
			else if (returnCode == 3) return "The Network Connection has been made but the MQTT service is unavailable";
			else if (returnCode == 4) return "The data in the user name or password is malformed";
			else if (returnCode == 5) return "The Client is not authorized to connect";
			return "Unknown connection return code";
		}

		// A transport error recorded by the reader thread is thrown here when AutoReconnect is to handle it; otherwise WaitStep reports it.
		private void TransportServiceTick(int timeout) { if (useWebSocket) webSocket.ServiceTick(timeout); else { base.ServiceTick(timeout); Exception pending = pendingError; if (pending != null && reconnectEnabled && autoReconnect) throw pending; } }
		/// <summary>
		/// Each Transport* helper checks useWebSocket on every call, so a new URI set between
		/// connections changes the transport used.
		/// </summary>
		private bool TransportConnected() { return useWebSocket ? webSocket.IsOpen() : IsTransportConnected(); }
		private bool TransportIdle() { return useWebSocket ? webSocket.GetReadyToSend() : base.GetReadyToSend(); }
		private void TransportAbort(bool notify, bool error) { if (useWebSocket) webSocket.DropTransport(notify, error); else base.DropTransport(notify, error); }
		private int TransportBytesSent() { return useWebSocket ? webSocket.GetBytesSent() : GetLastSentCount(); }
		public CertificateHandle TransportSSLServerCert() { return useWebSocket ? webSocket.GetSSLServerCert() : GetSSLServerCert(); }

		/// <summary>
		/// For the WebSocket path the forwarder receives the connection settings before connecting;
		/// for the base path the URI becomes the remote host and the transport is opened or closed.
		/// </summary>
		private void TransportConnect(bool connect)
		{
			if (useWebSocket)
			{
				if (connect)
				{
					webSocket.SetLocalHost(this.GetServerHost());
					webSocket.SetLocalPort(GetLocalPort());
					webSocket.SetRemoteHost(GetServerUri());
					webSocket.SetRemotePort(GetRemotePort());
					webSocket.SetFirewall(GetFirewall());
					webSocket.SetSSLAcceptServerCert(GetSSLAcceptServerCert());
					webSocket.SetSSLCert(GetSSLCert());
					webSocket.SetConnectionTimeout(GetConnectionTimeout());

					// The port goes after the host, before any path, unless the URI names one.
					String url = GetServerUri();
					int hostStart = url.IndexOf("//") + 2, pathStart = (url + "/").IndexOf('/', hostStart);
					if (GetRemotePort() > 0 && url.IndexOf(':', hostStart, pathStart - hostStart) < 0) url = url.Substring(0, pathStart) + ":" + GetRemotePort() + url.Substring(pathStart);
					webSocket.ConnectTo(url);
				}
				else
				{
					webSocket.DisconnectSilently();
				}
			}
			else
			{
				if (connect)
					SetRemoteHost(GetServerUri());
					
				SetTransportConnected(connect);
			}
			
		}
		
		private void TransportSend(byte[] data) { if (useWebSocket) webSocket.Send(data); else Send(data); }
		private void TransportFail(Exception ex) { if (useWebSocket) webSocket.SetError(ex); else base.SetError(ex); }
		/// <summary>
		/// BeginAction runs on the base connection for both transports, and the forwarder gets its
		/// own check as well.
		/// </summary>
		private void TransportCheck() { BeginAction(); if (useWebSocket) webSocket.BeginWebSocketAction(); }
		
		/// <summary>
		/// An ack state is an index into this array, 0 to 4 for outgoing and 5 to 9 for incoming,
		/// and these names appear in saved session text, so renaming or reordering them breaks
		/// restoring older session data.
		/// </summary>
		private static string[] StateNames = new string[]
		{
			"OUTGOING_WAIT_PUBACK",
			"OUTGOING_WAIT_PUBREC",
			"OUTGOING_SEND_PUBREL",
			"OUTGOING_WAIT_PUBCOMP",
			"OUTGOING_SEND_FINISH",
			"INCOMING_SEND_PUBACK",
			"INCOMING_SEND_PUBREC",
			"INCOMING_WAIT_PUBREL",
			"INCOMING_SEND_PUBCOMP",
			"INCOMING_RECV_FINISH"
		};

		private void LogPacket(MqttPacket packet, bool outgoing) 
		{
			if (logLevel < 3) return;

			LogEntry entry = new LogEntry();
			byte[] data = packet.ToBytes();
			// The packet type is the high nibble of the first byte, so 0x30 gives type 3, PUBLISH.
			int packetType = (data[0] >> 4) & 0x0f;
			entry.AppendFormat("[MQTT] %s packet type (%d) %s.\r\n", outgoing ? "Outgoing" : "Incoming", packetType, MqttPacket.GetPacketTypeName(packetType));
			entry.AppendHexDump(data);
			RaiseLog(3, entry.GetText(), "Packet");
		}

		private void LogInfo(String message) { Log(1, message, "Info"); }
		private void LogVerbose(String message, String logType) { Log(2, message, logType); }
		private void LogDebug(String message, String logType) { Log(3, message, logType); }
		/// <summary>
		/// A message passes only when its level is at most logLevel, so the default 1 lets through
		/// only Info messages and packet dumps need level 3.
		/// </summary>
		private void Log(int level, String message, String logType) { if (level > logLevel) return; RaiseLog(level, message, logType); }
		
		#endregion
	}
}
