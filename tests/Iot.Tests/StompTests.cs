/*
 * Tests the STOMP client component against a local broker: connecting and failed connects,
 * subscriptions and message headers, client acknowledgement, receipts and transactions,
 * heartbeats, Reset and Interrupt. NewStomp sets the shared login and virtual host, Unique gives
 * each test its own destination, and Pump keeps one or more connections processing events until a
 * condition holds or time runs out. Tests that need both a sender and a receiver open two
 * connections and pump the ones whose events they wait on, since events are raised only inside
 * DoEvents.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using nsoftware.LorviRex;
using Xunit;

namespace Iot.Tests
{
	/// <summary>
	/// The Stomp component against the local RabbitMQ STOMP listener (127.0.0.1:61613, guest/guest,
	/// virtual host "/"; start it with scripts/brokers.sh).
	/// </summary>
	public class StompTests
	{
		const string Host = "127.0.0.1";
		const int Port = 61613;

		static Stomp NewStomp(bool connect = true)
		{
			Stomp stomp = new Stomp();
			stomp.User = "guest";
			stomp.Password = "guest";
			stomp.Timeout = 10;
			// The virtual host is set through Config before Connect; Reset clears it, as the
			// heartbeat test shows.
			stomp.Config("VirtualHost=/");
			if (connect) stomp.Connect(Host, Port);
			return stomp;
		}

		static string Unique(string kind)
		{
			// The kind becomes the destination prefix, as in /queue/stomp-test- followed by 12 hex
			// digits.
			return "/" + kind + "/stomp-test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
		}

		// Pumps the components' events until the condition holds or the time is up.
		static bool Pump(Func<bool> condition, int milliseconds, params Stomp[] stomps)
		{
			// Each round pumps every component listed, so all the connections in a test make
			// progress.
			return Wait.Until(condition, () => { foreach (Stomp stomp in stomps) stomp.DoEvents(); }, milliseconds);
		}

		[Fact]
		public void ConnectAndDisconnect()
		{
			ConcurrentQueue<string> events = new ConcurrentQueue<string>();
			using (Stomp stomp = NewStomp(false))
			{
				stomp.OnConnected += (s, e) => events.Enqueue("connected " + e.StatusCode);
				stomp.OnDisconnected += (s, e) => events.Enqueue("disconnected " + e.StatusCode);
				stomp.Connect(Host, Port);
				Assert.True(stomp.Connected);
				// With no version limit set, 1.2 is negotiated.
				Assert.Equal("1.2", stomp.Config("ProtocolVersion"));
				stomp.Disconnect();
				Assert.False(stomp.Connected);
				Assert.Equal(new[] { "connected 0", "disconnected 0" }, events.ToArray());
			}

			// A wrong password: the broker's ERROR frame comes as OnError 600, and Connect fails.
			ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
			using (Stomp stomp = NewStomp(false))
			{
				stomp.Password = "wrong";
				// A short timeout keeps Connect from waiting out the broker's hold on the refused
				// connection.
				stomp.Timeout = 2;
				// ErrorHeaders is read inside the handler, where it holds the headers of the ERROR
				// frame, such as message:Bad CONNECT.
				stomp.OnError += (s, e) => errors.Enqueue(e.ErrorCode + " " + e.Description + " " + e.Data + " " + stomp.Config("ErrorHeaders"));
				Assert.Throws<LorviRexStompException>(() => stomp.Connect(Host, Port));
				Assert.False(stomp.Connected);
				Assert.Contains(errors, text => text.StartsWith("600 Bad CONNECT Access refused") && text.Contains("message:Bad CONNECT"));
			}
		}

		[Fact]
		public void SubscribeSendReceiveUnsubscribe()
		{
			string queue = Unique("queue");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			ConcurrentQueue<string> sent = new ConcurrentQueue<string>();
			string subscribed = null, unsubscribed = null;
			using (Stomp receiver = NewStomp())
			using (Stomp sender = NewStomp())
			{
				// OnSubscribed and OnUnsubscribed fire inside Subscribe and Unsubscribe, since the
				// asserts follow them with no pumping.
				receiver.OnSubscribed += (s, e) => subscribed = e.Id + " " + e.Destination + " " + e.RequireAcks;
				receiver.OnUnsubscribed += (s, e) => unsubscribed = e.Id + " " + e.Destination;
				receiver.OnMessageIn += (s, e) =>
				{
					// ParsedHeaders holds the headers of the message being raised, so it is read
					// inside the handler.
					STOMPHeader header = receiver.ParsedHeaders.FirstOrDefault(h => h.Name == "x-note");
					received.Enqueue(e.Destination + "|" + e.SubscriptionId + "|" + e.ContentType + "|" + e.Data + "|" + (header == null ? null : header.Value));
				};
				sender.OnMessageOut += (s, e) => sent.Enqueue(e.Destination + "|" + e.Data);

				string id = receiver.Subscribe(queue, false);
				Assert.Equal(id + " " + queue + " False", subscribed);
				Assert.Equal(1, receiver.Subscriptions.Count);
				Assert.Equal(queue, receiver.Subscriptions[0].Destination);

				// The header value holds the characters that STOMP escapes.
				sender.AddHeader("x-note", "a:b\\c\nd");
				sender.SendMessage(queue, "hello");
				// OnMessageOut fires during SendMessage itself.
				Assert.Equal(new[] { queue + "|hello" }, sent.ToArray());

				Assert.True(Pump(() => received.Count > 0, 5000, receiver));
				// The received content type is text/plain, and the header arrives with the same
				// characters that were sent.
				Assert.Equal(queue + "|" + id + "|text/plain|hello|a:b\\c\nd", received.Single());

				receiver.Unsubscribe(id);
				Assert.Equal(id + " " + queue, unsubscribed);
				Assert.Equal(0, receiver.Subscriptions.Count);

				// A new connection starts without the subscriptions and transactions of the last one.
				receiver.Subscribe(queue, false);
				receiver.BeginTransaction("t");
				receiver.Disconnect();
				receiver.Connect(Host, Port);
				Assert.Equal(0, receiver.Subscriptions.Count);
				// Beginning "t" again succeeds, so the transaction of that name did not carry over
				// to the new connection.
				receiver.BeginTransaction("t");
			}
		}

		[Fact]
		public void ClientAckAndNack()
		{
			string queue = Unique("queue");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			using (Stomp sender = NewStomp())
			{
				using (Stomp receiver = NewStomp())
				{
					// The first delivery is refused (NACK), the broker redelivers it, and the second
					// one is acknowledged.
					receiver.OnMessageIn += (s, e) =>
					{
						string redelivered = receiver.ParsedHeaders.First(h => h.Name == "redelivered").Value;
						received.Enqueue(e.Data + " " + redelivered);
						// Ack false refuses the first delivery, and the redelivered copy is
						// acknowledged.
						e.Ack = redelivered == "true";
					};
					Assert.True(receiver.Subscribe(queue, true) != null);
					// Passing true asks for client acknowledgement, which the subscription reports
					// through RequireAcks.
					Assert.True(receiver.Subscriptions[0].RequireAcks);
					sender.SendMessage(queue, "m1");
					Assert.True(Pump(() => received.Count >= 2, 5000, receiver));
					// An extra 300 ms catches any further redelivery, which would break the exact
					// list below.
					Pump(() => false, 300, receiver);
					Assert.Equal(new[] { "m1 false", "m1 true" }, received.ToArray());
				}

				// m1 was acknowledged, so a new subscriber gets only the next message.
				sender.SendMessage(queue, "m2");
				using (Stomp receiver = NewStomp())
				{
					ConcurrentQueue<string> again = new ConcurrentQueue<string>();
					receiver.OnMessageIn += (s, e) => again.Enqueue(e.Data);
					receiver.Subscribe(queue, true);
					// Pumps a full second, as nothing is meant to end the wait early.
					Pump(() => false, 1000, receiver);
					Assert.Equal(new[] { "m2" }, again.ToArray());
				}
			}
		}

		[Fact]
		public void ReceiptsAndTransactions()
		{
			string queue = Unique("queue");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			ConcurrentQueue<string> receiptsOut = new ConcurrentQueue<string>();
			ConcurrentQueue<string> receiptsIn = new ConcurrentQueue<string>();
			using (Stomp receiver = NewStomp())
			using (Stomp sender = NewStomp())
			{
				receiver.OnMessageIn += (s, e) => received.Enqueue(e.Data);
				receiver.Subscribe(queue, false);
				sender.OnReceiptOut += (s, e) => receiptsOut.Enqueue(e.ReceiptId);
				sender.OnReceiptIn += (s, e) => receiptsIn.Enqueue(e.ReceiptId);
				sender.RequestReceipts = true;
				// Receipts are asked for on BEGIN, COMMIT and ABORT frames as well as on sends.
				sender.Config("RequestTransactionReceipts=true");

				sender.BeginTransaction("t1");
				// OpenTransactions lists the transactions begun and not yet ended, only t1 at this
				// point.
				Assert.Equal("t1", sender.Config("OpenTransactions"));
				sender.TransactionId = "t1";
				sender.SendMessage(queue, "committed");
				sender.BeginTransaction("t2");
				sender.TransactionId = "t2";
				sender.SendMessage(queue, "aborted");
				// An empty TransactionId sends any later message outside a transaction.
				sender.TransactionId = "";
				Pump(() => false, 500, receiver, sender);
				// Nothing arrives within half a second, as both sends wait on their transactions.
				Assert.Empty(received);

				sender.AbortTransaction("t2");
				sender.CommitTransaction("t1");
				Assert.Equal("", sender.Config("OpenTransactions"));
				// Five receipts are awaited: one for every frame except the aborted SEND-3.
				Assert.True(Pump(() => received.Count > 0 && receiptsIn.Count >= 5, 5000, receiver, sender));
				Pump(() => false, 300, receiver, sender);
				Assert.Equal(new[] { "committed" }, received.ToArray());
				// Each receipt id is the frame name plus a counter shared by all frames of the
				// connection, starting at 0.
				Assert.Equal(new[] { "BEGIN-0", "SEND-1", "BEGIN-2", "SEND-3", "ABORT-4", "COMMIT-5" }, receiptsOut.ToArray());
				// The broker confirms a SEND inside a transaction at COMMIT, and not at all after ABORT.
				Assert.Equal(receiptsOut.Where(r => r != "SEND-3").OrderBy(r => r), receiptsIn.OrderBy(r => r));
			}
		}

		[Fact]
		public void HeartbeatsConfigInterruptReset()
		{
			// Heartbeats both ways every second: the connection stays up while the events are pumped.
			ConcurrentQueue<string> frames = new ConcurrentQueue<string>();
			using (Stomp stomp = NewStomp(false))
			{
				stomp.IncomingHeartbeat = 1;
				stomp.OutgoingHeartbeat = 1;
				// Limiting the supported versions to 1.1 makes the broker agree to 1.1; Reset
				// later removes the limit, so the reconnect gets 1.2 again.
				stomp.Config("SupportedVersions=1.1");
				stomp.Config("LogLevel=3");
				// Only the first line of each logged frame, up to any carriage return, is kept.
				stomp.OnLog += (s, e) => { if (e.LogType == "Frame") frames.Enqueue(e.Message.Split('\r')[0]); };
				stomp.Connect(Host, Port);
				Assert.Equal("1.1", stomp.Config("ProtocolVersion"));
				Assert.StartsWith("RabbitMQ", stomp.Config("ServerInfo"));
				Assert.NotEqual("", stomp.Config("SessionId"));
				Assert.Equal(1, stomp.IncomingHeartbeat);
				// 3.5 s spans several one-second intervals in each direction.
				Pump(() => false, 3500, stomp);
				Assert.True(stomp.Connected);
				Assert.Contains("[STOMP] Incoming frame type HEARTBEAT.", frames);
				Assert.Contains("[STOMP] Outgoing frame type HEARTBEAT.", frames);

				// Reset: back to the defaults, and usable again.
				stomp.Reset();
				Assert.False(stomp.Connected);
				Assert.Equal(61613, stomp.RemotePort);
				Assert.Equal("", stomp.User);
				Assert.Equal("", stomp.Config("VirtualHost"));
				Assert.Equal(0, stomp.IncomingHeartbeat);
				stomp.User = "guest";
				stomp.Password = "guest";
				stomp.Config("VirtualHost=/");
				stomp.Connect(Host, Port);
				Assert.Equal("1.2", stomp.Config("ProtocolVersion"));
			}

			// Interrupt from another thread ends a Connect that waits for the broker (which holds a
			// refused connection open for 10 s).
			using (Stomp stomp = NewStomp(false))
			{
				stomp.Password = "wrong";
				Stopwatch watch = Stopwatch.StartNew();
				// The timer calls Interrupt on a pool thread after 500 ms, while Connect blocks on
				// this one.
				using (Timer timer = new Timer(_ => stomp.Interrupt(), null, 500, Timeout.Infinite))
					Assert.Throws<LorviRexStompException>(() => stomp.Connect(Host, Port));
				// The limit is far below both the broker's 10 s hold and the 10 s timeout, so the
				// wait must have ended through Interrupt.
				Assert.True(watch.ElapsedMilliseconds < 5000, "Interrupt did not end the wait.");
				Assert.False(stomp.Connected);
			}
		}
	}
}
