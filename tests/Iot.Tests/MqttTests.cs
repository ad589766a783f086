using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.LorviRex;
using Xunit;

namespace Iot.Tests
{
	/// <summary>
	/// The Mqtt component against the local mosquitto (127.0.0.1: 1883 anonymous, 1884 user "user" /
	/// password "pass", ws://127.0.0.1:8080, wss://localhost:8081; start it with scripts/brokers.sh).
	/// </summary>
	public class MqttTests
	{
		const string Host = "127.0.0.1";

		static Mqtt NewMqtt(string clientId = null)
		{
			Mqtt mqtt = new Mqtt();
			mqtt.ClientId = clientId ?? Unique("client");
			mqtt.Timeout = 10;
			return mqtt;
		}

		static string Unique(string kind)
		{
			return "mqtt-test-" + kind + "-" + Guid.NewGuid().ToString("N").Substring(0, 10);
		}

		// Pumps the components' events until the condition holds or the time is up.
		static bool Pump(Func<bool> condition, int milliseconds, params Mqtt[] clients)
		{
			return Wait.Until(condition, () => { foreach (Mqtt mqtt in clients) mqtt.DoEvents(); }, milliseconds);
		}

		// A broker stand-in on a free port: it answers CONNECT with a CONNACK and then nothing else. Over WebSocket it
		// answers the upgrade first, answers the first connection's next packet with a second CONNACK, and takes a second one.
		static int SilentBroker(bool webSocket = false)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Thread thread = new Thread(() =>
			{
				try
				{
					for (int connection = 0; connection < (webSocket ? 2 : 1); connection++)
					using (TcpClient client = listener.AcceptTcpClient())
					{
						NetworkStream stream = client.GetStream();
						byte[] buffer = new byte[4096];
						string request = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
						byte[] connack = { 0x20, 2, 0, 0 };
						if (webSocket)
						{
							string key = Regex.Match(request, @"Sec-WebSocket-Key: *(\S+)").Groups[1].Value;
							string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
							byte[] upgrade = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
							stream.Write(upgrade, 0, upgrade.Length);
							stream.Read(buffer, 0, buffer.Length);
							connack = new byte[] { 0x82, 4, 0x20, 2, 0, 0 };
						}
						stream.Write(connack, 0, connack.Length);
						if (webSocket && connection == 0 && stream.Read(buffer, 0, buffer.Length) > 0)
							stream.Write(connack, 0, connack.Length);
						while (stream.Read(buffer, 0, buffer.Length) > 0) { }
					}
				}
				catch (Exception) { }
				listener.Stop();
			});
			thread.IsBackground = true;
			thread.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		[Fact]
		public void ConnectAndDisconnect()
		{
			ConcurrentQueue<string> events = new ConcurrentQueue<string>();
			using (Mqtt mqtt = NewMqtt())
			{
				mqtt.User = "user";
				mqtt.Password = "pass";
				mqtt.CleanSession = true;
				mqtt.KeepAliveInterval = 30;
				mqtt.OnConnected += (s, e) => events.Enqueue("connected " + e.StatusCode);
				mqtt.OnConnectionStatus += (s, e) => events.Enqueue("status " + e.ConnectionEvent);
				mqtt.OnDisconnected += (s, e) => events.Enqueue("disconnected " + e.StatusCode);
				mqtt.Connect(Host, 1884);
				Assert.True(mqtt.Connected);
				mqtt.Disconnect();
				Assert.False(mqtt.Connected);
			}
			Assert.Equal(new[] { "status Connected to MQTT server.", "connected 0", "status Disconnected from MQTT server.", "disconnected 0" }, events.ToArray());

			// A wrong password, and a password without a user name: the broker refuses the CONNECT
			// with return code 5 and Connect throws 500.
			foreach (string user in new[] { "user", "" })
			{
				using (Mqtt mqtt = NewMqtt())
				{
					mqtt.User = user;
					mqtt.Password = "wrong";
					LorviRexMqttException ex = Assert.Throws<LorviRexMqttException>(() => mqtt.Connect(Host, 1884));
					Assert.Equal(500, ex.Code);
					Assert.Contains("not authorized", ex.Message);
					Assert.False(mqtt.Connected);
				}
			}
		}

		[Fact]
		public void SubscribePublishReceive()
		{
			string topic = Unique("topic");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			ConcurrentQueue<string> subscriberEvents = new ConcurrentQueue<string>();
			ConcurrentQueue<string> publisherEvents = new ConcurrentQueue<string>();
			using (Mqtt subscriber = NewMqtt())
			using (Mqtt publisher = NewMqtt())
			{
				subscriber.OnSubscribed += (s, e) => subscriberEvents.Enqueue("subscribed " + e.TopicFilter + " " + e.ResponseCode);
				subscriber.OnUnsubscribed += (s, e) => subscriberEvents.Enqueue("unsubscribed " + e.TopicFilters);
				subscriber.OnMessageAck += (s, e) => subscriberEvents.Enqueue("ack " + e.Direction);
				subscriber.OnMessageIn += (s, e) => received.Enqueue(e.Topic + " " + e.QOS + " " + e.Message);
				publisher.OnMessageOut += (s, e) => publisherEvents.Enqueue("out " + e.QOS + " " + e.Message);
				publisher.OnMessageAck += (s, e) => publisherEvents.Enqueue("ack " + e.Direction);
				subscriber.Connect(Host, 1883);
				publisher.Connect(Host, 1883);

				subscriber.Subscribe(topic + "/#", 2);
				Assert.Equal(new[] { "subscribed " + topic + "/# 2" }, subscriberEvents.ToArray());

				publisher.PublishMessage(topic + "/a", 0, "zero");
				publisher.PublishMessage(topic + "/b", 1, "one");
				publisher.PublishMessage(topic + "/c", 2, "two");
				publisher.PublishData(topic + "/d", 1, new byte[] { 0x64, 0x61, 0x74, 0x61 });
				Assert.Equal(0, publisher.OutgoingMessages.Count);
				Assert.Equal(new[] { "out 0 zero", "ack 0", "out 1 one", "ack 0", "out 2 two", "ack 0", "out 1 data" }, publisherEvents.ToArray());

				Assert.True(Pump(() => received.Count == 4, 5000, subscriber));
				// The QoS 2 message is delivered when its PUBREL arrives, possibly after the next one.
				Assert.Equal(new[] { topic + "/a 0 zero", topic + "/b 1 one", topic + "/c 2 two", topic + "/d 1 data" }, received.OrderBy(m => m).ToArray());

				subscriber.Unsubscribe(topic + "/#");
				Assert.Equal(new[] { "subscribed " + topic + "/# 2", "ack 1", "ack 1", "ack 1", "unsubscribed " + topic + "/#" }, subscriberEvents.ToArray());
				subscriber.Disconnect();
				publisher.Disconnect();
			}
		}

		[Fact]
		public void WebSocketConnectPublishReceive()
		{
			string topic = Unique("ws");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			int disconnected = 0;
			using (Mqtt mqtt = NewMqtt())
			{
				mqtt.OnMessageIn += (s, e) => received.Enqueue(e.Topic + " " + e.Message);
				mqtt.OnDisconnected += (s, e) => Interlocked.Increment(ref disconnected);
				// The port goes between the host and the path of the URL.
				mqtt.Connect("ws://" + Host + "/mqtt", 8080);
				Assert.True(mqtt.Connected);
				mqtt.Subscribe(topic, 1);
				mqtt.PublishMessage(topic, 1, "over websocket");
				Assert.True(Pump(() => received.Count == 1, 5000, mqtt));
				Assert.Equal(topic + " over websocket", received.Single());

				// Connect after Interrupt connects again; Reset ends that connection without DISCONNECT, so the broker publishes the will.
				using (Mqtt other = NewMqtt())
				{
					other.Connect("ws://" + Host + "/mqtt", 8080);
					other.Interrupt();
					other.WillTopic = topic;
					other.WillMessage = "gone";
					other.Connect("ws://" + Host + "/mqtt", 8080);
					other.Reset();
					Assert.True(Pump(() => received.Count == 2, 5000, mqtt));
					Assert.Equal(topic + " gone", received.Last());
					// Dispose also closes the WebSocket connection without DISCONNECT.
					other.WillTopic = topic;
					other.WillMessage = "disposed";
					other.Connect("ws://" + Host + "/mqtt", 8080);
				}
				Assert.True(Pump(() => received.Count == 3, 5000, mqtt));
				Assert.Equal(topic + " disposed", received.Last());
				mqtt.Disconnect();
				Assert.False(mqtt.Connected);
				Assert.Equal(1, disconnected);

				// Over wss:// the TLS handshake runs on the WebSocket connection.
				mqtt.Connect("wss://localhost/mqtt", 8081);
				Assert.Equal("CN=localhost", mqtt.SSLServerCert.Unwrap().GetCertificate().Subject);
				mqtt.Disconnect();
			}
		}

		[Fact]
		public void WebSocketSendStreamCountsBytesSent()
		{
			// A CONNECT sent as a stream: the bytes of the last (here the only) frame are counted too.
			byte[] connect = { 0x10, 12, 0, 4, (byte)'M', (byte)'Q', (byte)'T', (byte)'T', 4, 2, 0, 30, 0, 0 };
			Iot.Messaging.WebSocketSession session = new Iot.Messaging.WebSocketSession(null, null);
			session.SetSubProtocol("mqtt");
			session.SetConnectionTimeout(10);
			session.ConnectTo("ws://" + Host + ":8080/mqtt");
			Assert.True(session.IsOpen());
			session.SendStream(new ByteStream(connect), true);
			Assert.Equal(connect.Length, session.GetBytesSent());
			session.Disconnect();
		}

		[Fact]
		public void WillMessageOnDrop()
		{
			string topic = Unique("will");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			using (Mqtt watcher = NewMqtt())
			{
				watcher.OnMessageIn += (s, e) => received.Enqueue(e.Message);
				watcher.Connect(Host, 1883);
				watcher.Subscribe(topic, 1);

				Mqtt dropped = NewMqtt();
				dropped.WillTopic = topic;
				dropped.WillMessage = "gone";
				dropped.Connect(Host, 1883);
				// Dispose closes the socket without DISCONNECT; a graceful Disconnect would not publish the will.
				dropped.Dispose();

				Assert.True(Pump(() => received.Count == 1, 5000, watcher));
				Assert.Equal("gone", received.Single());
			}
		}

		[Fact]
		public void SessionStateKeepsUnacknowledgedMessages()
		{
			string topic = Unique("session");
			string clientId = Unique("client");
			string file = Path.Combine(Path.GetTempPath(), Unique("state") + ".txt");
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			try
			{
				// A broker that never acknowledges: the QoS 1 message stays in OutgoingMessages.
				string state;
				using (Mqtt first = NewMqtt(clientId))
				{
					first.Config("SessionStateFile=" + file);
					first.Connect(Host, SilentBroker());
					first.Timeout = 0;
					first.PublishMessage(topic, 1, "kept");
					Assert.Equal(1, first.OutgoingMessages.Count);
					state = first.SaveSession();
				}
				Assert.StartsWith("OUTGOING_WAIT_PUBACK|", state);
				Assert.Equal(state, File.ReadAllText(file));

				using (Mqtt watcher = NewMqtt())
				using (Mqtt second = NewMqtt(clientId))
				{
					watcher.OnMessageIn += (s, e) => received.Enqueue(e.Topic + " " + e.Message + " " + e.Duplicate);
					watcher.Connect(Host, 1883);
					watcher.Subscribe(topic, 1);

					second.Config("SessionStateFile=" + file);
					second.RestoreSession("");
					Assert.Equal(1, second.OutgoingMessages.Count);
					Assert.False(second.CleanSession);
					// Connect resends the restored message and waits for its PUBACK.
					second.Connect(Host, 1883);
					Assert.Equal(0, second.OutgoingMessages.Count);
					Assert.True(Pump(() => received.Count == 1, 5000, watcher));
					Assert.Equal(topic + " kept False", received.Single());
				}
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Theory]
		[InlineData(Host, 1883)]
		[InlineData("ws://" + Host + "/mqtt", 8080)]
		public void AutoReconnectAfterBrokerDrop(string host, int port)
		{
			string clientId = Unique("client");
			ConcurrentQueue<string> events = new ConcurrentQueue<string>();
			// A second client with the same id makes the broker drop the first.
			Action drop = () => { using (Mqtt other = NewMqtt(clientId)) { other.Connect(Host, 1883); other.Disconnect(); } };
			using (Mqtt mqtt = NewMqtt(clientId))
			{
				mqtt.OnConnected += (s, e) => events.Enqueue("connected " + e.StatusCode);
				mqtt.OnDisconnected += (s, e) => events.Enqueue("disconnected");
				mqtt.OnError += (s, e) => events.Enqueue("error");
				mqtt.Connect(host, port);

				// Without AutoReconnect the drop is reported once, and the same object connects again.
				drop();
				Assert.True(Wait.Until(() => events.Contains("disconnected"), () => Thread.Sleep(10)));
				Assert.Equal(1120, Assert.Throws<LorviRexMqttException>(() => mqtt.DoEvents()).Code);
				mqtt.DoEvents();
				mqtt.KeepAliveInterval = 30;
				mqtt.Connect(host, port);

				mqtt.Config("AutoReconnect=true");
				drop();
				Assert.True(Pump(() => events.Count(e => e == "connected 0") == 3, 10000, mqtt));
				Assert.True(mqtt.Connected);
				Assert.Equal(new[] { "connected 0", "disconnected", "connected 0", "disconnected", "error", "connected 0" }, events.ToArray());
				mqtt.Disconnect();
			}
		}

		[Fact]
		public void AutoReconnectAfterProtocolErrorOverWebSocket()
		{
			ConcurrentQueue<string> events = new ConcurrentQueue<string>();
			// Disposed only on success: without the reconnect DoEvents would not return and would keep the
			// component's lock, so the pump runs on another thread.
			Mqtt mqtt = NewMqtt();
			mqtt.OnConnected += (s, e) => events.Enqueue("connected");
			mqtt.OnError += (s, e) => events.Enqueue("error " + e.ErrorCode);
			mqtt.Config("AutoReconnect=true");
			// A second CONNACK is an error (500), not a drop; the reconnect opens a new WebSocket connection.
			mqtt.Connect("ws://" + Host + "/mqtt", SilentBroker(true));
			mqtt.PublishMessage("any", 0, "");
			Task<bool> reconnected = Task.Run(() => Pump(() => events.Count(e => e == "connected") == 2, 10000, mqtt));
			Assert.True(reconnected.Wait(15000) && reconnected.Result);
			Assert.Equal(new[] { "connected", "error 500", "connected" }, events.ToArray());
			mqtt.Dispose();
		}

		[Fact]
		public void ConfigSettingsInterruptReset()
		{
			string topic = Unique("config");
			ConcurrentQueue<string> subscribed = new ConcurrentQueue<string>();
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			ConcurrentQueue<string> logs = new ConcurrentQueue<string>();
			using (Mqtt mqtt = NewMqtt())
			{
				mqtt.OnSubscribed += (s, e) => subscribed.Enqueue(e.TopicFilter + " " + e.QOS + " " + e.ResponseCode);
				mqtt.OnMessageIn += (s, e) => received.Enqueue(e.Message + " " + e.Retained);
				mqtt.OnLog += (s, e) => logs.Enqueue(e.LogType);
				mqtt.Config("LogLevel=3");
				Assert.Equal("3", mqtt.Config("LogLevel"));
				Assert.Equal(202, Assert.Throws<LorviRexMqttException>(() => mqtt.Config("SendCustomPacket=zz")).Code);
				mqtt.Connect(Host, 1883);
				Assert.Contains("Packet", logs);

				// Retain applies to one publish: the later subscriber gets it as retained.
				mqtt.Config("Retain=true");
				mqtt.PublishMessage(topic + "/r", 1, "retained");
				Assert.Equal("False", mqtt.Config("Retain"));

				// TopicQoSArray gives each topic filter of one Subscribe call its own QoS.
				mqtt.Config("TopicQoSArray=1,2");
				mqtt.Subscribe(topic + "/r," + topic + "/x", 0);
				Assert.Equal(new[] { topic + "/r 1 1", topic + "/x 2 2" }, subscribed.ToArray());
				Assert.True(Pump(() => received.Count == 1, 5000, mqtt));
				Assert.Equal("retained True", received.Single());

				// Clear the retained message.
				mqtt.Config("Retain=true");
				mqtt.PublishData(topic + "/r", 1, new byte[0]);

				mqtt.Interrupt();
				Assert.False(mqtt.Connected);

				mqtt.Reset();
				Assert.Equal("", mqtt.ClientId);
				Assert.Equal("1", mqtt.Config("LogLevel"));
				mqtt.Connect(Host, 1883);
				Assert.True(mqtt.Connected);
				mqtt.Disconnect();
			}
		}

		[Fact]
		public void MissingPingResponseIsAnError()
		{
			using (Mqtt mqtt = NewMqtt())
			{
				mqtt.KeepAliveInterval = 1;
				mqtt.Connect(Host, SilentBroker());
				Stopwatch watch = Stopwatch.StartNew();
				LorviRexMqttException ex = Assert.Throws<LorviRexMqttException>(() => Pump(() => watch.ElapsedMilliseconds > 5000, 6000, mqtt));
				Assert.Equal(201, ex.Code);
				Assert.False(mqtt.Connected);
			}
		}
	}
}
