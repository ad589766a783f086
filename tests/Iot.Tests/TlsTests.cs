/*
 * Runs each messaging component over TLS and checks how it validates server certificates. The
 * broker tests connect, send one message to a uniquely named queue or topic, and call DoEvents
 * until it comes back; then they check the server certificate subject and a handshake status
 * message. The other tests use an in-process TinyTlsServer that completes handshakes but never
 * speaks the protocol, so Connect always throws. Those tests assert on certificate checks and on
 * the server's handshake counters, which its background threads update. All TinyTlsServer
 * instances share one certificate, made once with openssl in a temporary directory.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using nsoftware.LorviRex;
using Xunit;

namespace Iot.Tests
{
	/// <summary>
	/// TLS for the four components: against the local brokers' TLS ports (RabbitMQ AMQP 5671,
	/// STOMP 61614, mosquitto MQTT 8883; the test CA in /tmp/iot-brokers is trusted; start them with
	/// scripts/brokers.sh), and against a TLS server in the test with a self-signed certificate.
	/// </summary>
	public class TlsTests
	{
		const string Host = "localhost";
		const string BrokerDir = "/tmp/iot-brokers";

		/// <summary>
		/// Ten hex digits of a new GUID keep queues, topics and client ids from separate tests and
		/// runs apart, e.g. "tls-test-mqtt-" followed by ten hex digits.
		/// </summary>
		static string Unique(string kind)
		{
			return "tls-test-" + kind + "-" + Guid.NewGuid().ToString("N").Substring(0, 10);
		}

		/// <summary>
		/// The component tests pass their own DoEvents, so events are raised on the waiting thread;
		/// the bool result is what each test asserts on.
		/// </summary>
		static bool Pump(Func<bool> condition, Action doEvents, int milliseconds = 5000)
		{
			return Wait.Until(condition, doEvents, milliseconds);
		}

		static string Subject(Certificate certificate)
		{
			return certificate.Unwrap().GetCertificate().Subject;
		}

		// The broker's certificate is set and the handshake was reported.
		static void AssertHandshake(Certificate serverCert, ConcurrentQueue<string> status)
		{
			Assert.NotNull(serverCert);
			Assert.Equal("CN=localhost", Subject(serverCert));
			// Only the prefix is fixed, so any detail after it in the status message is allowed.
			Assert.Contains(status, m => m.StartsWith("TLS handshake complete"));
		}

		[Fact]
		public void AmqpOverTls()
		{
			string queue = "/queue/" + Unique("amqp");
			ConcurrentQueue<string> status = new ConcurrentQueue<string>();
			using (Amqp amqp = new Amqp())
			{
				amqp.User = "guest";
				amqp.Password = "guest";
				amqp.AuthScheme = AmqpAuthSchemes.asSASLPlain;
				amqp.Timeout = 10;
				// The handler is attached before SSLEnabled and Connect so that no handshake
				// message is missed.
				amqp.OnSSLStatus += (s, e) => status.Enqueue(e.Message);
				amqp.SSLEnabled = true;
				// Setting SSLEnabled must already have moved the default RemotePort to the TLS
				// port.
				Assert.Equal(5671, amqp.RemotePort);
				amqp.Connect(Host, 5671);
				amqp.CreateSession("s");
				amqp.CreateSenderLink("s", "out", queue);
				amqp.ResetMessage();
				amqp.Message.ValueType = AMQPValueTypes.mvtString;
				amqp.Message.Value = "secret";
				amqp.SendMessage("out");
				// The message was sent before the receiver link exists, so it must wait in the
				// queue until this link picks it up.
				amqp.CreateReceiverLink("s", "in", queue);
				// ReceivedMessage stays null until a delivery is processed inside DoEvents.
				Assert.True(Pump(() => amqp.ReceivedMessage != null, amqp.DoEvents));
				Assert.Equal("secret", amqp.ReceivedMessage.Value);
				AssertHandshake(amqp.SSLServerCert, status);
			}
		}

		[Fact]
		public void AmqpclassicOverTls()
		{
			string queue = Unique("amqpc");
			ConcurrentQueue<string> status = new ConcurrentQueue<string>();
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			using (Amqpclassic amqp = new Amqpclassic())
			{
				amqp.User = "guest";
				amqp.Password = "guest";
				amqp.AuthScheme = AmqpclassicAuthSchemes.smPlain;
				amqp.Timeout = 10;
				amqp.OnSSLStatus += (s, e) => status.Enqueue(e.Message);
				// The body is read inside the event, while ReceivedMessage holds the message that
				// raised it.
				amqp.OnMessageIn += (s, e) => received.Enqueue(amqp.ReceivedMessage.Body);
				amqp.SSLEnabled = true;
				Assert.Equal(5671, amqp.RemotePort);
				amqp.Connect(Host, 5671);
				amqp.CreateChannel("c");
				amqp.DeclareQueue("c", queue, false, false, true, false, false);
				amqp.ResetMessage();
				amqp.Message.Body = "secret";
				amqp.PublishMessage("c", "", queue, false, false);
				// The fetched message arrives through OnMessageIn, which the wait below depends
				// on.
				amqp.FetchMessage("c", queue, true);
				// Waiting for exactly one lets Single() fail if a second message shows up.
				Assert.True(Pump(() => received.Count == 1, amqp.DoEvents));
				Assert.Equal("secret", received.Single());
				AssertHandshake(amqp.SSLServerCert, status);
			}
		}

		[Fact]
		public void StompOverTls()
		{
			string queue = "/queue/" + Unique("stomp");
			ConcurrentQueue<string> status = new ConcurrentQueue<string>();
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			using (Stomp stomp = new Stomp())
			{
				stomp.User = "guest";
				stomp.Password = "guest";
				stomp.Timeout = 10;
				stomp.Config("VirtualHost=/");
				stomp.OnSSLStatus += (s, e) => status.Enqueue(e.Message);
				stomp.OnMessageIn += (s, e) => received.Enqueue(e.Data);
				stomp.SSLEnabled = true;
				stomp.Connect(Host, 61614);
				stomp.Subscribe(queue, false);
				stomp.SendMessage(queue, "secret");
				Assert.True(Pump(() => received.Count == 1, stomp.DoEvents));
				Assert.Equal("secret", received.Single());
				AssertHandshake(stomp.SSLServerCert, status);
			}
		}

		[Fact]
		public void MqttOverTls()
		{
			string topic = Unique("mqtt");
			ConcurrentQueue<string> status = new ConcurrentQueue<string>();
			ConcurrentQueue<string> received = new ConcurrentQueue<string>();
			using (Mqtt mqtt = new Mqtt())
			{
				// A unique client id stops two test connections from taking over each other's MQTT
				// session.
				mqtt.ClientId = Unique("client");
				mqtt.Timeout = 10;
				mqtt.OnSSLStatus += (s, e) => status.Enqueue(e.Message);
				// Topic and payload are joined with a space so that one comparison checks both.
				mqtt.OnMessageIn += (s, e) => received.Enqueue(e.Topic + " " + e.Message);
				mqtt.SSLEnabled = true;
				Assert.Equal(8883, mqtt.RemotePort);
				mqtt.Connect(Host, 8883);
				mqtt.Subscribe(topic, 1);
				mqtt.PublishMessage(topic, 1, "secret");
				Assert.True(Pump(() => received.Count == 1, mqtt.DoEvents));
				Assert.Equal(topic + " secret", received.Single());
				AssertHandshake(mqtt.SSLServerCert, status);
			}
		}

		[Fact]
		public void UntrustedServerRefusedUnlessAccepted()
		{
			// false: the server does not ask for a client certificate.
			using (TinyTlsServer server = new TinyTlsServer(false))
			{
				// Not trusted: the handler sees the failed check and leaves Accept false.
				ConcurrentQueue<string> checks = new ConcurrentQueue<string>();
				using (Amqp amqp = TlsAmqp())
				{
					// The entry records Accept as the handler received it, so "False" shows that
					// the failed check did not accept the certificate.
					amqp.OnSSLServerAuthentication += (s, e) => checks.Enqueue(e.CertSubject + " " + e.Accept);
					LorviRexAmqpException ex = Assert.Throws<LorviRexAmqpException>(() => amqp.Connect(Host, server.Port));
					Assert.Equal(271, ex.Code);
					Assert.False(amqp.Connected);
					Assert.Equal(new[] { server.Subject + " False" }, checks.ToArray());
				}
				// The TCP connection was made even though TLS failed; the client dropped it
				// mid-handshake, so the server's AuthenticateAsServer threw and no handshake was
				// counted.
				Assert.True(server.WaitForConnections(1));
				Assert.Equal(0, server.Handshakes);

				// Accepted by the handler, or by SSLAcceptServerCert: the handshake passes and the
				// silent server lets the AMQP header wait time out.
				foreach (bool byHandler in new[] { true, false })
				{
					using (Amqp amqp = TlsAmqp())
					{
						if (byHandler)
							amqp.OnSSLServerAuthentication += (s, e) => { Assert.NotEqual("OK", e.Status); e.Accept = true; };
						else
							amqp.SSLAcceptServerCert = new Certificate(8, TinyTlsServer.CertFile, "", "*");
						LorviRexAmqpException ex = Assert.Throws<LorviRexAmqpException>(() => amqp.Connect(Host, server.Port));
						// 301 is the same code that SilentPeerTimesOut expects from a peer that
						// never answers.
						Assert.Equal(301, ex.Code);
						// SSLServerCert stays readable after Connect has thrown.
						Assert.Equal(server.Subject, Subject(amqp.SSLServerCert));
					}
				}
				// One handshake from each accepted pass; the refused attempt added none.
				Assert.Equal(2, server.Handshakes);
			}
		}

		[Fact]
		public void ClientCertificateSent()
		{
			using (TinyTlsServer server = new TinyTlsServer(true))
			using (Mqtt mqtt = new Mqtt())
			{
				mqtt.ClientId = Unique("client");
				// The short timeout keeps the expected failure quick.
				mqtt.Timeout = 2;
				mqtt.SSLEnabled = true;
				mqtt.SSLAcceptServerCert = new Certificate(8, TinyTlsServer.CertFile, "", "*");
				mqtt.SSLCert = new Certificate(2, Path.Combine(BrokerDir, "client.pfx"), "test", "*");
				LorviRexMqttException ex = Assert.Throws<LorviRexMqttException>(() => mqtt.Connect(Host, server.Port));
				Assert.Equal(301, ex.Code);
				// The server's validation callback recorded exactly one client certificate.
				Assert.Equal(1, server.Handshakes);
				Assert.Equal(new[] { "CN=iot-test-client" }, server.ClientSubjects.ToArray());
			}
		}

		/// <summary>
		/// The caller owns the returned instance and must dispose it.
		/// </summary>
		static Amqp TlsAmqp()
		{
			Amqp amqp = new Amqp();
			amqp.Timeout = 2;
			amqp.SSLEnabled = true;
			return amqp;
		}

		/// <summary>
		/// A TLS server on a free port with a self-signed certificate (made once with openssl): it
		/// completes handshakes, optionally requiring a client certificate whose subject it records,
		/// and then says nothing.
		/// </summary>
		sealed class TinyTlsServer : IDisposable
		{
			/// <summary>
			/// One directory per test process, so concurrent runs do not overwrite each other's
			/// files.
			/// </summary>
			static readonly string dir = Path.Combine(Path.GetTempPath(), Unique("certs"));
			/// <summary>
			/// Lazy runs openssl at most once per process, even when several servers start at the
			/// same time.
			/// </summary>
			static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(MakeCertificate);
			// The server certificate as a PEM file (made on first use).
			public static string CertFile { get { return certificate.Value != null ? Path.Combine(dir, "cert.pem") : null; } }

			/// <summary>
			/// Port 0 lets the system pick a free port; Port reads it back after Start.
			/// </summary>
			readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			readonly bool requireClientCert;
			/// <summary>
			/// Updated with Interlocked on the server threads and read with Volatile.Read on the
			/// test thread.
			/// </summary>
			int connections, handshakes;
			public readonly ConcurrentQueue<string> ClientSubjects = new ConcurrentQueue<string>();
			public int Port { get { return ((IPEndPoint) listener.LocalEndpoint).Port; } }
			public string Subject { get { return certificate.Value.Subject; } }
			public int Handshakes { get { return Volatile.Read(ref handshakes); } }

			public TinyTlsServer(bool requireClientCert)
			{
				this.requireClientCert = requireClientCert;
				// Creating the certificate here means an openssl failure surfaces in the test, not
				// on a server thread that swallows exceptions.
				X509Certificate2 unused = certificate.Value;
				listener.Start();
				Thread accept = new Thread(() =>
				{
					try
					{
						while (true)
						{
							// When Dispose stops the listener this call throws, and the catch ends
							// the accept thread.
							TcpClient client = listener.AcceptTcpClient();
							// Counted before TLS starts, so a client that abandons the handshake
							// still counts.
							Interlocked.Increment(ref connections);
							// Each client gets its own background thread, so a silent read never
							// blocks further accepts.
							Thread serve = new Thread(() => Serve(client));
							serve.IsBackground = true;
							serve.Start();
						}
					}
					catch (Exception) { }
				});
				accept.IsBackground = true;
				accept.Start();
			}

			public bool WaitForConnections(int count)
			{
				// Polls every 20 ms for up to 2000 ms.
				return Pump(() => Volatile.Read(ref connections) >= count, () => Thread.Sleep(20), 2000);
			}

			void Serve(TcpClient client)
			{
				using (client)
				{
					try
					{
						// Any client certificate is accepted; its subject is recorded for
						// ClientSubjects.
						SslStream tls = new SslStream(client.GetStream(), false, (s, cert, chain, errors) =>
						{
							if (cert != null) ClientSubjects.Enqueue(cert.Subject);
							return true;
						});
						// The counter below is reached only after a handshake succeeds; an aborted
						// or refused handshake throws into the catch.
						tls.AuthenticateAsServer(certificate.Value, requireClientCert, SslProtocols.Tls12, false);
						Interlocked.Increment(ref handshakes);
						byte[] buffer = new byte[4096];
						// Reads and discards until the client closes and never writes; this
						// silence is what the components time out on.
						while (tls.Read(buffer, 0, buffer.Length) > 0) { }
					}
					catch (Exception) { }
				}
			}

			public void Dispose()
			{
				// Only the listener stops; connections already accepted end when their clients
				// close.
				listener.Stop();
			}

			// SHA1/3DES PKCS#12, which Mono can read.
			static X509Certificate2 MakeCertificate()
			{
				Directory.CreateDirectory(dir);
				// A unique CN per process lets Subject checks match this run's certificate.
				string subject = "/CN=" + Unique("server");
				// Writes key.pem and cert.pem into dir; cert.pem is the file CertFile returns.
				OpenSsl("req -x509 -newkey rsa:2048 -nodes -days 2 -subj " + subject + " -keyout key.pem -out cert.pem");
				OpenSsl("pkcs12 -export -in cert.pem -inkey key.pem -passout pass:test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out cert.pfx");
				return new X509Certificate2(Path.Combine(dir, "cert.pfx"), "test", X509KeyStorageFlags.Exportable);
			}

			static void OpenSsl(string arguments)
			{
				// The working directory is dir, so the relative file names in the arguments land
				// there.
				ProcessStartInfo info = new ProcessStartInfo("openssl", arguments);
				info.WorkingDirectory = dir;
				info.UseShellExecute = false;
				info.RedirectStandardError = true;
				using (Process process = Process.Start(info))
				{
					// Reading stderr to the end before waiting stops openssl from blocking on a
					// full pipe.
					string error = process.StandardError.ReadToEnd();
					// The test fails with openssl's stderr if it exits with an error or is still
					// running after 30 seconds.
					Assert.True(process.WaitForExit(30000) && process.ExitCode == 0, "openssl " + arguments + ": " + error);
				}
			}
		}
	}
}
