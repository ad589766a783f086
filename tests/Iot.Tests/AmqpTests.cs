using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using Iot.Messaging;
using nsoftware.LorviRex;
using Xunit;

namespace Iot.Tests
{
	/// <summary>
	/// The Amqp (AMQP 1.0) component against the local RabbitMQ with the AMQP 1.0 plugin
	/// (127.0.0.1:5672, guest/guest, SASL PLAIN; start it with scripts/brokers.sh).
	/// </summary>
	public class AmqpTests
	{
		const string Host = "127.0.0.1";
		const int Port = 5672;

		static Amqp NewAmqp(bool connect = true)
		{
			Amqp amqp = new Amqp();
			amqp.User = "guest";
			amqp.Password = "guest";
			amqp.AuthScheme = AmqpAuthSchemes.asSASLPlain;
			amqp.Timeout = 10;
			if (connect) amqp.Connect(Host, Port);
			return amqp;
		}

		static string Unique(string kind)
		{
			return "/" + kind + "/amqp-test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
		}

		// Pumps the component's events until the condition holds or the time is up.
		static bool Pump(Amqp amqp, Func<bool> condition, int milliseconds)
		{
			return Wait.Until(condition, amqp.DoEvents, milliseconds);
		}

		static void Send(Amqp amqp, string link, string messageId, string value)
		{
			amqp.ResetMessage();
			amqp.Message.MessageId = messageId;
			amqp.Message.ValueType = AMQPValueTypes.mvtString;
			amqp.Message.Value = value;
			amqp.SendMessage(link);
		}

		static AmqpData Decode(params byte[] bytes)
		{
			AmqpData data = new AmqpData();
			data.Decode(new ByteBuffer(bytes));
			return data;
		}

		static AmqpData FromJson(string json)
		{
			AmqpData data = new AmqpData();
			data.FromJson(json);
			return data;
		}

		[Fact]
		public void DataEncoding()
		{
			// Float, double and char (UTF-32) are big-endian, both ways.
			byte[] f = { 0x72, 0x3f, 0xc0, 0, 0 }, d = { 0x82, 0x40, 0x02, 0, 0, 0, 0, 0, 0 }, c = { 0x73, 0, 0, 0, 0x41 };
			Assert.Equal(f, AmqpData.CreateFloat(1.5f).Encode());
			Assert.Equal(d, AmqpData.CreateDouble(2.25).Encode());
			Assert.Equal(c, AmqpData.CreateChar('A').Encode());
			Assert.Equal(1.5f, Decode(f).AsFloat());
			Assert.Equal(2.25, Decode(d).AsDouble());
			Assert.Equal('A', Decode(c).AsChar());

			// A negative byte or short from JSON keeps its sign, and a byte's JSON shows it.
			AmqpData b = FromJson("{\"type\":\"byte\",\"value\":\"-1\"}");
			Assert.Equal(new byte[] { 0x51, 0xff }, b.Encode());
			Assert.Equal("{\"type\":\"byte\",\"value\":-1}", b.ToJson(false));
			Assert.Equal(new byte[] { 0x61, 0xff, 0xfe }, FromJson("{\"type\":\"short\",\"value\":\"-2\"}").Encode());
			DataMessage message = new DataMessage();
			message.SetValueType(6);
			message.SetTypedValueText("-1");
			Assert.Equal("-1", message.GetTypedValueText());

			// A list32 read from a peer is written back with 4-byte size and count.
			byte[] list32 = { 0xd0, 0, 0, 0, 5, 0, 0, 0, 1, 0x41 };
			Assert.Equal(list32, Decode(list32).Encode());

			// An array has one constructor, the widest form of its items' type, and every value in
			// its width: 0, 5 and 70000 all as uint; a null has no value bytes.
			AmqpData array = new AmqpData(0xe0, null);
			array.SetItem(AmqpData.CreateUInt(0), 0);
			array.SetItem(AmqpData.CreateUInt(5), 1);
			array.SetItem(AmqpData.CreateUInt(70000), 2);
			Assert.Equal(new byte[] { 0xe0, 14, 3, 0x70, 0, 0, 0, 0, 0, 0, 0, 5, 0, 1, 0x11, 0x70 }, array.Encode());
			array = new AmqpData(0xe0, null);
			array.SetItem(AmqpData.CreateNull(), 0);
			Assert.Equal(new byte[] { 0xe0, 2, 1, 0x40 }, array.Encode());
		}

		[Fact]
		public void ConnectAndDisconnect()
		{
			ConcurrentQueue<string> events = new ConcurrentQueue<string>();
			using (Amqp amqp = NewAmqp(false))
			{
				amqp.OnConnected += (s, e) => events.Enqueue("connected " + e.StatusCode);
				amqp.OnConnectionStatus += (s, e) => events.Enqueue("status " + e.ConnectionEvent);
				amqp.OnDisconnected += (s, e) => events.Enqueue("disconnected " + e.StatusCode);
				amqp.Connect(Host, Port);
				Assert.True(amqp.Connected);
				amqp.Disconnect();
				Assert.False(amqp.Connected);
			}
			Assert.Equal(new[] { "status Connected to AMQP peer.", "connected 0", "status Disconnected from AMQP peer.", "disconnected 0" }, events.ToArray());

			// A wrong password: the SASL outcome fails and Connect throws 602.
			using (Amqp amqp = NewAmqp(false))
			{
				amqp.Password = "wrong";
				LorviRexAmqpException ex = Assert.Throws<LorviRexAmqpException>(() => amqp.Connect(Host, Port));
				Assert.Equal(602, ex.Code);
				Assert.False(amqp.Connected);
			}
		}

		[Fact]
		public void PushReceiveAndSettle()
		{
			string queue = Unique("queue");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			ConcurrentQueue<string> outcomes = new ConcurrentQueue<string>();
			ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
			using (Amqp amqp = NewAmqp())
			{
				amqp.CreateSession("s");
				amqp.CreateSenderLink("s", "out", queue);
				// m0 is accepted (0), m1 rejected (1), m2 released (2) and then redelivered and
				// accepted, m3 modified (3).
				amqp.OnMessageIn += (s, e) =>
				{
					received.Enqueue(e.SessionName + " " + e.LinkName + " " + e.MessageId + "=" + amqp.ReceivedMessage.Value);
					int seen = received.Count(r => r.EndsWith(" " + e.MessageId + "=" + amqp.ReceivedMessage.Value));
					e.State = seen > 1 ? 0 : int.Parse(e.MessageId.Substring(1));
				};
				amqp.OnMessageOutcome += (s, e) => outcomes.Enqueue(e.Direction + " " + e.MessageId + ":" + e.State);
				amqp.OnError += (s, e) => errors.Enqueue(e.ErrorCode + " " + e.Description);
				for (int i = 0; i < 3; i++) Send(amqp, "out", "m" + i, "body " + i);
				amqp.CreateReceiverLink("s", "in", queue);
				Assert.True(Pump(amqp, () => outcomes.Count >= 4, 5000), string.Join(", ", outcomes));
				Assert.Equal(new[] { "s in m0=body 0", "s in m1=body 1", "s in m2=body 2", "s in m2=body 2" }, received.ToArray());
				Assert.Equal(new[] { "0 m0:0", "0 m1:1", "0 m2:2", "0 m2:0" }, outcomes.ToArray());
				Assert.Empty(amqp.IncomingMessages);

				// RabbitMQ 3.10 does not take the modified outcome: it ends the session with an error.
				Send(amqp, "out", "m3", "body 3");
				Assert.True(Pump(amqp, () => errors.Count > 0, 5000));
				Assert.Contains("0 m3:3", outcomes);
				Assert.StartsWith("600 Condition: amqp:invalid-field", errors.First());
				Assert.Contains("modified", errors.First());
				Assert.Empty(amqp.Sessions);
			}
		}

		[Fact]
		public void SendWithPropertiesAndOutcome()
		{
			string queue = Unique("queue");
			ConcurrentQueue<string> events = new ConcurrentQueue<string>();
			using (Amqp amqp = NewAmqp())
			{
				amqp.OnMessageOutcome += (s, e) => events.Enqueue("outcome " + e.Direction + " " + e.MessageId + " " + e.State + " " + amqp.OutgoingMessages.Count);
				amqp.OnMessageOut += (s, e) => events.Enqueue("out " + e.SessionName + " " + e.LinkName + " " + e.MessageId);
				amqp.CreateSession("s");
				amqp.CreateSenderLink("s", "out", queue);

				// An unsettled send without a timeout returns at once; the outcome arrives later.
				amqp.Timeout = 0;
				amqp.ResetMessage();
				AMQPMessage message = amqp.Message;
				message.MessageId = "id-1";
				message.Subject = "subject";
				message.CorrelationId = "corr";
				message.ReplyTo = "/queue/reply";
				message.Durable = true;
				message.Priority = 7;
				message.Settled = false;
				message.ContentType = "text/plain";
				message.UserId = "guest";
				message.ValueType = AMQPValueTypes.mvtBinary;
				message.Value = "68656C6C6F";
				amqp.SendMessage("out");
				Assert.True(Pump(amqp, () => events.Count == 2 && amqp.OutgoingMessages.Count == 0, 5000));
				Assert.Equal(new[] { "outcome 1 id-1 0 1", "out s out id-1" }, events.ToArray());

				amqp.Timeout = 10;
				amqp.CreateReceiverLink("s", "in", queue);
				Assert.Equal(new[] { "out", "in" }, amqp.Links.Cast<AMQPLink>().Select(l => l.Name).ToArray());
				Assert.Equal(Roles.lrReceiver, amqp.Links[1].Role);
				Assert.True(Pump(amqp, () => amqp.ReceivedMessage != null, 5000));
				AMQPMessage got = amqp.ReceivedMessage;
				Assert.Equal("id-1", got.MessageId);
				Assert.Equal("subject", got.Subject);
				Assert.Equal("corr", got.CorrelationId);
				Assert.Equal("/queue/reply", got.ReplyTo);
				Assert.True(got.Durable);
				Assert.Equal(7, got.Priority);
				Assert.Equal("text/plain", got.ContentType);
				Assert.Equal("guest", got.UserId);
				Assert.Equal(AMQPValueTypes.mvtBinary, got.ValueType);
				Assert.Equal("68656C6C6F", got.Value);
			}
		}

		[Fact]
		public void TypedValueAndLongProperties()
		{
			// A properties list past 255 bytes goes out as list32; a JSON value with an array of
			// booleans and empty collections reaches the broker and comes back as sent.
			string queue = Unique("queue");
			string json = "{\"type\":\"map\",\"value\":[\"a\",{\"type\":\"array\",\"value\":[true,false]},"
				+ "\"b\",{\"type\":\"array\",\"value\":[]},\"c\",{\"type\":\"map\",\"value\":[]}]}";
			using (Amqp amqp = NewAmqp())
			{
				amqp.CreateSession("s");
				amqp.CreateSenderLink("s", "out", queue);
				amqp.ResetMessage();
				amqp.Message.Subject = new string('s', 300);
				amqp.Message.ValueType = AMQPValueTypes.mvtJSON;
				amqp.Message.Value = json;
				amqp.SendMessage("out");
				amqp.CreateReceiverLink("s", "in", queue);
				Assert.True(Pump(amqp, () => amqp.ReceivedMessage != null, 5000));
				Assert.Equal(300, amqp.ReceivedMessage.Subject.Length);
				Assert.Equal(json, amqp.ReceivedMessage.Value);
			}
		}

		[Fact]
		public void UnsettledSendsSettledByRanges()
		{
			// RabbitMQ settles a burst of unsettled sends with dispositions that cover ranges
			// (first..last); each message gets one outcome and no error is raised.
			ConcurrentQueue<string> outcomes = new ConcurrentQueue<string>();
			ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
			using (Amqp amqp = NewAmqp())
			{
				amqp.OnMessageOutcome += (s, e) => outcomes.Enqueue(e.MessageId);
				amqp.OnError += (s, e) => errors.Enqueue(e.ErrorCode + " " + e.Description);
				amqp.CreateSession("s");
				amqp.CreateSenderLink("s", "out", Unique("queue"));
				amqp.Timeout = 0;
				for (int i = 0; i < 20; i++)
				{
					amqp.ResetMessage();
					amqp.Message.MessageId = "u" + i;
					amqp.Message.Settled = false;
					amqp.SendMessage("out");
				}
				Assert.True(Pump(amqp, () => amqp.OutgoingMessages.Count == 0, 5000));
				Assert.Empty(errors);
				Assert.Equal(Enumerable.Range(0, 20).Select(i => "u" + i), outcomes.ToArray());
			}
		}

		[Fact]
		public void SessionsAndLinks()
		{
			using (Amqp amqp = NewAmqp())
			{
				amqp.CreateSession("a");
				amqp.CreateSession("b");
				Assert.Throws<LorviRexAmqpException>(() => amqp.CreateSession("a"));
				Assert.Equal(new[] { "a", "b" }, amqp.Sessions.Cast<AMQPSession>().Select(s => s.Name).ToArray());
				amqp.CreateReceiverLink("b", "r", Unique("queue"));
				Assert.Equal("b", amqp.Links[0].ChannelName);
				amqp.CloseLink("r");
				Assert.Empty(amqp.Links);
				amqp.CloseSession("a");
				Assert.Equal(new[] { "b" }, amqp.Sessions.Cast<AMQPSession>().Select(s => s.Name).ToArray());
				amqp.CloseSession("b");
				Assert.Empty(amqp.Sessions);

				// An address the broker does not know: it ends the session (its error, with a null
				// info field, comes as OnError) and CreateReceiverLink fails at once.
				ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
				amqp.OnError += (s, e) => errors.Enqueue(e.ErrorCode + " " + e.Description);
				amqp.CreateSession("c");
				Stopwatch watch = Stopwatch.StartNew();
				Assert.Throws<LorviRexAmqpException>(() => amqp.CreateReceiverLink("c", "bad", "/nosuch/x"));
				Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
				Assert.StartsWith("600 Condition: amqp:invalid-field", Assert.Single(errors));
				Assert.Empty(amqp.Sessions);
				Assert.Empty(amqp.Links);
				Assert.True(amqp.Connected);

				// A new connection starts without the sessions and links of the last one.
				amqp.CreateSession("a");
				amqp.CreateSenderLink("a", "out", Unique("queue"));
				amqp.Disconnect();
				amqp.Connect(Host, Port);
				Assert.Empty(amqp.Links);
				amqp.CreateSession("a");
				Assert.Single(amqp.Sessions);
				amqp.Disconnect();
			}
		}

		[Fact]
		public void FetchMessages()
		{
			string queue = Unique("queue");
			using (Amqp amqp = NewAmqp())
			{
				amqp.CreateSession("s");
				amqp.CreateSenderLink("s", "out", queue);
				Send(amqp, "out", "f1", "first");
				Send(amqp, "out", "f2", "second");
				amqp.ReceiveMode = AmqpReceiveModes.rmSyncGet;
				amqp.CreateReceiverLink("s", "in", queue);
				Assert.Equal(AMQPLinkReceiveModes.lrmSyncGet, amqp.Links[1].ReceiveMode);
				Assert.Equal(0, amqp.Links[1].Credit);
				Assert.Throws<LorviRexAmqpException>(() => amqp.FetchMessage("out"));
				amqp.FetchMessage("in");
				Assert.Equal("first", amqp.ReceivedMessage.Value);
				amqp.FetchMessage("in");
				Assert.Equal("f2", amqp.ReceivedMessage.MessageId);

				// Nothing left: FetchMessage gives up after FetchTimeout (RabbitMQ 3.10 answers the
				// drain that follows by ending the session).
				amqp.FetchTimeout = 1;
				Stopwatch watch = Stopwatch.StartNew();
				LorviRexAmqpException ex = Assert.Throws<LorviRexAmqpException>(() => amqp.FetchMessage("in"));
				Assert.Equal(201, ex.Code);
				Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
			}
		}

		[Fact]
		public void DoEventsConfigInterruptReset()
		{
			string queue = Unique("queue");
			ConcurrentQueue<string> log = new ConcurrentQueue<string>();
			using (Amqp amqp = NewAmqp(false))
			{
				Assert.Equal("1", amqp.Config("LogLevel"));
				amqp.Config("LogLevel=3");
				amqp.Config("MaxFrameSize=65536");
				amqp.Config("DefaultCredit=10");
				amqp.Config("GenerateMessageId=true");
				Assert.Equal("65536", amqp.Config("MaxFrameSize"));
				amqp.IdleTimeout = 2;
				amqp.OnLog += (s, e) => log.Enqueue(e.LogType + " " + e.Message);
				amqp.Connect(Host, Port);
				Assert.Contains(log, l => l.StartsWith("Frame [AMQP] Outgoing packet type (16) OPEN."));

				// The broker keeps the link alive within the 2 s idle timeout while DoEvents runs.
				Pump(amqp, () => false, 3000);
				Assert.True(amqp.Connected);

				amqp.CreateSession("s");
				amqp.CreateSenderLink("s", "out", queue);
				amqp.CreateReceiverLink("s", "in", queue);
				Assert.Equal(10, amqp.Links[1].Credit);
				// A message larger than the 65536-byte frame size goes out in frames that fit it.
				amqp.Message.ValueType = AMQPValueTypes.mvtString;
				amqp.Message.Value = new string('x', 70000);
				amqp.SendMessage("out");
				Assert.True(Pump(amqp, () => amqp.ReceivedMessage != null, 5000));
				Assert.NotEqual("", amqp.ReceivedMessage.MessageId);
				Assert.Equal(70000, amqp.ReceivedMessage.Value.Length);
				int[] sizes = log.Where(l => l.StartsWith("Frame [AMQP] Outgoing packet type (20)"))
					.Select(l => Convert.ToInt32(l.Split('\n')[1].Substring(6, 11).Replace(" ", ""), 16)).ToArray();
				Assert.True(sizes.Length == 2 && sizes.All(n => n <= 65536), string.Join(", ", sizes));
				amqp.ResetMessage();
				Assert.Equal("", amqp.Message.MessageId);

				amqp.Interrupt();
				Assert.False(amqp.Connected);
				amqp.Reset();
				Assert.Equal("1", amqp.Config("LogLevel"));
				Assert.Equal("", amqp.User);
				Assert.Empty(amqp.Links);
			}
		}
	}
}
