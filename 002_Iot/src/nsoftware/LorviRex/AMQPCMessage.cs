using System;
using System.Collections;
using System.Collections.Generic;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>
	/// An AMQP 0-9-1 message: its basic properties and its body. Setters throw LorviRexException
	/// for values the protocol cannot carry.
	/// </summary>
	public class AMQPCMessage {
		private MessageProperties obj;

		internal AMQPCMessage(MessageProperties obj) {
			this.obj = obj;
		}

		internal MessageProperties Unwrap() {
			return obj;
		}

		/// <summary>The application id.</summary>
		public string AppId {
			get { return obj.AppId(); }
			set { try { obj.SetAppId(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The message body, as UTF-8 text.</summary>
		public string Body {
			get { return System.Text.Encoding.UTF8.GetString(obj.Payload()); }
			set { obj.SetPayload(System.Text.Encoding.UTF8.GetBytes(value)); }
		}

		/// <summary>The message body, as bytes.</summary>
		public byte[] BodyB {
			get { return obj.Payload(); }
			set { obj.SetPayload(value); }
		}

		/// <summary>The content encoding.</summary>
		public string ContentEncoding {
			get { return obj.ContentEncoding(); }
			set { try { obj.SetContentEncoding(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The content type.</summary>
		public string ContentType {
			get { return obj.ContentType(); }
			set { try { obj.SetContentType(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The correlation id.</summary>
		public string CorrelationId {
			get { return obj.CorrelationId(); }
			set { try { obj.SetCorrelationId(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The delivery mode: 1 non-persistent, 2 persistent; 0 leaves it out.</summary>
		public int DeliveryMode {
			get { return obj.DeliveryMode(); }
			set { try { obj.SetDeliveryMode(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The expiration (a message TTL in milliseconds, as text).</summary>
		public string Expiration {
			get { return obj.Expiration(); }
			set { try { obj.SetExpiration(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The application headers, as a JSON array of {"name", "value", "type"} objects.</summary>
		public string Headers {
			get { return obj.Headers(); }
			set { try { obj.SetHeaders(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The message id.</summary>
		public string MessageId {
			get { return obj.MessageId(); }
			set { try { obj.SetMessageId(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The priority, 0 to 9; any other value leaves it out.</summary>
		public int Priority {
			get { return obj.Priority(); }
			set { try { obj.SetPriority(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The reply-to address.</summary>
		public string ReplyTo {
			get { return obj.ReplyTo(); }
			set { try { obj.SetReplyTo(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The timestamp (seconds since 1970); 0 or less leaves it out.</summary>
		public long Timestamp {
			get { return obj.Timestamp(); }
			set { try { obj.SetTimestamp(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The message type.</summary>
		public string Type {
			get { return obj.Type(); }
			set { try { obj.SetType(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}

		/// <summary>The user id.</summary>
		public string UserId {
			get { return obj.UserId(); }
			set { try { obj.SetUserId(value); } catch (AmqpException e) { throw new LorviRexException(e); } }
		}
	}

	/// <summary>
	/// A typed view over a message list of the connection. Items are wrapped on read.
	/// </summary>
	public sealed class AMQPCMessageList : IEnumerable<AMQPCMessage> {
		private NativeList m_List;
		private bool readOnly;

		internal AMQPCMessageList(NativeList list, bool readOnly) {
			m_List = list;
			this.readOnly = readOnly;
		}

		public int Count { get { return m_List.Count; } }

		public bool IsReadOnly { get { return readOnly; } }

		public AMQPCMessage this[int index] {
			get { return new AMQPCMessage((MessageProperties)m_List[index]); }
		}

		public IEnumerator<AMQPCMessage> GetEnumerator() {
			for (int i = 0; i < m_List.Count; i++) yield return this[i];
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
