/*
 * Holds the structures that move messaging traffic between raw bytes and the connection object.
 * DeferredCall stores one connection callback and its arguments, then replays it on
 * AmqpConnection2 under that connection's own lock. MessageProperties decodes and encodes a
 * content header built around a property-flags word, and assembles or slices the message body in
 * chunks; its headers paths depend on the AmqpConnection2 given to its constructor. TypedValue
 * carries one named, type-coded value as text. Frame splits raw bytes into frames with a
 * size-prefixed header, an optional performative mapped to a typed class by its descriptor, and a
 * trailing payload.
 */
using System;

namespace Iot.Messaging {
	/// <summary>
	/// Holds a single pending call. Each Queue method writes a kind code into _pendingCall plus
	/// only that kind's own argument fields. Queuing again before Replay replaces the earlier kind.
	/// Fields shared between kinds, such as channel name, exchange, routing key, description and
	/// delivery tag, keep whatever the last writer left.
	/// </summary>
	internal sealed class DeferredCall {
		internal DeferredCall(AmqpConnection2 connection) {
			_connection = connection;
			// The connection's own syncRoot is captured so that Replay is serialized with any
			// other code that locks that same object.
			_connectionLock = _connection.syncRoot;
		}

		public void QueueMessageIn(string channelName, string consumerTag, long deliveryTag, bool redelivered, string exchange, string routingKey, int messageCount, int[] accept) {
			// Kind codes 1 to 8 match the cases in Replay; 0 means nothing is pending.
			_pendingCall = 1;
			_channelName = channelName;
			_consumerTag = consumerTag;
			_deliveryTag = deliveryTag;
			_redelivered = redelivered;
			_exchange = exchange;
			_routingKey = routingKey;
			_messageCount = messageCount;
			_accept = accept;
		}

		public void QueueError(int code, string description) {
			_pendingCall = 2;
			_errorCode = code;
			_description = description;
		}

		public void QueueLog(int level, string message, string category) {
			_pendingCall = 3;
			_logLevel = level;
			_logMessage = message;
			_logCategory = category;
		}

		public void QueueMessageOut(string channelName, string exchange, string routingKey, string messageId, long deliveryTag, bool successful) {
			_pendingCall = 4;
			_channelName = channelName;
			_exchange = exchange;
			_routingKey = routingKey;
			_messageId = messageId;
			_deliveryTag = deliveryTag;
			_successful = successful;
		}

		public void QueueDisconnected(int code, string description) {
			_pendingCall = 5;
			_statusCode = code;
			_description = description;
		}

		public void QueueConnectionStatus(string connectionEvent, int code, string description) {
			_pendingCall = 6;
			_connectionEvent = connectionEvent;
			_statusCode = code;
			_description = description;
		}

		public void QueueChannelReadyToSend(string channelName) {
			_pendingCall = 7;
			_channelName = channelName;
		}

		public void QueueMessageReturned(string channelName, int replyCode, string replyText, string exchange, string routingKey) {
			_pendingCall = 8;
			_channelName = channelName;
			_replyCode = replyCode;
			_replyText = replyText;
			_exchange = exchange;
			_routingKey = routingKey;
		}

		/// <summary>
		/// Takes the pending code and zeroes it before dispatching. IsIdle therefore reports true
		/// while the callback runs, and a callback that queues again sets a fresh code for the next
		/// Replay rather than having it wiped. With code 0 or an unknown code nothing is
		/// dispatched, but the lock object still goes to Monitors.PulseAll.
		/// </summary>
		internal void Replay() {
			int call;
			lock (_connectionLock) {
				call = _pendingCall;
				_pendingCall = 0;
				switch (call) {
					case 1:
						_connection.OnMessageIn(_channelName, _consumerTag, _deliveryTag, _redelivered, _exchange, _routingKey, _messageCount, _accept);
						break;
					case 2:
						_connection.OnError(_errorCode, _description);
						break;
					case 3:
						_connection.OnLog(_logLevel, _logMessage, _logCategory);
						break;
					case 4:
						_connection.OnMessageOut(_channelName, _exchange, _routingKey, _messageId, _deliveryTag, _successful);
						break;
					case 5:
						_connection.OnDisconnected(_statusCode, _description);
						break;
					case 6:
						// The connection-status callback always receives an empty string as its
						// fourth argument.
						_connection.OnConnectionStatus(_connectionEvent, _statusCode, _description, "");
						break;
					case 7:
						_connection.NotifyChannelReadyToSend(_channelName);
						break;
					case 8:
						_connection.OnMessageReturned(_channelName, _replyCode, _replyText, _exchange, _routingKey);
						break;
				}
				// Runs inside the lock after every replay, whatever the code was.
				Monitors.PulseAll(_connectionLock);
			}
		}

		/// <summary>
		/// Reads _pendingCall without taking the lock, so the answer can already be stale when the
		/// caller acts on it.
		/// </summary>
		internal bool IsIdle() {
			return (_pendingCall == 0);
		}

		private AmqpConnection2 _connection;
		private object _connectionLock;
		private int _pendingCall = 0;
		private string _channelName = "";
		private string _consumerTag = "";
		private long _deliveryTag = -1;
		private bool _redelivered = false;
		private string _exchange = "";
		private string _routingKey = "";
		private int _messageCount = 0;
		private int[] _accept = new int[0];
		private string _messageId = "";
		private int _replyCode = 0;
		private string _replyText = "";
		private bool _successful = false;
		private int _errorCode = 0;
		private int _statusCode = 0;
		private string _description = "";
		private string _connectionEvent = "";
		private int _logLevel = 0;
		private string _logMessage = "";
		private string _logCategory = "";
	}

	/// <summary>
	/// Each optional property owns one bit in _presentFields, from 32768 down to 8. The setters
	/// keep that bit in step with the value. Encode and Decode walk the same bits in the same
	/// order, so the field sequence on the wire is positional.
	/// </summary>
	internal sealed class MessageProperties : PacketBase {
		#region "Public"
		public string ChannelName() {
			return _channelName;
		}

		public string ContentType() {
			return _contentType;
		}

		public string ContentEncoding() {
			return _contentEncoding;
		}

		public string Headers() {
			return _headers;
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

		public long Timestamp() {
			return _timestamp;
		}

		public int DeliveryMode() {
			return _deliveryMode;
		}

		public int Priority() {
			return _priority;
		}

		/// <summary>
		/// Returns the raw flag word, which Encode writes as a 16-bit value.
		/// </summary>
		public int PropertyFlags() {
			return _presentFields;
		}

		#region "Set Propierties"

		public void SetChannelName(string value) {
			_channelName = value;
		}

		public void SetContentType(string value) {
			// Validate throws once _direction is 1 or 2, so these properties can only be set while
			// the direction is 0. value.Length is read before the emptiness test, so the value
			// must not be null. An empty string clears the flag, and Encode then leaves the field
			// out.
			Validate();
			// The 255 limit matches the single length byte that WriteString emits. Lengths are
			// counted in characters, which equal bytes under the Latin-1 conversion used there.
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

		/// <summary>
		/// Headers have no length limit here because they are written as an encoded table rather
		/// than through WriteString.
		/// </summary>
		public void SetHeaders(string value) {
			Validate();
			_presentFields = EncodingHelper.IsNullOrEmpty(value) ? (_presentFields & ~8192) : (_presentFields | 8192);
			_headers = value;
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

		/// <summary>
		/// Zero or a negative value clears the flag. For example, SetTimestamp(0) stores 0, but
		/// Encode omits the field; the -1 left by Reset is likewise absent.
		/// </summary>
		public void SetTimestamp(long value) {
			Validate();
			_presentFields = value <= 0 ? (_presentFields & ~64) : (_presentFields | 64);
			_timestamp = value;
		}

		public void SetDeliveryMode(int value) {
			Validate();
			// Only 0, 1 and 2 are accepted. 0 clears the flag, and 1 or 2 sets it, so a decoded
			// byte of 3 throws 202 from inside Decode.
			if(value != 0 && value != 1 && value != 2)
				throw new AmqpException(202, "Invalid delivery mode; must be 0, 1, or 2.");
			_presentFields = value == 0 ? (_presentFields & ~4096) : (_presentFields | 4096);
			_deliveryMode = value;
		}

		public void SetPriority(int value) {
			Validate();
			// An out-of-range priority is still stored but clears the flag. SetPriority(12) makes
			// Priority() return 12, while HasPriority() is false and Encode skips the field.
			_presentFields = !(value <= 9 && value >= 0) ? (_presentFields & ~2048) : (_presentFields | 2048);
			_priority = value;
		}

		/// <summary>
		/// Replaces the whole flag word with no validation and no change to the stored values. A
		/// flag can therefore be set for a field that still holds its default.
		/// </summary>
		public void SetPropertyFlags(int value) {
			_presentFields = value;
		}

		/// <summary>
		/// Direction is the only state Validate checks. Setting it to 1 or 2 freezes the validated
		/// setters, while this call, SetPropertyFlags, SetChannelName and the delivery-info setters
		/// stay open.
		/// </summary>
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

		public bool HasHeaders() {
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

		public bool HasTimestamp() {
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

		public int ChannelId() {
			return _channelId;
		}

		public int BodySize() {
			return _bodySize;
		}

		public int MessageCount() {
			return _messageCount;
		}

		public int ReplyCode() {
			return _replyCode;
		}

		public long DeliveryTag() {
			return _deliveryTag;
		}

		public bool IsRedelivered() {
			return _redelivered;
		}

		public string ConsumerTag() {
			return _consumerTag;
		}

		public string RoutingKey() {
			return _routingKey;
		}

		public string Exchange() {
			return _exchange;
		}

		public string ReplyText() {
			return _replyText;
		}

		public void SetChannelId(int value) {
			_channelId = value;
		}

		public void SetBodySize(int value) {
			_bodySize = value;
		}

		public void SetMessageCount(int value) {
			_messageCount = value;
		}

		public void SetReplyCode(int value) {
			_replyCode = value;
		}

		public void SetDeliveryTag(long value) {
			_deliveryTag = value;
		}

		public void SetRedelivered(bool value) {
			_redelivered = value;
		}

		public void SetConsumerTag(string value) {
			_consumerTag = value;
		}

		public void SetRoutingKey(string value) {
			_routingKey = value;
		}

		public void SetExchange(string value) {
			_exchange = value;
		}

		public void SetReplyText(string value) {
			_replyText = value;
		}

		#endregion

		#endregion

		#region "Payload and Encoding"

		/// <summary>
		/// Accumulates incoming body chunks up to _bodySize and returns true exactly when the last
		/// byte has arrived. The buffer grows to the larger of the needed size and double its
		/// current length, capped at _bodySize. With _bodySize 1000 and chunks of 300, 200 and 500,
		/// the array goes from 0 to 300, then 600, then 1000.
		/// </summary>
		public bool AppendPayload(byte[] chunk) {
			// A chunk longer than the bytes still expected is rejected with 601 before anything is
			// copied. This keeps needed at or below _bodySize for the Math.Min cap below.
			if (chunk.Length > _bodySize - _bodyCount)
				throw new AmqpException(601, "Malformed frame; payload exceeds the expected length.");

			int needed = _bodyCount + chunk.Length;
			if (_body.Length < needed)
				Array.Resize(ref _body, (int)Math.Min((long)_bodySize, Math.Max((long)needed, (long)_body.Length * 2)));
			
			Clock.CopyBytes(chunk, 0, _body, _bodyCount, chunk.Length);
			_bodyCount += chunk.Length;
			// With _bodySize 0, an empty chunk returns true at once.
			return _bodyCount == _bodySize;
		}

		public byte[] Payload() {
			return _body;
		}

		public void SetPayload(byte[] value) {
			// Stores the array reference given; Encode later writes its Length as the body size.
			_body = value;
		}

		public void SetPayloadRange(byte[] buffer, int offset, int length) {
			_body = EncodingHelper.CopyBytes(buffer, offset, length);
		}

		/// <summary>
		/// Counts the bytes of _body not yet handed out by ReadChunk; _bodyIndex only moves forward
		/// until Reset.
		/// </summary>
		public int AvailableBytes() {
			return _body.Length - _bodyIndex;
		}

		/// <summary>
		/// Hands out the body in pieces of at most length bytes. For example, a 10-byte body read
		/// with length 4 yields 4, 4 and 2 bytes, then null. A chunk stored by SetUnsentChunk is
		/// returned first, whole and regardless of length, and is then cleared without moving
		/// _bodyIndex.
		/// </summary>
		public byte[] ReadChunk(int length) {
			byte[] chunk;

			if (_unsentChunk.Length > 0) {
				chunk = _unsentChunk;
				_unsentChunk = new byte[0];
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

		public void SetUnsentChunk(byte[] value) {
			_unsentChunk = value;
		}

		/// <summary>
		/// Copies the header properties, flag word and channel name, and shares the body array
		/// rather than duplicating it. Direction, body size and counters, read position and
		/// delivery fields keep their own values.
		/// </summary>
		public void CopyFrom(MessageProperties value) {
			_channelName = value._channelName;
			_contentType = value._contentType;
			_contentEncoding = value._contentEncoding;
			_headers = value._headers;
			_correlationId = value._correlationId;
			_replyTo = value._replyTo;
			_expiration = value._expiration;
			_messageId = value._messageId;
			_type = value._type;
			_userId = value._userId;
			_appId = value._appId;
			_timestamp = value._timestamp;
			_deliveryMode = value._deliveryMode;
			_priority = value._priority;
			_presentFields = value._presentFields;
			_body = value._body;
		}

		/// <summary>
		/// Returns the instance to its empty state for reuse. _deliveryTag becomes 0, while a new
		/// instance starts at -1. _replyCode, _replyText, _unsentChunk and _connection are left as
		/// they are.
		/// </summary>
		public void Reset() {
			_channelName = "";
			_contentType = "";
			_contentEncoding = "";
			_headers = "";
			_correlationId = "";
			_replyTo = "";
			_expiration = "";
			_messageId = "";
			_type = "";
			_userId = "";
			_appId = "";
			_timestamp = -1;
			_deliveryMode = -1;
			_priority = -1;
			_body = new byte[0];
			_direction = 0;
			_presentFields = 0;
			_bodyIndex = 0;
			_channelId = 0;
			_bodySize = 0;
			_deliveryTag = 0;
			_consumerTag = "";
			_exchange = "";
			_routingKey = "";
			_redelivered = false;
			_messageCount = -1;
			_bodyCount = 0;
		}

		/// <summary>
		/// Parses a content header in this order: two 16-bit fields that are skipped, a 64-bit body
		/// size, the 16-bit flag word, then each present field in descending flag order. Values go
		/// through the public setters, so _direction must still be 0, and the same length and
		/// delivery-mode checks apply to received data.
		/// </summary>
		public void Decode(byte[] data) {
			ByteBuffer input = new ByteBuffer(data);
			input.ReadInt16();
			input.ReadInt16();

			long bodySize = input.ReadInt64();
			// The body size must fit an int because _bodySize and the body array are int-sized. A
			// negative value or one above int.MaxValue is reported as a malformed frame.
			if (bodySize < 0 || bodySize > int.MaxValue)
				throw new AmqpException(601, "Malformed frame; invalid body size.");

			SetBodySize((int)bodySize);

			// Masking with 0xffff keeps a flag word that has its top bit set positive, so 32768
			// still reads as content-type.
			SetPropertyFlags(input.ReadInt16() & 0xffff);

			if (HasContentType())
				SetContentType(ReadString(input));

			if (HasContentEncoding())
				SetContentEncoding(ReadString(input));

			if (HasHeaders()) {
				// The headers table is prefixed with a 32-bit length and turned into a string by
				// the connection. This path needs the constructor that takes an AmqpConnection2.
				int len = input.ReadInt32();
				SetHeaders(_connection.DecodeTable(input.ReadBytes(len)));
			}

			if (HasDeliveryMode())
				SetDeliveryMode(input.ReadByte() & 0xff);

			if (HasPriority())
				SetPriority(input.ReadByte() & 0xff);

			if (HasCorrelationId())
				SetCorrelationId(ReadString(input));

			if (HasReplyTo())
				SetReplyTo(ReadString(input));

			if (HasExpiration())
				SetExpiration(ReadString(input));

			if (HasMessageId())
				SetMessageId(ReadString(input));

			if (HasTimestamp())
				SetTimestamp(input.ReadInt64());

			if (HasType())
				SetType(ReadString(input));

			if (HasUserId())
				SetUserId(ReadString(input));

			if (HasAppId())
				SetAppId(ReadString(input));
		}

		/// <summary>
		/// Writes 60 and 0 into the two leading fields that Decode skips, then the current payload
		/// length as the body size, then the flag word. The present fields follow in exactly
		/// Decode's order; reordering either list would misalign every field after the change.
		/// </summary>
		public byte[] Encode() {
			ByteBuffer output = new ByteBuffer();

			output.WriteInt16(60);
			output.WriteInt16(0);
			output.WriteInt64(Payload().Length);

			output.WriteInt16(PropertyFlags());

			if (HasContentType())
				WriteString(output, ContentType());
			
			if (HasContentEncoding())
				WriteString(output, ContentEncoding());

			if (HasHeaders())
				AppendHeaders(output, Headers());

			// Delivery mode and priority are single bytes, matching the ReadByte calls in Decode.
			if (HasDeliveryMode())
				output.WriteByte(DeliveryMode());

			if (HasPriority())
				output.WriteByte(Priority());

			if (HasCorrelationId())
				WriteString(output, CorrelationId());

			if (HasReplyTo())
				WriteString(output, ReplyTo());

			if (HasExpiration())
				WriteString(output, Expiration());

			if (HasMessageId())
				WriteString(output, MessageId());

			if (HasTimestamp())
				output.WriteInt64(Timestamp());

			if (HasType())
				WriteString(output, Type());

			if (HasUserId())
				WriteString(output, UserId());

			if (HasAppId())
				WriteString(output, AppId());

			return output.ToBytes();
		}

		#region "Extensions"

		/// <summary>
		/// A string is one length byte, so 0 to 255, followed by that many bytes converted as
		/// Latin-1.
		/// </summary>
		public string ReadString(ByteBuffer input) {
			int length = input.ReadByte() & 0xff;
			byte[] data = input.ReadBytes(length);
			return EncodingHelper.Latin1BytesToString(data);
		}

		public void WriteString(ByteBuffer output, string value) {
			// The length byte is the character count, which is why the setters cap values at 255.
			output.WriteByte(value.Length);
			output.WriteBytes(EncodingHelper.StringToLatin1Bytes(value));
		}

		/// <summary>
		/// Wraps the header string as the value of a one-element array whose object is typed
		/// "table". That text is parsed back through AmqpConnection2.ParseJsonTable, and each
		/// resulting field is written as encoded by the connection, so _connection must be set.
		/// </summary>
		private void AppendHeaders(ByteBuffer output, string value) {
			TableWriter writer = new TableWriter(null, new object());
			
			writer.WriteStartArray();
			writer.WriteStartObject();
			writer.WriteProperty("type", "table", 2);
			writer.WriteProperty("value", value, 1);
			writer.WriteEndObject();
			writer.WriteEndArray();
			
			value = writer.GetOutput();

			NativeList fields = AmqpConnection2.ParseJsonTable(value);

			for (int index = 0; index < fields.GetCount(); index++) {
				TypedValue field = (TypedValue)fields.GetItem(index);
				output.WriteBytes(_connection.EncodeField(field));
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

		private string _channelName = "";
		private string _contentType = "";
		private string _contentEncoding = "";
		private string _headers = "";
		private string _correlationId = "";
		private string _replyTo = "";
		private string _expiration = "";
		private string _messageId = "";
		private string _type = "";
		private string _userId = "";
		private string _appId = "";
		private long _timestamp = -1;
		private int _deliveryMode = -1;
		private int _priority = -1;
		private byte[] _body = new byte[0];
		private int _direction = 0;
		private int _presentFields = 0;
		private int _bodyIndex = 0;
		private int _channelId = 0;
		private int _bodySize = 0;
		private long _deliveryTag = -1;
		private string _consumerTag = "";
		private string _exchange = "";
		private string _routingKey = "";
		private bool _redelivered = false;
		private int _messageCount = -1;
		private int _bodyCount = 0;
		private int _replyCode = 0;
		private string _replyText = "";
		private AmqpConnection2 _connection = null;
		private byte[] _unsentChunk = new byte[0];
		#endregion

		public MessageProperties(){ }

		public MessageProperties(AmqpConnection2 connection) {
			_connection = connection;
		}
	}

	/// <summary>
	/// Pairs a name with a value kept as text and an integer type code. The accessors interpret the
	/// text on demand rather than storing a parsed form.
	/// </summary>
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

		public string Name() {
			return _fieldName;
		}

		public string Value() {
			return _fieldValue;
		}

		public int TypeCode() {
			return _fieldType;
		}

		public void SetName(string value) {
			_fieldName = value;
		}

		public void SetValue(string value) {
			_fieldValue = value;
		}

		public void SetTypeCode(int value) {
			_fieldType = value;
		}

		/// <summary>
		/// Parses the text and, for type codes 1 to 6, narrows it to 8, 16 or 32 bits: odd codes
		/// give signed results and even codes unsigned ones. For example, "200" gives -56 with code
		/// 1 and 200 with code 2, and "-1" gives 4294967295 with code 6. Any other code returns the
		/// parsed value unchanged.
		/// </summary>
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

		/// <summary>
		/// Only a case-insensitive match with TRUE yields true; "1", "yes" and an empty value all
		/// give false.
		/// </summary>
		public bool AsBoolean() {
			return EncodingHelper.EqualsIgnoreCase(_fieldValue, "TRUE");
		}

		public string Text() {
			return _fieldValue;
		}

		#endregion

	}

	/// <summary>
	/// Holds one frame: header fields, an optional extended header, a performative and payload
	/// bytes. The session, link, message and sent-state fields are only stored and returned here
	/// and take no part in Encode.
	/// </summary>
	internal sealed class Frame {
		private int _size;
		private int _extendedHeaderLength;
		private int _channel;
		private byte[] _extendedHeader;
		private AmqpData _performative;
		private byte[] _payload;
		private LinkState _link;
		private MessageSegment _session;
		private DataMessage _message;
		private int _frameType = 0;
		private int _sentState = 0;

		public Frame() { }

		/// <summary>
		/// Reads the 4-byte size, a byte giving the header length in 4-byte words, the frame type
		/// byte and a 16-bit channel, then the rest of that header. A word count of 2 means the
		/// fixed 8 bytes and no extended header.
		/// </summary>
		public Frame(byte[] data) {
			ByteBuffer input = new ByteBuffer(data);
			_size = input.ReadInt32();
			_extendedHeaderLength = input.ReadByte() & 0xff;
			_frameType = input.ReadByte() & 0xff;
			_channel = input.ReadInt16() & 0xffff;
			_extendedHeader = input.ReadBytes((_extendedHeaderLength * 4) - 8);

			// The performative is parsed only if bytes follow the header, so a header-only frame
			// gets a null performative and an empty payload.
			if(input.GetRemaining() > 0)
				_performative = ParsePerformative(input);

			// Position marks the end of the decoded performative, so the payload is every byte
			// after it.
			_payload = input.ReadBytes(input.Length - input.Position);
		}

		public int Channel() {
			return _channel;
		}

		public byte[] Payload() {
			return _payload;
		}

		public AmqpData Performative() {
			return _performative;
		}

		/// <summary>
		/// Returns 0 for a frame without a performative, so callers can branch on the code without
		/// a null check.
		/// </summary>
		public long PerformativeCode() {
			if(_performative == null)
				return 0;

			return _performative.GetDescriptorULong();
		}

		//  ---------------- Set/Gets
		public void SetFrameType(int value) {
			_frameType = value;
		}

		public void SetPerformative(AmqpData value) {
			_performative = value;
		}

		public void SetChannel(int value) {
			_channel = value;
		}

		public void SetPayload(byte[] value) {
			_payload = value;
		}

		public void SetSession(MessageSegment value) {
			_session = value;
		}

		public void SetLink(LinkState value) {
			_link = value;
		}

		public void SetMessage(DataMessage value) {
			_message = value;
		}

		public int SentState() {
			return _sentState;
		}

		public void SetSentState(int value) {
			_sentState = value;
		}

		/// <summary>
		/// Writes a zero placeholder for the size, then computes the header word count as (8 +
		/// extended header bytes) / 4: 2 with no extended header and 3 with four bytes. It then
		/// appends the header, performative and payload, and patches the total length into offset
		/// 0; that length includes the size field itself.
		/// </summary>
		public byte[] Encode() {
			ByteBuffer output = new ByteBuffer();
			output.WriteInt32(0);
			
			_extendedHeaderLength = (8 + (_extendedHeader == null ? 0 : _extendedHeader.Length)) / 4;

			// The count must fit the single byte it is written into.
			if(_extendedHeaderLength > 255)
				throw new AmqpException(601, "Malformed frame; extended header is to large.");

			output.WriteByte(_extendedHeaderLength);
			output.WriteByte(_frameType);
			output.WriteInt16(_channel & 0xffff);

			if(_extendedHeader != null)
				output.WriteBytes(_extendedHeader);
			
			if(_performative != null)
				output.WriteBytes(_performative.Encode());

			if(_payload != null)
				output.WriteBytes(_payload);

			output.SetInt32(0, output.Length);

			return output.ToBytes();
		}

		/// <summary>
		/// Extracts one complete frame from the front of a receive buffer. With fewer than 8 bytes,
		/// or fewer bytes than the announced size, it returns null and leaves the buffer untouched
		/// so more data can arrive. Otherwise exactly size bytes are consumed: with 20 bytes
		/// buffered and a size of 12, one frame is built and 8 bytes stay for the next call.
		/// </summary>
		public static Frame TryParse(ByteStream buffer) {
			if(buffer.GetLength() < 8)
				return null;

			int size = EncodingHelper.BytesToInt(buffer.GetBytes(0, 4), 0, 4);

			if(buffer.GetLength() < size)
				return null;
			
			Frame frame = new Frame(buffer.GetBytes(0, size));

			buffer.Remove(0, size);

			return frame;
		}

		#region Property Utils
		/// <summary>
		/// Decodes a generic value, then uses its descriptor to pick a typed frame class and copies
		/// the decoded content into it. An unknown descriptor returns the generic value itself, so
		/// callers still receive the decoded data.
		/// </summary>
		private AmqpData ParsePerformative(ByteBuffer input) {
			AmqpData decoded = new AmqpData();
			decoded.Decode(input);
			
			AmqpData typed;
			long descriptor = decoded.GetDescriptor().AsULong();

			if(descriptor == 16L) {
				typed = new OpenFrame();
			}
			else if(descriptor == 17L) {
				typed = new BeginFrame();
			}
			else if(descriptor == 18L) {
				typed = new AttachFrame();
			}
			else if(descriptor == 19L) {
				typed = new FlowFrame();
			}
			else if(descriptor == 20L) {
				typed = new TransferFrame();
			}
			else if(descriptor == 21L) {
				typed = new DispositionFrame();
			}
			else if(descriptor == 22L) {
				typed = new DetachFrame();
			}
			else if(descriptor == 23L) {
				typed = new EndFrame();
			}
			else if(descriptor == 24L) {
				typed = new CloseFrame();
			}
			else if(descriptor == 64L) {
				typed = new SaslMechanisms();
			}
			else if(descriptor == 65L) {
				typed = new SaslInit();
			} else if(descriptor == 68L) {
				typed = new SaslOutcome();
			} else {
				return decoded;
			}

			typed.CopyFrom(decoded);
			return typed;
		}
		#endregion
	}
}
