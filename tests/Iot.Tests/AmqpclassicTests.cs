/*
 * Tests the AMQP 0-9-1 client component against a live local broker, each test opening its own
 * connection through NewAmqp and naming its queues and exchanges with Unique so that runs cannot
 * collide. Events are raised only while DoEvents runs, so a test that waits for deliveries,
 * confirms or a close from the broker does so through Pump, which has a deadline. Count reads a
 * queue's ready-message total through a passive declare. Publish sends a plain body through the
 * default exchange. One test calls the broker's admin tool to force a close from the server side.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using nsoftware.LorviRex;
using Xunit;

namespace Iot.Tests
{
	/// <summary>
	/// The Amqpclassic (AMQP 0-9-1) component against the local RabbitMQ (127.0.0.1:5672,
	/// guest/guest, PLAIN; start it with scripts/brokers.sh).
	/// </summary>
	public class AmqpclassicTests
	{
		const string Host = "127.0.0.1";
		const int Port = 5672;

		// RabbitMQ offers PLAIN, not the component's default ANONYMOUS.
		static Amqpclassic NewAmqp(bool connect = true)
		{
			Amqpclassic amqp = new Amqpclassic();
			amqp.User = "guest";
			amqp.Password = "guest";
			amqp.AuthScheme = AmqpclassicAuthSchemes.smPlain;
			amqp.Timeout = 10;
			// Tests that must set Config values, client properties or handlers before the
			// handshake pass false and call Connect themselves.
			if (connect) amqp.Connect(Host, Port);
			return amqp;
		}

		static string Unique(string kind)
		{
			// The first 12 hex digits of a GUID keep names short while making a clash between
			// concurrent runs unlikely; for example, Unique("q") gives amqpc-test-q- followed by
			// 12 hex digits.
			return "amqpc-test-" + kind + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
		}

		// Pumps the component's events until the condition holds or the time is up.
		static bool Pump(Amqpclassic amqp, Func<bool> condition, int milliseconds = 5000)
		{
			// Returns false when the deadline passes without the condition holding; an exception
			// thrown by DoEvents, such as a close by the broker, propagates to the caller, which
			// ConnectAndDisconnect relies on.
			return Wait.Until(condition, amqp.DoEvents, milliseconds);
		}

		// The number of ready messages in a queue, by a passive declare.
		static int Count(Amqpclassic amqp, string channel, string queue)
		{
			// The declare is passive, so a queue that is gone makes it fail rather than create the
			// queue, and QueueMessageCount then holds the count the broker reported for it.
			amqp.DeclareQueue(channel, queue, true, false, false, false, false);
			return amqp.QueueMessageCount;
		}

		static string Rabbitmqctl(string arguments)
		{
			// Standard output is read to the end before the process is disposed, so the caller
			// gets the tool's whole output.
			using (Process process = Process.Start(new ProcessStartInfo("rabbitmqctl", arguments) { RedirectStandardOutput = true, UseShellExecute = false }))
				return process.StandardOutput.ReadToEnd();
		}

		static void Publish(Amqpclassic amqp, string channel, string queue, string body)
		{
			// Clearing the previous message first means only the body is sent; the empty exchange
			// name routes by queue name through the default exchange.
			amqp.ResetMessage();
			amqp.Message.Body = body;
			amqp.PublishMessage(channel, "", queue, false, false);
		}

		[Fact]
		public void ConnectAndDisconnect()
		{
			ConcurrentQueue<string> events = new ConcurrentQueue<string>();
			string name = Unique("connection");
			using (Amqpclassic amqp = NewAmqp(false))
			{
				amqp.OnConnected += (s, e) => events.Enqueue("connected " + e.StatusCode);
				amqp.OnDisconnected += (s, e) => events.Enqueue("disconnected " + e.StatusCode);
				// The broker's connection listing is later searched for this unique name to find
				// and close this exact connection.
				amqp.ClientProperties.Add(new AMQPCTableField("connection_name", name, 13));
				amqp.Connect(Host, Port);
				Assert.True(amqp.Connected);
				Assert.Contains(amqp.ServerProperties, f => f.Name == "product" && f.Value == "RabbitMQ");
				amqp.CreateChannel("a");
				amqp.Disconnect();
				Assert.False(amqp.Connected);
				// Both events fire inside Connect and Disconnect themselves, without pumping, and
				// report status 0 for a clean open and close.
				Assert.Equal(new[] { "connected 0", "disconnected 0" }, events.ToArray());

				// The channels of the first connection do not carry over to the next one.
				amqp.Connect(Host, Port);
				amqp.CreateChannel("a");
				// Only one channel here shows that the earlier "a" was dropped at disconnect; an
				// open channel with that name makes CreateChannel throw, as ChannelsCreateAndClose
				// shows.
				Assert.Equal(1, amqp.Channels.Count);

				// The broker closes this connection (found by its name): OnDisconnected carries the
				// broker's code, and the next DoEvents throws it.
				string pid = Rabbitmqctl("-q list_connections pid client_properties").Split('\n').Single(l => l.Contains(name)).Split('\t')[0];
				Rabbitmqctl("close_connection \"" + pid + "\" test");
				// The condition never holds, so Pump keeps calling DoEvents until the broker's
				// close surfaces; 320 is the code the broker sends with the forced close.
				Assert.Equal(320, Assert.Throws<LorviRexAmqpclassicException>(() => Pump(amqp, () => false, 10000)).Code);
				Assert.Equal("disconnected 320", events.Last());
			}

			// A wrong password: RabbitMQ closes the connection during the handshake.
			using (Amqpclassic amqp = NewAmqp(false))
			{
				amqp.Password = "wrong";
				Assert.Throws<LorviRexAmqpclassicException>(() => amqp.Connect(Host, Port));
				Assert.False(amqp.Connected);
			}
		}

		[Fact]
		public void ChannelsCreateAndClose()
		{
			using (Amqpclassic amqp = NewAmqp(false))
			{
				// With the limit at 2, "c" is refused with 601 while "a" and "b" are open, and
				// closing "a" frees a slot for it to be made again.
				amqp.Config("MaxChannelCount=2");
				amqp.Connect(Host, Port);
				amqp.CreateChannel("a");
				amqp.CreateChannel("b");
				Assert.Equal(new[] { "a", "b" }, amqp.Channels.Select(c => c.Name).ToArray());
				Assert.Throws<LorviRexAmqpclassicException>(() => amqp.CreateChannel("a"));
				Assert.Equal(601, Assert.Throws<LorviRexAmqpclassicException>(() => amqp.CreateChannel("c")).Code);
				amqp.CloseChannel("a");
				Assert.Equal(new[] { "b" }, amqp.Channels.Select(c => c.Name).ToArray());
				amqp.CreateChannel("a");
				Assert.Equal(2, amqp.Channels.Count);
			}
		}

		[Fact]
		public void ExchangesAndQueues()
		{
			string exchange = Unique("ex"), queue = Unique("q");
			using (Amqpclassic amqp = NewAmqp())
			{
				amqp.CreateChannel("c");
				amqp.DeclareExchange("c", exchange, "direct", false, false, false, false);
				amqp.DeclareQueue("c", queue, false, false, false, false, false);
				// Config("QueueName") reports the name of the queue just declared.
				Assert.Equal(queue, amqp.Config("QueueName"));
				amqp.BindQueue("c", queue, exchange, "key", false);

				// One message is published three times, and only the first copy arrives: "other"
				// matches no binding, and the third copy is sent after the unbind, so the queue
				// ends with 1.
				amqp.ResetMessage();
				amqp.Message.Body = "routed";
				amqp.PublishMessage("c", exchange, "key", false, false);
				amqp.PublishMessage("c", exchange, "other", false, false);
				amqp.UnbindQueue("c", queue, exchange, "key");
				amqp.PublishMessage("c", exchange, "key", false, false);
				Assert.Equal(1, Count(amqp, "c", queue));

				amqp.PurgeQueue("c", queue, false);
				// Right after the purge, QueueMessageCount holds the number of messages purged,
				// here the one routed copy, until the next declare sets it to the new count of 0.
				Assert.Equal(1, amqp.QueueMessageCount);
				Assert.Equal(0, Count(amqp, "c", queue));
				amqp.DeleteQueue("c", queue, false, false, false);
				amqp.DeleteExchange("c", exchange, false, false);

				// The passive declare of the deleted queue fails with the broker's 404, which closes the channel.
				LorviRexAmqpclassicException ex = Assert.Throws<LorviRexAmqpclassicException>(() => Count(amqp, "c", queue));
				Assert.Equal(404, ex.Code);
				// The component removes the closed channel from Channels, leaving none.
				Assert.Equal(0, amqp.Channels.Count);
			}
		}

		[Fact]
		public void PublishConsumeAcknowledge()
		{
			string queue = Unique("q"), exchange = Unique("ex");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			ConcurrentQueue<string> sent = new ConcurrentQueue<string>();
			ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
			using (Amqpclassic amqp = NewAmqp())
			{
				amqp.OnError += (s, e) => errors.Enqueue(e.ErrorCode + " " + e.Description);
				// OnMessageOut fires inside PublishMessage; on a channel without publish confirms
				// it reports a delivery tag of -1, as the assert below expects.
				amqp.OnMessageOut += (s, e) => sent.Enqueue(e.ChannelName + "|" + e.RoutingKey + "|" + e.MessageId + "|" + e.DeliveryTag);
				amqp.CreateChannel("c");
				amqp.DeclareQueue("c", queue, false, false, true, false, false);
				// "first" goes through a headers exchange bound on the same values with float and double
				// swapped: the broker routes it only if it reads both types as the component meant them.
				amqp.DeclareExchange("c", exchange, "headers", false, false, true, false);
				// Arguments supplies the binding's header table and is cleared straight after the
				// bind, so later declares and binds do not send these fields.
				amqp.Arguments.Add(new AMQPCTableField("f", "1.5", 10));
				amqp.Arguments.Add(new AMQPCTableField("d", "2.25", 9));
				amqp.BindQueue("c", queue, exchange, "", false);
				amqp.Arguments.Clear();

				amqp.ResetMessage();
				AMQPCMessage message = amqp.Message;
				message.Body = "first";
				message.ContentType = "text/plain";
				message.MessageId = "m1";
				message.CorrelationId = "corr";
				message.DeliveryMode = 2;
				message.Priority = 5;
				message.Timestamp = 1700000000;
				// The expected properties below compare the received Headers with this exact
				// string, so the names, order, values and type names must all survive the round
				// trip.
				string headers = "[{\"name\":\"x-note\",\"value\":\"hi\",\"type\":\"string\"},{\"name\":\"x-n\",\"value\":\"42\",\"type\":\"int\"},"
					+ "{\"name\":\"x-b\",\"value\":\"-1\",\"type\":\"byte\"},"
					+ "{\"name\":\"f\",\"value\":\"1.5\",\"type\":\"float\"},{\"name\":\"d\",\"value\":\"2.25\",\"type\":\"double\"}]";
				message.Headers = headers;
				// A headers exchange routes on the header table and ignores the routing key, so
				// the queue name passed here plays no part in routing.
				amqp.PublishMessage("c", exchange, queue, false, false);
				Assert.Equal(new[] { "c|" + queue + "|m1|-1" }, sent.ToArray());
				// "second" and "third" go through the default exchange straight to the queue.
				Publish(amqp, "c", queue, "second");
				Publish(amqp, "c", queue, "third");

				// first: requeued once, then acknowledged; second: rejected; third: left unacknowledged.
				string properties = null;
				// ReceivedMessage holds the delivery being raised, and e.Accept, set before the
				// handler returns, decides how that delivery is settled.
				amqp.OnMessageIn += (s, e) =>
				{
					AMQPCMessage m = amqp.ReceivedMessage;
					received.Enqueue(m.Body + "|" + e.Redelivered + "|" + e.ConsumerTag + "|" + e.RoutingKey);
					if (m.Body == "first")
					{
						properties = m.ContentType + "|" + m.MessageId + "|" + m.CorrelationId + "|" + m.DeliveryMode + "|" + m.Priority + "|" + m.Timestamp + "|" + m.Headers;
						// The first delivery of "first" gets 4 and comes back with Redelivered
						// set, and that copy gets 0; "second" gets 3 and "third" gets 1.
						e.Accept = e.Redelivered ? 0 : 4;
					}
					else e.Accept = m.Body == "second" ? 3 : 1;
				};
				amqp.Consume("c", queue, "tag1", false, false, false, false);
				Assert.True(Pump(amqp, () => received.Count >= 4));
				// The redelivered copy can arrive before or after the others, so the entries are
				// sorted before being compared.
				Assert.Equal(new[] { "first|False|tag1|" + queue, "first|True|tag1|" + queue, "second|False|tag1|" + queue, "third|False|tag1|" + queue }, received.OrderBy(r => r).ToArray());
				Assert.Equal("text/plain|m1|corr|2|5|1700000000|" + headers, properties);
				amqp.CancelConsume("c", "tag1", false);

				// Only "third" is left, unacknowledged; closing the channel puts it back in the queue.
				amqp.CloseChannel("c");
				amqp.CreateChannel("c");
				// A count of 1 means neither "first" nor "second" is left in the queue, only
				// "third".
				Assert.Equal(1, Count(amqp, "c", queue));
				Assert.Empty(errors);
			}
		}

		[Fact]
		public void SignedIntegerValues()
		{
			// "-1" and "-2" are parsed under two different type codes, and AsInteger keeps the
			// sign for both.
			Assert.Equal(-1L, new Iot.Messaging.TypedValue("", "-1", 1).AsInteger());
			Assert.Equal(-2L, new Iot.Messaging.TypedValue("", "-2", 5).AsInteger());
		}

		[Fact]
		public void FetchMessage()
		{
			string queue = Unique("q");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			using (Amqpclassic amqp = NewAmqp(false))
			{
				// A 4096-byte frame limit is set before Connect, and the large body at the end is
				// checked against it.
				amqp.Config("MaxFrameSize=4096");
				amqp.Connect(Host, Port);
				// A fetch has no consumer, so ConsumerTag is empty; MessageCount is the number
				// still in the queue after the fetch, so fetching one of two gives 1.
				amqp.OnMessageIn += (s, e) => received.Enqueue(amqp.ReceivedMessage.Body + "|" + e.ConsumerTag + "|" + e.MessageCount);
				amqp.CreateChannel("c");
				amqp.DeclareQueue("c", queue, false, false, true, false, false);
				Publish(amqp, "c", queue, "one");
				Publish(amqp, "c", queue, "two");

				amqp.FetchMessage("c", queue, false);
				Assert.True(Pump(amqp, () => received.Count == 1));
				Assert.Equal("one||1", received.Single());
				Assert.Equal(1, Count(amqp, "c", queue));

				amqp.PurgeQueue("c", queue, false);
				// A fetch from the now empty queue still raises OnMessageIn once, with an empty
				// body and a count of 0.
				amqp.FetchMessage("c", queue, true);
				Assert.True(Pump(amqp, () => received.Count == 2));
				Assert.Equal("||0", received.Last());

				// A body as large as the frame size goes out in body frames that, with their 8 bytes
				// of header and end byte, stay within it (the frame log dumps 16 bytes a line).
				int longest = 0;
				// Frame dumps are raised only at the LogLevel set next; the largest count of dump
				// lines in one frame, times 16, estimates the longest frame in bytes.
				amqp.OnLog += (s, e) => { if (e.LogType == "Frame") longest = Math.Max(longest, 16 * e.Message.Split('\n').Count(l => l.Length > 5 && l[4] == ':')); };
				amqp.Config("LogLevel=3");
				string large = new string('x', 4096);
				Publish(amqp, "c", queue, large);
				// Waits until the component has written out the whole message before fetching it
				// back.
				Assert.True(Pump(amqp, () => amqp.OutgoingMessages.Count == 0));
				amqp.FetchMessage("c", queue, true);
				Assert.True(Pump(amqp, () => received.Count == 3));
				Assert.Equal(large + "||0", received.Last());
				// At least one dump line was seen, and no frame went past the 4096 limit even
				// though the body alone fills it.
				Assert.InRange(longest, 16, 4096);
			}
		}

		[Fact]
		public void QosTransactionsConfirmsRecover()
		{
			string queue = Unique("q");
			ConcurrentQueue<string> sent = new ConcurrentQueue<string>();
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
			using (Amqpclassic amqp = NewAmqp())
			{
				Assert.Equal("0.9.1", amqp.Config("ProtocolVersion"));
				Assert.Equal("True", amqp.Config("RabbitMQCompatible"));
				// One Config call can set several values separated by semicolons, and reading a
				// boolean value back gives True.
				amqp.Config("NackMultiple=true;LogLevel=2");
				Assert.Equal("True", amqp.Config("NackMultiple"));
				Assert.Equal("2", amqp.Config("LogLevel"));

				amqp.CreateChannel("tx");
				amqp.DeclareQueue("tx", queue, false, false, true, false, false);
				amqp.EnableTransactionMode("tx");
				Publish(amqp, "tx", queue, "rolled back");
				amqp.RollbackTransaction("tx");
				Publish(amqp, "tx", queue, "committed");
				amqp.CommitTransaction("tx");
				// Only the committed publish reaches the queue, so the passive declare counts 1.
				Assert.Equal(1, Count(amqp, "tx", queue));

				amqp.OnError += (s, e) => errors.Enqueue(e.ErrorCode + " " + e.Description);
				amqp.OnMessageOut += (s, e) => sent.Enqueue(e.DeliveryTag + "|" + e.Accepted);
				amqp.CreateChannel("confirm");
				// noWait: the broker sends no select-ok. The empty body counts in the broker's numbering too.
				amqp.EnablePublishConfirms("confirm", true);
				Publish(amqp, "confirm", queue, "confirmed 1");
				Publish(amqp, "confirm", queue, "");
				Publish(amqp, "confirm", queue, "confirmed 3");
				// On a confirm channel OnMessageOut fires as the broker confirms each message,
				// with tags 1 to 3 and Accepted true, after which nothing is left outgoing.
				Assert.True(Pump(amqp, () => sent.Count == 3));
				Assert.Equal(new[] { "1|True", "2|True", "3|True" }, sent.ToArray());
				Assert.Equal(0, amqp.OutgoingMessages.Count);
				Assert.Empty(errors);
				// A channel already in confirm mode is refused transaction mode.
				Assert.Throws<LorviRexAmqpclassicException>(() => amqp.EnableTransactionMode("confirm"));

				// With a prefetch of 1 and no acknowledgement only one message arrives; Recover
				// redelivers it.
				amqp.OnMessageIn += (s, e) => { received.Enqueue(amqp.ReceivedMessage.Body + "|" + e.Redelivered); e.Accept = 1; };
				amqp.CreateChannel("consume");
				amqp.SetQoS("consume", 0, 1, false);
				amqp.Consume("consume", queue, "", false, false, false, false);
				Assert.True(Pump(amqp, () => received.Count == 1));
				// Half a second with no second delivery shows the prefetch limit holding.
				Assert.False(Pump(amqp, () => received.Count > 1, 500));
				// Recover makes the broker send the unacknowledged message again, this time with
				// Redelivered set.
				amqp.Recover("consume", true);
				Assert.True(Pump(amqp, () => received.Count == 2));
				// The queue held only "committed" from the transaction above, so both deliveries
				// are that message.
				Assert.Equal(new[] { "committed|False", "committed|True" }, received.ToArray());

				// Interrupt ends the connection; Reset brings back the defaults.
				amqp.Interrupt();
				Assert.False(amqp.Connected);
				amqp.Reset();
				// Reset also discards the PLAIN scheme that NewAmqp set and returns to anonymous.
				Assert.Equal(AmqpclassicAuthSchemes.smAnonymous, amqp.AuthScheme);
				Assert.Equal(5672, amqp.RemotePort);
				Assert.Equal(0, amqp.Channels.Count);
			}
		}
	}
}
