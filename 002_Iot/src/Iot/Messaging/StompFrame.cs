/*
 * Models one STOMP frame in either direction, plus several small value holders used with it. An
 * outgoing frame is built from typed fields set through the setters, and ToBytes turns it into
 * bytes through BuildFrame the first time it is called. An incoming frame is parsed in its
 * constructor by ParseFrame. ParseFrame detects LF or CRLF line breaks, maps the command line to
 * its index in StompConnection.CommandNames, and unescapes each header. It copies recognised
 * headers into fields, stores every header through AddHeader, and checks the body against
 * content-length and the NUL terminator. The command index drives both directions: it decides
 * which headers are written or read, and whether header escaping applies.
 */
using System;
namespace Iot.Messaging{
	internal sealed class StompFrame : PacketBase
	{
		// true for frames built locally for sending
		private bool isOutgoing = false;
		
		// raw frame data
		private ByteStream buffer = null;
		
		/// <summary>
		/// Index into StompConnection.CommandNames, or 1000 for a heart-beat; -1 until it is set or
		/// parsed.
		/// </summary>
		private int command = -1;
		private NativeList headers = new NativeList();
		private byte[] body = null;
		
		private int protocolVersion = -1;
		// when set, the first occurrence of a repeated incoming header wins
		private bool ignoreRepeatedHeaders = true;
		
		private string ack = "";
		private string contentType = "";
		private string destination = "";
		private string id = "";
		private string messageId = "";
		private string receipt = "";
		private string subscription = "";
		private string transaction = "";
		
		// for CONNECT headers
		private string acceptVersion = "";
		private string host = "";
		private string login = "";
		private string passcode = "";
		private long heartBeatIncoming = -1;
		private long heartBeatOutgoing = -1;
		// for CONNECTED response headers (FROM server; TO client)
		private string version = "";
		private long serverHeartBeatSend = -1;
		private long serverHeartBeatReceive = -1;
		private string server = "";
		private string session = "";
		
		// for ERROR response header
		private string message = "";
		
		// create an outgoing frame
		public StompFrame(int command, int protocolVersion)
		{
			isOutgoing = true;
			this.protocolVersion = protocolVersion;
			this.command = command;
		}
		
		// create an incoming frame
		public StompFrame(ByteStream data, int protocolVersion, bool ignoreRepeatedHeaders)
		{
			isOutgoing = false;
			this.protocolVersion = protocolVersion;
			this.ignoreRepeatedHeaders = ignoreRepeatedHeaders;
			// The working stream covers the caller's data from offset 0 to its length. ParseFrame
			// later cuts it back to just this frame's bytes.
			buffer = new ByteStream(data.GetBuffer(), 0, data.GetLength());
			
			this.ParseFrame();
		}
		
		/// <summary>
		/// Leaves isOutgoing false and the command at -1, and does no parsing. ToBytes then returns
		/// these bytes as they are, because buffer is already set.
		/// </summary>
		private StompFrame(byte[] data)
		{
			buffer = new ByteStream(data);
		}
		
		// returns null when the data is not a valid frame
		public static StompFrame TryCreate(ByteStream data, int protocolVersion, bool ignoreRepeatedHeaders)
		{
			// Every exception from parsing becomes null. That includes the AmqpException checks
			// and also long.Parse failures on a bad content-length or heart-beat value.
			try
			{
				return new StompFrame(data, protocolVersion, ignoreRepeatedHeaders);
			}
			catch (System.Exception)
			{
				return null;
			}
		}
		
		public static StompFrame FromBytes(byte[] data)
		{
			return new StompFrame(data);
		}
		
		// for sending
		public byte[] ToBytes()
		{
			// lazy init
			if (buffer == null) BuildFrame();
			// Once the frame is built, the buffer is reused, so setter calls made after the first
			// ToBytes do not change the bytes returned.
			return buffer.ToBytes();
		}
		
		public int BufferLength()
		{
			// For a parsed frame, this is the number of input bytes the frame took up, including
			// trailing line breaks. The buffer only exists after parsing, FromBytes or ToBytes.
			return buffer.GetLength();
		}
		
		public int GetCommandIndex()
		{
			return this.command;
		}
		public NativeList GetHeaders()
		{
			return this.headers;
		}
		
		public byte[] GetBody()
		{
			return body;
		}
		
		public void SetBody(byte[] value)
		{
			this.body = value;
		}
		
		public string GetAck()
		{
			return ack;
		}
		public string GetContentType()
		{
			return contentType;
		}
		public string GetDestination()
		{
			return destination;
		}
		public string GetId()
		{
			return id;
		}
		public string GetMessageId()
		{
			return messageId;
		}
		public string GetReceipt()
		{
			return receipt;
		}
		public string GetSubscription()
		{
			return subscription;
		}
		
		public string GetTransaction()
		{
			return transaction;
		}
		// for CONNECTED response headers (FROM server; TO client)
		public string GetVersion()
		{
			return version;
		}
		public long GetServerHeartBeatSend()
		{
			return serverHeartBeatSend;
		}
		public long GetServerHeartBeatReceive()
		{
			return serverHeartBeatReceive;
		}
		public string GetServer()
		{
			return server;
		}
		public string GetSession()
		{
			return session;
		}
		
		public string GetMessage()
		{
			return message;
		}
		
		public void SetAck(string value)
		{
			this.ack = value;
		}
		public void SetContentType(string value)
		{
			this.contentType = value;
		}
		public void SetDestination(string value)
		{
			this.destination = value;
		}
		public void SetId(string value)
		{
			this.id = value;
		}
		public void SetMessageId(string value)
		{
			this.messageId = value;
		}
		public void SetReceipt(string value)
		{
			this.receipt = value;
		}
		public void SetSubscription(string value)
		{
			this.subscription = value;
		}
		
		public void SetTransaction(string value)
		{
			transaction = value;
		}
		
		public void SetAcceptVersion(string value)
		{
			this.acceptVersion = value;
		}
		
		public void SetHost(string value)
		{
			this.host = value;
		}
		
		public void SetLogin(string value)
		{
			this.login = value;
		}
		public void SetPasscode(string value)
		{
			this.passcode = value;
		}
		public void SetHeartBeat(long incoming, long outgoing)
		{
			this.heartBeatIncoming = incoming;
			this.heartBeatOutgoing = outgoing;
		}
		
		public void AddHeader(FrameHeader header)
		{
			bool accept;
			
			// Outgoing frames drop content-length and receipt, because BuildFrame writes those two
			// from its own fields.
			accept = !isOutgoing || !header.IsNamed("content-length") && !header.IsNamed("receipt");
			if (!accept) return;
			
			// Names are compared with IsSameHeader, so the first header with a given name is kept
			// whatever its value. When ignoreRepeatedHeaders is false, all copies are kept.
			if (!isOutgoing && ignoreRepeatedHeaders)
			{
				for (int index = 0; index < this.headers.GetCount(); index++)
				{
					if (((FrameHeader) this.headers.GetItem(index)).IsSameHeader(header)) return;
				}
			}
			this.headers.Add(header);
		}
		
		public string SerializeHeaders()
		{
			StringAccumulator text;
			
			text = new StringAccumulator();
			for (int index = 0; index < headers.GetCount(); index++)
			{
				FrameHeader header = (FrameHeader) headers.GetItem(index);
				// Joins headers with EmptyArrays.HeaderSeparator and escapes them through
				// EncodeHeader, so escaping follows this frame's command.
				if (index > 0) text.Append(EmptyArrays.HeaderSeparator);
				text.Append(EncodeHeader(header.GetName(), header.GetValue()));
			}
			return text.GetText();
		}
		
		// builds the raw data of outgoing frames
		private void BuildFrame()
		{
			buffer = new ByteStream();
			
			// The heart-beat frame is a single LF byte with no command, headers or terminator.
			if (command == 1000)
			{
				// heart-beat
				buffer.WriteByte((byte)10);
			}
			else
			{
				
				StringAccumulator text;
				int index;
				byte[] headerBytes;
				
				text = new StringAccumulator();
				text.Append(StompConnection.CommandNames[command]).Append('\n');
				
				// headers
				switch (command)
				{
					case 0: 
						WriteHeader(text, "accept-version", this.acceptVersion);
						WriteHeader(text, "host", this.host);
						if (login.Length > 0) WriteHeader(text, "login", login);
						if (passcode.Length > 0) WriteHeader(text, "passcode", passcode);
						// Written as outgoing then incoming, and only if either is positive:
						// SetHeartBeat(10000, 5000) gives "heart-beat:5000,10000".
						if ((heartBeatIncoming > 0 || heartBeatOutgoing > 0)) WriteHeader(text, "heart-beat", heartBeatOutgoing + "," + heartBeatIncoming);
						break;
					
					case 4: 
						WriteHeader(text, "destination", destination);
						// A null body still writes "content-length:0", so the receiver never has
						// to search for the terminator.
						if (body != null) WriteHeader(text, "content-length", "" + body.Length); else WriteHeader(text, "content-length", "0");
						if (contentType.Length > 0) WriteHeader(text, "content-type", contentType);
						if (transaction.Length > 0) WriteHeader(text, "transaction", transaction);
						// Custom headers added through AddHeader are written only for command 4;
						// every other command ignores them.
						for (index = 0; index < headers.GetCount(); index++)
						{
							WriteCustomHeader(text, (FrameHeader) headers.GetItem(index));
						}
						break;
					
					case 5: 
						WriteHeader(text, "destination", destination);
						WriteHeader(text, "id", id);
						if (ack.Length > 0) WriteHeader(text, "ack", ack);
						break;
					
					case 6: 
						WriteHeader(text, "id", id);
						break;
					
					case 7: 
					case 8: 
					case 9: 
						WriteHeader(text, "transaction", transaction);
						break;
					
					case 10: 
					case 11: 
						// Protocol version 2 identifies the message by id alone. Other versions
						// need both subscription and message-id.
						if (protocolVersion == 2) WriteHeader(text, "id", id); else
						{
							WriteHeader(text, "subscription", subscription);
							WriteHeader(text, "message-id", messageId);
						}
						if (transaction.Length > 0) WriteHeader(text, "transaction", transaction);
						break;
				}
				// Commands 0 and 1 never carry a receipt header, even if one was set.
				if (command > 1 && receipt.Length > 0) WriteHeader(text, "receipt", receipt);
				// The blank line ends the headers. Only command 4 writes a body before the
				// terminating NUL.
				text.Append('\n');
				
				headerBytes = EncodingHelper.StringToBytes(text.GetText());
				buffer.WriteBytes(headerBytes);
				// body
				if (command == 4 && body != null) buffer.WriteBytes(body);
				buffer.WriteByte((byte)0);
			}
		}
		
		// parses the raw data of incoming frames
		private void ParseFrame()
		{
			
			if (buffer == null) return;
			
			byte[] lineBreak, headerEnd;
			int firstLf, firstCrLf, bodyStart;
			string headerText;
			ByteStream bodyData;
			string[] lines;
			long contentLength;
			int lineIndex;
			FrameHeader header;
			string[] parts;
			int position;
			
			firstLf = buffer.IndexOf(EmptyArrays.LfBytes);
			if (firstLf < 0) throw new AmqpException(601, "Malformed STOMP frame; no newline characters found.");
			firstCrLf = buffer.IndexOf(EmptyArrays.CrLfBytes);
			// CRLF is chosen only when the first CRLF sits directly before the first LF. Otherwise
			// the whole frame is read with bare LF, including the two-byte header terminator.
			lineBreak = (firstCrLf > -1 && firstCrLf == firstLf - 1)?EmptyArrays.CrLfLineBreak:EmptyArrays.LfBytes;
			headerEnd = (firstCrLf > -1 && firstCrLf == firstLf - 1)?EmptyArrays.CrLfHeaderEnd:DoubleNewline;
			
			// check for heart-beat
			if (buffer.IndexOf(lineBreak) == 0)
			{
				command = 1000;
				// A heart-beat is recognised when a line break comes first. The buffer is cut to
				// that single break, so BufferLength reports 1 or 2.
				if (buffer.GetLength() > lineBreak.Length) buffer.Truncate(lineBreak.Length);
			}
			else
			{
				
				bodyStart = buffer.IndexOf(headerEnd);
				if (bodyStart < 0) throw new AmqpException(601, "Malformed STOMP frame; end of headers reached unexpectedly.");
				headerText = EncodingHelper.BytesToString(buffer.GetBuffer(), 0, bodyStart);
				bodyStart += headerEnd.Length;
				// There must be at least one byte after the headers, for the NUL terminator.
				if (bodyStart >= buffer.GetLength()) throw new AmqpException(601, "Malformed STOMP frame; end of frame reached unexpectedly.");
				
				bodyData = new ByteStream(buffer.GetBuffer(), bodyStart, buffer.GetLength() - bodyStart);
				
				lines = EncodingHelper.Split(headerText, EncodingHelper.BytesToString(lineBreak));
				command = FindCommand(lines[0]);
				
				contentLength = - 1;
				
				// For known fields, each Length == 0 or == -1 guard makes the first occurrence
				// win, whatever ignoreRepeatedHeaders says.
				for (lineIndex = 1; lineIndex < lines.Length; lineIndex++)
				{
					header = DecodeHeader(lines[lineIndex]);
					switch (command)
					{
						
						case 1:
							if (header.IsNamed("version") && version.Length == 0)
							{
								version = header.GetValue();
							}
							else if (header.IsNamed("session") && session.Length == 0)
							{
								session = header.GetValue();
							}
							else if (header.IsNamed("server") && server.Length == 0)
							{
								server = header.GetValue();
							}
							else if (header.IsNamed("heart-beat") && serverHeartBeatSend == - 1 && serverHeartBeatReceive == - 1)
							{
								// The heart-beat value must be two comma-separated integers, for
								// example "0,10000". Otherwise parsing throws and TryCreate
								// returns null.
								parts = EncodingHelper.Split(header.GetValue(), ",");
								serverHeartBeatSend = long.Parse(parts[0]);
								serverHeartBeatReceive = long.Parse(parts[1]);
							}
							break;
						
						
						case 12:
							if (header.IsNamed("content-type") && contentType.Length == 0)
							{
								contentType = header.GetValue();
							}
							else if (header.IsNamed("content-length") && contentLength == - 1)
							{
								contentLength = long.Parse(header.GetValue());
							}
							else if (header.IsNamed("destination") && destination.Length == 0)
							{
								destination = header.GetValue();
							}
							else if (header.IsNamed("message-id") && messageId.Length == 0)
							{
								messageId = header.GetValue();
							}
							else if (header.IsNamed("subscription") && subscription.Length == 0)
							{
								subscription = header.GetValue();
							}
							else if (header.IsNamed("ack") && ack.Length == 0)
							{
								ack = header.GetValue();
							}
							break;
						
						
						case 13:
							if (header.IsNamed("receipt-id") && receipt.Length == 0)
							{
								receipt = header.GetValue();
							}
							break;
						
						
						case 3:
							if (header.IsNamed("content-type") && contentType.Length == 0)
							{
								contentType = header.GetValue();
							}
							else if (header.IsNamed("content-length") && contentLength == - 1)
							{
								contentLength = long.Parse(header.GetValue());
							}
							else if (header.IsNamed("message") && message.Length == 0)
							{
								message = header.GetValue();
							}
							else if (header.IsNamed("receipt-id") && receipt.Length == 0)
							{
								receipt = header.GetValue();
							}
							break;
						
						case 2: 
							break; 
					}
					
					// Recognised headers are also kept in the headers list, alongside their copies
					// in fields.
					AddHeader(header);
				}
				
				// With no content-length, the body ends at the first NUL. With a content-length,
				// the body may contain NULs, but the byte at that offset must be NUL.
				if (contentLength < 0) contentLength = bodyData.IndexOf(NullTerminator);
				if (contentLength < 0) throw new AmqpException(601, "Malformed STOMP frame; missing final NULL byte.");
				// The terminator must lie inside the data, so the length has to be strictly less
				// than the bytes left after the headers.
				if (contentLength >= bodyData.GetLength()) throw new AmqpException(601, "Malformed STOMP frame; end of body reached unexpectedly.");
				
				// Trace for "CMD\nk:v\n\nhi\0\n" with LF endings. bodyStart becomes 9 and bodyData
				// is "hi\0\n", 4 bytes. The NUL is at 2, so bodyData is cut to 3. position starts
				// at 12, skips the trailing LF to 13, and the buffer is cut to 13 bytes.
				if (bodyData.GetLength() > contentLength + 1)
				{
					if (bodyData.GetByte((int) contentLength) != 0) throw new AmqpException(601, "Malformed STOMP frame; missing final NULL byte.");
					bodyData.Truncate((int) contentLength + 1);
					
					position = bodyStart + bodyData.GetLength();
					// Line breaks after the terminator are counted as part of this frame, so the
					// next frame starts at the first other byte.
					while (buffer.IndexOf(lineBreak, position) == position)
					{
						position += lineBreak.Length;
					}
					buffer.Truncate(position);
				}
				else
				{
					// If there are no extra bytes, the data must end exactly with the NUL at
					// offset contentLength.
					if (bodyData.GetLength() != contentLength + 1) throw new AmqpException(601, "Malformed STOMP frame; end of body reached unexpectedly.");
					if (bodyData.GetByte((int) contentLength) != 0) throw new AmqpException(601, "Malformed STOMP frame; missing final NULL byte.");
				}
				
				// Only commands 12 and 3 may carry a non-empty body. For all others, any body
				// bytes make the frame invalid.
				if (contentLength != 0 && command != 12 && command != 3) throw new AmqpException(601, "Malformed STOMP frame; only incoming MESSAGE and ERROR frames may have body data.");
				
				if (contentLength == 0)
				{
					// A valid frame always ends with a non-null body, empty when there are no body
					// bytes.
					body = new byte[0];
				}
				else
				{
					body = bodyData.GetBytes(0, (int) contentLength);
				}
			}
		}
		
		
		private void WriteCustomHeader(StringAccumulator text, FrameHeader header)
		{
			WriteHeader(text, header.GetName(), header.GetValue());
		}
		
		private void WriteHeader(StringAccumulator text, string name, string value)
		{
			text.Append(EncodeHeader(name, value)).Append('\n');
		}
		
		private string EncodeHeader(string name, string value)
		{
			
			// Headers of commands 0 and 1 are written raw, without escaping. DecodeHeader likewise
			// skips unescaping for them.
			if (command <= 1) return name + ':' + value;
			
			// Backslash is escaped first, so the backslashes added for ":" and LF are not doubled.
			// For example, "a:b" becomes "a\cb", not "a\\cb".
			name = name.Replace("\\", "\\\\").Replace(EmptyArrays.Colon, "\\c").Replace(EmptyArrays.Lf, "\\n");
			value = value.Replace("\\", "\\\\").Replace(EmptyArrays.Colon, "\\c").Replace(EmptyArrays.Lf, "\\n");
			
			if (protocolVersion == 2)
			{
				// CR is escaped only for protocol version 2, which matches Unescape treating "\r"
				// as an escape only there.
				name = name.Replace(EmptyArrays.Cr, "\\r");
				value = value.Replace(EmptyArrays.Cr, "\\r");
			}
			
			return name + ':' + value;
		}
		
		private FrameHeader DecodeHeader(string line)
		{
			
			// Splitting at the first raw colon is sound, because a colon inside an escaped name or
			// value appears as "\c".
			int separator = line.IndexOf(':');
			string name = EncodingHelper.Slice(line, 0, separator);
			string value = EncodingHelper.Substring(line, separator + 1);
			
			if (command <= 1) return new FrameHeader(name, value);
			
			return new FrameHeader(Unescape(name), Unescape(value));
		}
		
		// Undoes EncodeHeader in one left-to-right pass, so "\\c" gives "\c" and not ":". \r is an
		// escape only for protocol version 2.
		private string Unescape(string text)
		{
			System.Text.StringBuilder result = new System.Text.StringBuilder(text.Length);
			for (int index = 0; index < text.Length; index++)
			{
				// '\0' stands in for "no next character", so a trailing lone backslash is copied
				// through unchanged.
				char next = index + 1 < text.Length ? text[index + 1] : '\0';
				if (text[index] == '\\' && (next == '\\' || next == 'c' || next == 'n' || (next == 'r' && protocolVersion == 2)))
				{
					result.Append(next == 'c' ? EmptyArrays.Colon : next == 'n' ? EmptyArrays.Lf : next == 'r' ? EmptyArrays.Cr : "\\");
					index++;
				}
				else result.Append(text[index]);
			}
			return result.ToString();
		}
		
		private int FindCommand(string name)
		{
			
			for (int index = 0; index < StompConnection.CommandNames.Length; index++)
			{
				// Matching is exact and case-sensitive, and the position in CommandNames becomes
				// the command index used everywhere else.
				if (name.Equals(StompConnection.CommandNames[index])) return index;
			}
			throw new AmqpException(601, "Malformed STOMP frame; unknown command '" + name + "'.");
		}
		
		// frame terminator
		static byte[] NullTerminator = new byte[]{0};
		// end of headers with LF line endings
		static byte[] DoubleNewline = new byte[]{10, 10};
	}



	internal sealed class FrameHeader : PacketBase
	{
		private string name;
		private string value;
		
		public FrameHeader() : this("", "")
		{
		}
		
		public FrameHeader(string name, string value)
		{
			this.name = name;
			this.value = value;
		}
		
		public string GetName()
		{
			return name;
		}
		public void SetName(string value)
		{
			this.name = value;
		}
		
		public string GetValue()
		{
			return value;
		}
		public void SetValue(string value)
		{
			this.value = value;
		}
		
		public bool IsNamed(string other)
		{
			// Case-sensitive, exact comparison, so "Content-Type" does not match "content-type".
			return name.Equals(other);
		}
		
		public bool IsSameHeader(FrameHeader other)
		{
			// Compares names only, which is what makes a second header with the same name count as
			// a repeat in AddHeader.
			return this.IsNamed(other.name);
		}
	}


	/// <summary>
	/// Holds an id, a destination and whether acknowledgement is required. All three are fixed at
	/// construction, with no setters.
	/// </summary>
	internal sealed class LabeledFlag : PacketBase
	{
		private string id;
		private string destination;
		private bool ackRequired;
		
		public LabeledFlag(string id, string destination, bool ackRequired)
		{
			this.id = id;
			this.destination = destination;
			this.ackRequired = ackRequired;
		}
		
		public string GetId()
		{
			return id;
		}
		public string GetDestination()
		{
			return destination;
		}
		
		public bool IsAckRequired()
		{
			return ackRequired;
		}
	}


	internal sealed class StringBox : PacketBase
	{
		private string text = "";
		
		public StringBox()
		{
		}
		
		public StringBox(string value)
		{
			text = value;
		}
		
		public string GetText()
		{
			return text;
		}
		
		public void SetText(string value)
		{
			// SetText turns null into "", but the constructor stores its argument unchanged.
			text = value == null?"":value;
		}

        override public System.Object Clone()
        {
            // MemberwiseClone gives a shallow copy, though the only field is an immutable string.
            return MemberwiseClone();
        }
	}

	/// <summary>
	/// The fields are internal and writable directly, as well as through the getters and setters.
	/// </summary>
	internal sealed class NameValuePair : PacketBase
	{
		internal string Name;
		internal string Value;
		
		public NameValuePair() : this("", "")
		{
		}
		
		public NameValuePair(string name, string value)
		{
			Name = name;
			Value = value;
		}
		
		public string GetName()
		{
			return Name;
		}
		
		public string GetValue()
		{
			return Value;
		}
		
		public void SetName(string value)
		{
			Name = value;
		}
		
		public void SetValue(string value)
		{
			Value = value;
		}

        override public System.Object Clone()
        {
            return MemberwiseClone();
        }
	}

	internal sealed class SubscriptionState : PacketBase
	{
		internal TopicAddress Topic = null;
		internal string Status = "";
		internal string Reference = "";
		internal int Count = 0;
		internal string Label = "";
		internal string Note = "";
		internal int Priority = 0;
		internal string StatusText = "Available.";
		internal StatusNotifier Listener = null;
		
		public SubscriptionState(StatusNotifier listener)
		{
			Label = "";
			Topic = null;
			Reference = "";
			Status = "";
			Count = 0;
			
			Listener = listener;
		}
		
		public SubscriptionState() : this(null)
		{
		}
		
		/// <summary>
		/// Equality depends only on Topic. A SubscriptionState can be compared with another
		/// SubscriptionState or directly with a TopicAddress.
		/// </summary>
		public override bool Equals(Object other)
		{
			if (other is SubscriptionState)
			{
				return this.Topic.Equals(((SubscriptionState) other).Topic);
			}
			else if (other is TopicAddress)
			{
				return this.Topic.Equals(other);
			}
			else
			{
				return false;
			}
		}
		
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		
		public string GetLabel()
		{
			return Label;
		}
		public string GetTopicName()
		{
			return Topic.Name;
		}
		public string GetReference()
		{
			return Reference;
		}
		public string GetStatus()
		{
			return Status;
		}
		public int GetCount()
		{
			return Count;
		}
		
		/// <summary>
		/// The label is stored before the listener is called, so OnLabelChanged sees the new value.
		/// No other setter notifies the listener.
		/// </summary>
		public void SetLabel(string value)
		{
			Label = value;
			
			if (Listener != null)
			{
				Listener.OnLabelChanged(this);
			}
		}
		
		public void SetReference(string value)
		{
			Reference = value;
		}
		
		/// <summary>
		/// Shallow copy: the clone shares the same Topic and Listener objects with the original.
		/// </summary>
		public override System.Object Clone()
		{
			return this.MemberwiseClone();
		}
	}
}
