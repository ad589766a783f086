/*
 * Starts three local proxy programs once for the whole class through a shared fixture, then checks
 * that the messaging components reach the local brokers through each kind of proxy and that a
 * wrong proxy password is reported. The fixture picks free ports and writes each proxy's
 * configuration to a temporary folder. It starts the programs with their output drained and waits
 * until every port accepts connections before any test runs. Dispose kills the programs and
 * deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using nsoftware.LorviRex;
using Xunit;

namespace Iot.Tests
{
	/// <summary>
	/// Local proxies on 127.0.0.1 for the firewall tests: tinyproxy (HTTP CONNECT, Basic auth user/pass),
	/// danted (SOCKS4 and SOCKS5 without auth) and microsocks (SOCKS5, user/pass). Each runs in the
	/// foreground from a config in a temp folder and is killed afterwards.
	/// </summary>
	public class ProxyFixture : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so the ports are already chosen when
		/// the configurations are written.
		/// </summary>
		public readonly int TunnelPort = FreePort(), DantePort = FreePort(), Socks5Port = FreePort();
		readonly string folder = Path.Combine(Path.GetTempPath(), "iot-firewall-" + Guid.NewGuid().ToString("N"));
		readonly Process[] processes;

		public ProxyFixture()
		{
			Directory.CreateDirectory(folder);
			// ConnectPort limits CONNECT tunnels to the AMQP, STOMP and MQTT broker ports that
			// these tests use.
			File.WriteAllText(Path.Combine(folder, "tinyproxy.conf"), "Port " + TunnelPort + "\nListen 127.0.0.1\nTimeout 60\n"
				+ "ConnectPort 5672\nConnectPort 61613\nConnectPort 1883\nBasicAuth user pass\nLogFile \"" + Path.Combine(folder, "tinyproxy.log") + "\"\n");
			// Dante takes only loopback clients and asks for no authentication at either stage.
			File.WriteAllText(Path.Combine(folder, "danted.conf"), "logoutput: " + Path.Combine(folder, "danted.log") + "\n"
				+ "internal: 127.0.0.1 port = " + DantePort + "\nexternal: 127.0.0.1\nclientmethod: none\nsocksmethod: none\n"
				+ "client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\nsocks pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }\n");
			processes = new[]
			{
				Start("tinyproxy", "-d -c " + Path.Combine(folder, "tinyproxy.conf")),
				Start("danted", "-f " + Path.Combine(folder, "danted.conf") + " -p " + Path.Combine(folder, "danted.pid")),
				Start("microsocks", "-i 127.0.0.1 -p " + Socks5Port + " -u user -P pass"),
			};
			foreach (int port in new[] { TunnelPort, DantePort, Socks5Port })
				WaitForPort(port);
		}

		static int FreePort()
		{
			// Binding to port 0 lets the system pick a free port, which is read back and released
			// for a proxy to take.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static Process Start(string program, string arguments)
		{
			ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			Process process = Process.Start(info);
			// Both streams are redirected and read asynchronously into empty handlers, so a proxy
			// that writes a lot never blocks on a full pipe.
			process.OutputDataReceived += (s, e) => { };
			process.ErrorDataReceived += (s, e) => { };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		static void WaitForPort(int port)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (true)
			{
				try
				{
					using (TcpClient client = new TcpClient())
						client.Connect(IPAddress.Loopback, port);
					return;
				}
				catch (SocketException) when (watch.ElapsedMilliseconds < 10000)
				{
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{
			foreach (Process process in processes)
			{
				// Kill throws for a process that has already exited; the error is ignored so that
				// the remaining processes are still cleaned up.
				try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
				process.Dispose();
			}
			try { Directory.Delete(folder, true); } catch (Exception) { }
		}
	}

	/// <summary>
	/// The components connect through the proxies of ProxyFixture to the local brokers (scripts/brokers.sh).
	/// </summary>
	public class FirewallTests : IClassFixture<ProxyFixture>
	{
		const string Host = "127.0.0.1";
		readonly ProxyFixture proxies;

		public FirewallTests(ProxyFixture proxies)
		{
			this.proxies = proxies;
		}

		static Firewall Proxy(FirewallTypes type, int port, string user = "", string password = "")
		{
			return new Firewall { FirewallType = type, Host = Host, Port = port, User = user, Password = password };
		}

		static Amqp NewAmqp(Firewall firewall)
		{
			// Each proxied AMQP client gets the same guest login with PLAIN and a 10-second
			// timeout, and only the firewall changes.
			return new Amqp { User = "guest", Password = "guest", AuthScheme = AmqpAuthSchemes.asSASLPlain, Timeout = 10, Firewall = firewall };
		}

		static bool Pump(Action doEvents, Func<bool> condition)
		{
			return Wait.Until(condition, doEvents);
		}

		// Sends one message to a unique queue and receives it back on the same connection.
		static void AmqpExchange(Firewall firewall)
		{
			string queue = "/queue/firewall-test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
			using (Amqp amqp = NewAmqp(firewall))
			{
				amqp.Connect(Host, 5672);
				amqp.CreateSession("s");
				amqp.CreateSenderLink("s", "out", queue);
				amqp.ResetMessage();
				amqp.Message.ValueType = AMQPValueTypes.mvtString;
				// The value names the firewall type, so the message received can only be the one
				// this call sent.
				amqp.Message.Value = "through " + firewall.FirewallType;
				amqp.SendMessage("out");
				amqp.CreateReceiverLink("s", "in", queue);
				// ReceivedMessage stays null until DoEvents raises a delivery.
				Assert.True(Pump(amqp.DoEvents, () => amqp.ReceivedMessage != null));
				Assert.Equal("through " + firewall.FirewallType, amqp.ReceivedMessage.Value);
			}
		}

		[Fact]
		public void HttpConnectTunnel()
		{
			AmqpExchange(Proxy(FirewallTypes.fwTunnel, proxies.TunnelPort, "user", "pass"));
		}

		[Fact]
		public void Socks4()
		{
			// Stomp to a host name (the proxy gets its address): subscribe, send and receive on one connection.
			string queue = "/queue/firewall-test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			using (Stomp stomp = new Stomp { User = "guest", Password = "guest", Timeout = 10 })
			{
				stomp.Firewall = Proxy(FirewallTypes.fwSOCKS4, proxies.DantePort);
				stomp.Config("VirtualHost=/");
				stomp.OnMessageIn += (s, e) => received.Enqueue(e.Data);
				stomp.Connect("localhost", 61613);
				stomp.Subscribe(queue, false);
				stomp.SendMessage(queue, "through socks4");
				Assert.True(Pump(stomp.DoEvents, () => received.Count > 0));
				Assert.Equal("through socks4", received.Single());
			}
		}

		[Fact]
		public void Socks5()
		{
			AmqpExchange(Proxy(FirewallTypes.fwSOCKS5, proxies.Socks5Port, "user", "pass"));

			// Mqtt through dante without authentication: subscribe and publish on one connection.
			string topic = "firewall-test-" + Guid.NewGuid().ToString("N").Substring(0, 12);
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			using (Mqtt mqtt = new Mqtt { ClientId = topic, Timeout = 10 })
			{
				// Dante's port serves SOCKS5 without authentication, while the microsocks exchange
				// above needs the user and password.
				mqtt.Firewall = Proxy(FirewallTypes.fwSOCKS5, proxies.DantePort);
				mqtt.OnMessageIn += (s, e) => received.Enqueue(e.Message);
				mqtt.Connect(Host, 1883);
				mqtt.Subscribe(topic, 1);
				mqtt.PublishMessage(topic, 1, "through socks5");
				Assert.True(Pump(mqtt.DoEvents, () => received.Count > 0));
				Assert.Equal("through socks5", received.Single());
			}
		}

		[Fact]
		public void ProxyRefusesWrongPassword()
		{
			// tinyproxy answers "401 Unauthorized" (not 407); each component reports the firewall error 1120.
			Firewall tunnel = Proxy(FirewallTypes.fwTunnel, proxies.TunnelPort, "user", "wrong");
			// The AMQP exception is held through its base type so that its code and its message
			// text can both be checked.
			LorviRexException ex = Assert.Throws<LorviRexAmqpException>(() => NewAmqp(tunnel).Connect(Host, 5672));
			Assert.Equal(1120, ex.Code);
			Assert.Contains("401 Unauthorized", ex.Message);
			// The other components are given only the firewall and no broker login, and they still
			// fail at the proxy step with 1120.
			Assert.Equal(1120, Assert.Throws<LorviRexAmqpclassicException>(() => new Amqpclassic { Firewall = tunnel, Timeout = 10 }.Connect(Host, 5672)).Code);
			Assert.Equal(1120, Assert.Throws<LorviRexStompException>(() => new Stomp { Firewall = tunnel, Timeout = 10 }.Connect(Host, 61613)).Code);
			Assert.Equal(1120, Assert.Throws<LorviRexMqttException>(() => new Mqtt { Firewall = tunnel, Timeout = 10 }.Connect(Host, 1883)).Code);

			// microsocks refuses the SOCKS5 user name and password.
			ex = Assert.Throws<LorviRexAmqpException>(() => NewAmqp(Proxy(FirewallTypes.fwSOCKS5, proxies.Socks5Port, "user", "wrong")).Connect(Host, 5672));
			Assert.Equal(1120, ex.Code);
			Assert.Contains("user name or password", ex.Message);
		}
	}
}
