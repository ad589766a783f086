using System;

namespace Iot.Messaging {
	internal sealed class DeferredCall {
		internal DeferredCall(AmqpConnection2 sa) {
			_c = sa;
			__schemaLock = _c.syncRoot;
		}

		public void RecordBegin(string topic, string eventName, long qos, bool retain, string message, string contentType, int headersSize, int[] headers) {
			__method = 1;
			_topic = topic;
			_eventName = eventName;
			_qos = qos;
			_retain = retain;
			_message = message;
			_contentType = contentType;
			_headersSize = headersSize;
			_headers = headers;
		}

		public void RecordFlow(int subsSize, string topic) {
			__method = 2;
			_subsSubsSize = subsSize;
			_subsTopic = topic;
		}

		public void RecordTransfer(int index, string name, string val) {
			__method = 3;
			_customHeadersIndex = index;
			_customHeadersName = name;
			_customHeadersVal = val;
		}

		public void RecordAttach(string topic, string message, string contentType, string appID, long qos, bool retain) {
			__method = 4;
			_topic = topic;
			_message = message;
			_contentType = contentType;
			_appID = appID;
			_qos = qos;
			_retainOut = retain;
		}

		public void RecordDisposition(int size, string topic) {
			__method = 5;
			_pIIoTSubsSubsSize = size;
			_subsTopic = topic;
		}

		public void RecordDetach(string headername, int size, string headervalue) {
			__method = 6;
			_headerName = headername;
			_pIIoTSubsSubsSize = size;
			_subsTopic = headervalue;
		}

		public void RecordClose(string topic) {
			__method = 7;
			_topic = topic;
		}

		public void RecordEnd(string topic, int qos, string eventName, string message, string contentType) {
			__method = 8;
			_topic = topic;
			_subsQos = qos;
			_subsEventName = eventName;
			_message = message;
			_contentType = contentType;
		}

		internal void Replay() {
			int __m;
			lock (__schemaLock) {
				__m = __method;
				__method = 0;
				switch (__m) {
					case 1:
						_c.OnMessageIn(_topic, _eventName, _qos, _retain, _message, _contentType, _headersSize, _headers);
						break;
					case 2:
						_c.OnError(_subsSubsSize, _subsTopic);
						break;
					case 3:
						_c.OnLog(_customHeadersIndex, _customHeadersName, _customHeadersVal);
						break;
					case 4:
						_c.OnMessageOut(_topic, _message, _contentType, _appID, _qos, _retainOut);
						break;
					case 5:
						_c.OnDisconnected(_pIIoTSubsSubsSize, _subsTopic);
						break;
					case 6:
						_c.OnConnectionStatus(_headerName, _pIIoTSubsSubsSize, _subsTopic, "");
						break;
					case 7:
						_c.NotifyChannelReadyToSend(_topic);
						break;
					case 8:
						_c.OnMessageReturned(_topic, _subsQos, _subsEventName, _message, _contentType);
						break;
				}
				Monitors.PulseAll(__schemaLock);
			}
		}

		internal bool IsIdle() {
			return (__method == 0);
		}

		private AmqpConnection2 _c;
		private object __schemaLock;
		private int __method = 0;
		private string _topic = "";
		private string _eventName = "";
		private long _qos = -1;
		private bool _retain = false;
		private string _message = "";
		private string _contentType = "";
		private int _headersSize = 0;
		private int[] _headers = new int[0];
		private string _appID = "";
		private int _subsQos = 0;
		private string _subsEventName = "";
		private bool _retainOut = false;
		private int _subsSubsSize = 0;
		private int _pIIoTSubsSubsSize = 0;
		private string _subsTopic = "";
		private string _headerName = "";
		private int _customHeadersIndex = 0;
		private string _customHeadersName = "";
		private string _customHeadersVal = "";
	}

	internal sealed class MessageProperties : PacketBase {
		#region "Public"
		public string Address() {
			return _address;
		}

		public string ContentType() {
			return _contentType;
		}

		public string ContentEncoding() {
			return _contentEncoding;
		}

		public string GroupId() {
			return _groupId;
		}

		public string CorrelationId() {
			return _correlationId;
		}

		public string ReplyTo() {
			return _replyTo;
		}

		public string Expiration() {
			return _expiration;
		}

		public string MessageId() {
			return _messageId;
		}

		public string Type() {
			return _type;
		}

		public string UserId() {
			return _userId;
		}

		public string AppId() {
			return _appId;
		}

		public long AbsoluteExpiry() {
			return _absoluteExpiry;
		}

		public int DeliveryMode() {
			return _deliveryMode;
		}

		public int Priority() {
			return _priority;
		}

		public int PropertyFlags() {
			return _presentFields;
		}

		#region "Set Propierties"

		public void SetAddress(string value) {
			_address = value;
		}

		public void SetContentType(string value) {
			Validate();
			if (value.Length > 255)
				throw new AmqpException(202, "The length of content-type cannot exceed 255 bytes.");
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~32768) : (_presentFields | 32768);
			_contentType = value;
		}

		public void SetContentEncoding(string value) {
			Validate();
			if (value.Length > 255)
				throw new AmqpException(202, "The length of content-encoding cannot exceed 255 bytes.");
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~16384) : (_presentFields | 16384);
			_contentEncoding = value;
		}

		public void SetGroupId(string value) {
			Validate();
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~8192) : (_presentFields | 8192);
			_groupId = value;
		}

		public void SetCorrelationId(string value) {
			Validate();
			if (value.Length > 255)
				throw new AmqpException(202, "The length of correlation-id cannot exceed 255 bytes.");
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~1024) : (_presentFields | 1024);
			_correlationId = value;
		}

		public void SetReplyTo(string value) {
			Validate();
			if (value.Length > 255)
				throw new AmqpException(202, "The length of reply-to cannot exceed 255 bytes.");
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~512) : (_presentFields | 512);
			_replyTo = value;
		}

		public void SetExpiration(string value) {
			Validate();
			if (value.Length > 255)
				throw new AmqpException(202, "The length of expiration cannot exceed 255 bytes.");
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~256) : (_presentFields | 256);
			_expiration = value;
		}

		public void SetMessageId(string value) {
			Validate();
			if (value.Length > 255)
				throw new AmqpException(202, "The length of message-id cannot exceed 255 bytes.");
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~128) : (_presentFields | 128);
			_messageId = value;
		}

		public void SetType(string value) {
			Validate();
			if (value.Length > 255)
				throw new AmqpException(202, "The length of type cannot exceed 255 bytes.");
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~32) : (_presentFields | 32);
			_type = value;
		}

		public void SetUserId(string value) {
			Validate();
			if (value.Length > 255)
				throw new AmqpException(202, "The length of user-id cannot exceed 255 bytes.");
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~16) : (_presentFields | 16);
			_userId = value;
		}

		public void SetAppId(string value) {
			Validate();
			if (value.Length > 255)
				throw new AmqpException(202, "The length of app-id cannot exceed 255 bytes.");
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~8) : (_presentFields | 8);
			_appId = value;
		}

		public void SetAbsoluteExpiry(long value) {
			Validate();
			_presentFields = value <= 0 ? (_presentFields & ~64) : (_presentFields | 64);
			_absoluteExpiry = value;
		}

		public void SetDeliveryMode(int value) {
			Validate();
			if(value != 0 && value != 1 && value != 2)
				throw new AmqpException(202, "Invalid delivery mode; must be 0, 1, or 2.");
			_presentFields = value == 0 ? (_presentFields & ~4096) : (_presentFields | 4096);
			_deliveryMode = value;
		}

		public void SetPriority(int value) {
			Validate();
			_presentFields = !(value <= 9 && value >= 0) ? (_presentFields & ~2048) : (_presentFields | 2048);
			_priority = value;
		}

		public void SetPropertyFlags(int value) {
			_presentFields = value;
		}

		public void SetDirection(int value) {
			_direction = value;
		}

		#endregion

		#region "Has X Properties"

		public bool HasContentType() {
			return (_presentFields & 32768) > 0;		
		}

		public bool HasContentEncoding() {
			return (_presentFields & 16384) > 0;		
		}

		public bool HasGroupId() {
			return (_presentFields & 8192) > 0;		
		}

		public bool HasDeliveryMode() {
			return (_presentFields & 4096) > 0;		
		}

		public bool HasPriority() {
			return (_presentFields & 2048) > 0;		
		}

		public bool HasCorrelationId() {
			return (_presentFields & 1024) > 0;		
		}

		public bool HasReplyTo() {
			return (_presentFields & 512) > 0;		
		}

		public bool HasExpiration() {
			return (_presentFields & 256) > 0;		
		}

		public bool HasMessageId() {
			return (_presentFields & 128) > 0;		
		}

		public bool HasAbsoluteExpiry() {
			return (_presentFields & 64) > 0;		
		}

		public bool HasType() {
			return (_presentFields & 32) > 0;		
		}

		public bool HasUserId() {
			return (_presentFields & 16) > 0;		
		}

		public bool HasAppId() {
			return (_presentFields & 8) > 0;		
		}

		#endregion

		#region "Rest Public Members"

		public int Sequence() {
			return _sequence;
		}

		public int ExpectedLength() {
			return _bodySize;
		}

		public int Ttl() {
			return _ttl;
		}

		public int Attempts() {
			return _attempts;
		}

		public long Timestamp() {
			return _timestamp;
		}

		public bool IsRedelivered() {
			return _redelivered;
		}

		public string ChannelName() {
			return _channelName;
		}

		public string LinkName() {
			return _linkName;
		}

		public string TargetName() {
			return _targetName;
		}

		public string SourceName() {
			return _sourceName;
		}

		public void SetSequence(int value) {
			_sequence = value;
		}

		public void SetExpectedLength(int value) {
			_bodySize = value;
		}

		public void SetTtl(int value) {
			_ttl = value;
		}

		public void SetAttempts(int value) {
			_attempts = value;
		}

		public void SetTimestamp(long value) {
			_timestamp = value;
		}

		public void SetRedelivered(bool value) {
			_redelivered = value;
		}

		public void SetChannelName(string value) {
			_channelName = value;
		}

		public void SetLinkName(string value) {
			_linkName = value;
		}

		public void SetTargetName(string value) {
			_targetName = value;
		}

		public void SetSourceName(string value) {
			_sourceName = value;
		}

		#endregion

		#endregion

		#region "Payload and Encoding"

		public bool AppendPayload(byte[] chunk) {
			if (chunk.Length > _bodySize - _bodyCount)
				throw new AmqpException(601, "Malformed frame; payload exceeds the expected length.");

			int needed = _bodyCount + chunk.Length;
			if (_body.Length < needed)
				Array.Resize(ref _body, (int)Math.Min((long)_bodySize, Math.Max((long)needed, (long)_body.Length * 2)));
			
			Clock.CopyBytes(chunk, 0, _body, _bodyCount, chunk.Length);
			_bodyCount += chunk.Length;
			return _bodyCount == _bodySize;
		}

		public byte[] Payload() {
			return _body;
		}

		public void SetPayload(byte[] value) {
			_body = value;
		}

		public void SetPayloadRange(byte[] buffer, int offset, int length) {
			_body = EncodingHelper.CopyBytes(buffer, offset, length);
		}

		public int AvailableBytes() {
			return _body.Length - _bodyIndex;
		}

		public byte[] ReadChunk(int length) {
			byte[] chunk;

			if (_buffer.Length > 0) {
				chunk = _buffer;
				_buffer = new byte[0];
				return chunk;
			}
			else {
				if (AvailableBytes() <= 0)
					return null;

				int remainder = length > AvailableBytes() ? AvailableBytes() : length;
				chunk = new byte[remainder];
				Clock.CopyBytes(_body, _bodyIndex, chunk, 0, chunk.Length);
				_bodyIndex += chunk.Length;
				return chunk;
			}
		}

		public void SetReadBuffer(byte[] value) {
			_buffer = value;
		}

		public void CopyFrom(MessageProperties value) {
			_address = value._address;
			_contentType = value._contentType;
			_contentEncoding = value._contentEncoding;
			_groupId = value._groupId;
			_correlationId = value._correlationId;
			_replyTo = value._replyTo;
			_expiration = value._expiration;
			_messageId = value._messageId;
			_type = value._type;
			_userId = value._userId;
			_appId = value._appId;
			_absoluteExpiry = value._absoluteExpiry;
			_deliveryMode = value._deliveryMode;
			_priority = value._priority;
			_presentFields = value._presentFields;
			_body = value._body;
		}

		public void Reset() {
			_address = "";
			_contentType = "";
			_contentEncoding = "";
			_groupId = "";
			_correlationId = "";
			_replyTo = "";
			_expiration = "";
			_messageId = "";
			_type = "";
			_userId = "";
			_appId = "";
			_absoluteExpiry = -1;
			_deliveryMode = -1;
			_priority = -1;
			_body = new byte[0];
			_direction = 0;
			_presentFields = 0;
			_bodyIndex = 0;
			_sequence = 0;
			_bodySize = 0;
			_timestamp = 0;
			_channelName = "";
			_targetName = "";
			_linkName = "";
			_redelivered = false;
			_ttl = -1;
			_bodyCount = 0;
		}

		public void Decode(byte[] data) {
			ByteBuffer pp = new ByteBuffer(data);
			pp.ReadInt16();
			pp.ReadInt16();

			long bodySize = pp.ReadInt64();
			if (bodySize < 0 || bodySize > int.MaxValue)
				throw new AmqpException(601, "Malformed frame; invalid body size.");

			SetExpectedLength((int)bodySize);

			SetPropertyFlags(pp.ReadInt16() & 0xffff);

			if (HasContentType())
				SetContentType(ReadString(pp));

			if (HasContentEncoding())
				SetContentEncoding(ReadString(pp));

			if (HasGroupId()) {
				int len = pp.ReadInt32();
				SetGroupId(_sa.DecodeTable(pp.ReadBytes(len)));
			}

			if (HasDeliveryMode())
				SetDeliveryMode(pp.ReadByte() & 0xff);

			if (HasPriority())
				SetPriority(pp.ReadByte() & 0xff);

			if (HasCorrelationId())
				SetCorrelationId(ReadString(pp));

			if (HasReplyTo())
				SetReplyTo(ReadString(pp));

			if (HasExpiration())
				SetExpiration(ReadString(pp));

			if (HasMessageId())
				SetMessageId(ReadString(pp));

			if (HasAbsoluteExpiry())
				SetAbsoluteExpiry(pp.ReadInt64());

			if (HasType())
				SetType(ReadString(pp));

			if (HasUserId())
				SetUserId(ReadString(pp));

			if (HasAppId())
				SetAppId(ReadString(pp));
		}

		public byte[] Encode() {
			ByteBuffer pp = new ByteBuffer();

			pp.WriteInt16(60);
			pp.WriteInt16(0);
			pp.WriteInt64(Payload().Length);

			pp.WriteInt16(PropertyFlags());

			if (HasContentType())
				WriteString(pp, ContentType());
			
			if (HasContentEncoding())
				WriteString(pp, ContentEncoding());

			if (HasGroupId())
				AppendHeaders(pp, GroupId());

			if (HasDeliveryMode())
				pp.WriteByte(DeliveryMode());

			if (HasPriority())
				pp.WriteByte(Priority());

			if (HasCorrelationId())
				WriteString(pp, CorrelationId());

			if (HasReplyTo())
				WriteString(pp, ReplyTo());

			if (HasExpiration())
				WriteString(pp, Expiration());

			if (HasMessageId())
				WriteString(pp, MessageId());

			if (HasAbsoluteExpiry())
				pp.WriteInt64(AbsoluteExpiry());

			if (HasType())
				WriteString(pp, Type());

			if (HasUserId())
				WriteString(pp, UserId());

			if (HasAppId())
				WriteString(pp, AppId());

			return pp.ToBytes();
		}

		#region "Extensions"

		public string ReadString(ByteBuffer pp) {
			int length = pp.ReadByte() & 0xff;
			byte[] data = pp.ReadBytes(length);
			return EncodingHelper.Latin1BytesToString(data);
		}

		public void WriteString(ByteBuffer pp, string value) {
			pp.WriteByte(value.Length);
			pp.WriteBytes(EncodingHelper.StringToLatin1Bytes(value));
		}

		private void AppendHeaders(ByteBuffer pp, string value) {
			TableWriter op = new TableWriter(null, new object());
			
			op.WriteStartArray();
			op.WriteStartObject();
			op.WriteProperty("type", "table", 2);
			op.WriteProperty("value", value, 1);
			op.WriteEndObject();
			op.WriteEndArray();
			
			value = op.GetOutput();

			NativeList vk = AmqpConnection2.ParseJsonTable(value);

			for (int x = 0; x < vk.GetCount(); x++) {
				TypedValue y = (TypedValue)vk.GetItem(x);
				pp.WriteBytes(_sa.EncodeField(y));
			}
		}

		#endregion

		#endregion

		#region "Private"
		private void Validate() {
			if (_direction == 1)
				throw new AmqpException(602, "Outgoing messages cannot be edited.");

			if (_direction == 2)
				throw new AmqpException(602, "Incoming messages cannot be edited.");
		}

		#endregion

		#region "Fields"

		private string _address = "";
		private string _contentType = "";
		private string _contentEncoding = "";
		private string _groupId = "";
		private string _correlationId = "";
		private string _replyTo = "";
		private string _expiration = "";
		private string _messageId = "";
		private string _type = "";
		private string _userId = "";
		private string _appId = "";
		private long _absoluteExpiry = -1;
		private int _deliveryMode = -1;
		private int _priority = -1;
		private byte[] _body = new byte[0];
		private int _direction = 0;
		private int _presentFields = 0;
		private int _bodyIndex = 0;
		private int _sequence = 0;
		private int _bodySize = 0;
		private long _timestamp = -1;
		private string _channelName = "";
		private string _targetName = "";
		private string _linkName = "";
		private bool _redelivered = false;
		private int _ttl = -1;
		private int _bodyCount = 0;
		private int _attempts = 0;
		private string _sourceName = "";
		private AmqpConnection2 _sa = null;
		private byte[] _buffer = new byte[0];
		#endregion

		public MessageProperties(){ }

		public MessageProperties(AmqpConnection2 sa) {
			_sa = sa;
		}
	}

	internal sealed class TypedValue : PacketBase {
		private string _fieldName = "";
		private string _fieldValue = "";
		private int _fieldType = 17;

		public TypedValue() { }

		public TypedValue(string name, string value, int type) {
			_fieldName = name;
			_fieldValue = value;
			_fieldType = type;
		}

		#region "Public"

		public string Key() {
			return _fieldName;
		}

		public string RawValue() {
			return _fieldValue;
		}

		public int TypeCode() {
			return _fieldType;
		}

		public void SetKey(string value) {
			_fieldName = value;
		}

		public void SetRawValue(string value) {
			_fieldValue = value;
		}

		public void SetTypeCode(int value) {
			_fieldType = value;
		}

		public long AsInteger() {
			long val = EncodingHelper.ParseLong(_fieldValue);

			if (1 == _fieldType)
				return (sbyte)(val & 0xff);

			if (2 == _fieldType)
				return val & 0xff;

			if (3 == _fieldType)
				return (short)(val & 0xffff);

			if (4 == _fieldType)
				return val & 0xffff;

			if (5 == _fieldType)
				return (int)(val & 0xFFFFFFFFL);

			if (6 == _fieldType)
				return val & 0xFFFFFFFFL;

			return val;
		}

		public bool AsBoolean() {
			return EncodingHelper.EqualsIgnoreCase(_fieldValue, "TRUE");
		}

		public string Text() {
			return _fieldValue;
		}

		#endregion

	}

	internal sealed class Frame {
		private int _size;
		private int _extendedHeaderLength;
		private int _channel;
		private byte[] _extendedHeader;
		private AmqpData _properties;
		private byte[] _body;
		private LinkState _subscribe;
		private MessageSegment _publish;
		private DataMessage _ack;
		private int _type = 0;
		private int _ticket = 0;

		public Frame() { }

		public Frame(byte[] data) {
			ByteBuffer pp = new ByteBuffer(data);
			_size = pp.ReadInt32();
			_extendedHeaderLength = pp.ReadByte() & 0xff;
			_type = pp.ReadByte() & 0xff;
			_channel = pp.ReadInt16() & 0xffff;
			_extendedHeader = pp.ReadBytes((_extendedHeaderLength * 4) - 8);

			if(pp.GetRemaining() > 0)
				_properties = ParseProperties(pp);

			_body = pp.ReadBytes(pp.Length - pp.Position);
		}

		public int Channel() {
			return _channel;
		}

		public byte[] Payload() {
			return _body;
		}

		public AmqpData Performative() {
			return _properties;
		}

		public long PerformativeCode() {
			if(_properties == null)
				return 0;

			return _properties.GetDescriptorULong();
		}

		//  ---------------- Set/Gets
		public void SetFrameType(int value) {
			_type = value;
		}

		public void SetPerformative(AmqpData value) {
			_properties = value;
		}

		public void SetChannel(int value) {
			_channel = value;
		}

		public void SetPayload(byte[] value) {
			_body = value;
		}

		public void SetFrameInfo(MessageSegment value) {
			_publish = value;
		}

		public void SetFrameBody(LinkState value) {
			_subscribe = value;
		}

		public void SetFrameSink(DataMessage value) {
			_ack = value;
		}

		public int Ticket() {
			return _ticket;
		}

		public void SetTicket(int value) {
			_ticket = value;
		}

		public byte[] Encode() {
			ByteBuffer st = new ByteBuffer();
			st.WriteInt32(0);
			
			_extendedHeaderLength = (8 + (_extendedHeader == null ? 0 : _extendedHeader.Length)) / 4;

			if(_extendedHeaderLength > 255)
				throw new AmqpException(601, "Malformed frame; extended header is to large.");

			st.WriteByte(_extendedHeaderLength);
			st.WriteByte(_type);
			st.WriteInt16(_channel & 0xffff);

			if(_extendedHeader != null)
				st.WriteBytes(_extendedHeader);
			
			if(_properties != null)
				st.WriteBytes(_properties.Encode());

			if(_body != null)
				st.WriteBytes(_body);

			st.SetInt32(0, st.Length);

			return st.ToBytes();
		}

		public static Frame TryParse(ByteStream rb) {
			if(rb.GetLength() < 8)
				return null;

			int size = EncodingHelper.BytesToInt(rb.GetBytes(0, 4), 0, 4);

			if(rb.GetLength() < size)
				return null;
			
			Frame z = new Frame(rb.GetBytes(0, size));

			rb.Remove(0, size);

			return z;
		}

		#region Property Utils
		private AmqpData ParseProperties(ByteBuffer bb) {
			AmqpData ap = new AmqpData();
			ap.Decode(bb);
			
			AmqpData bu;
			long f = ap.GetDescriptor().AsULong();

			if(f == 16L) {
				bu = new OpenFrame();
			}
			else if(f == 17L) {
				bu = new BeginFrame();
			}
			else if(f == 18L) {
				bu = new AttachFrame();
			}
			else if(f == 19L) {
				bu = new FlowFrame();
			}
			else if(f == 20L) {
				bu = new TransferFrame();
			}
			else if(f == 21L) {
				bu = new DispositionFrame();
			}
			else if(f == 22L) {
				bu = new DetachFrame();
			}
			else if(f == 23L) {
				bu = new EndFrame();
			}
			else if(f == 24L) {
				bu = new CloseFrame();
			}
			else if(f == 64L) {
				bu = new SaslMechanisms();
			}
			else if(f == 65L) {
				bu = new SaslInit();
			} else if(f == 68L) {
				bu = new SaslOutcome();
			} else {
				return ap;
			}

			bu.CopyFrom(ap);
			return bu;
		}
		#endregion
	}
}
