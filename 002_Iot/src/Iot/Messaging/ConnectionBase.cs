using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Iot.Messaging
{
	/// <summary>
	/// The transport of the connection classes: a TCP connection, optionally through a firewall and
	/// optionally wrapped in TLS, a reader thread that hands received bytes to ProcessReceivedBytes
	/// under the syncRoot lock, and WaitStep(), the wait step that the protocol code calls while it waits.
	/// While a caller waits in WaitStep, waitingThread holds that caller's thread and received data is processed
	/// there; events that the reader thread raises meanwhile are queued by the subclasses and
	/// dispatched by ServiceTick on the waiting thread.
	/// </summary>
	internal class ConnectionBase : ComponentBase, IDisposable
	{
		internal readonly object syncRoot;
		internal volatile object waitingThread;
		internal volatile Exception pendingError;

		private readonly object owner;
		private string remoteHost = "";
		private int remotePort;
		private string localHost = "";
		private int localPort;
		private bool sslEnabled;
		private CertificateHandle sslCert;
		private CertificateHandle sslAcceptServerCert;
		private CertificateHandle sslServerCert;
		private FirewallSettings firewall = new FirewallSettings();
		private int linger;

		private TcpClient client;
		private Stream stream;
		private int lastSent;
		private long waitStart;
		private long lastWait;
		private readonly System.Collections.Queue received = new System.Collections.Queue();

		public ConnectionBase(object owner, object syncObject)
		{
			this.owner = owner;
			syncRoot = syncObject ?? new object();
		}

		public string GetRemoteHost() { return remoteHost; }
		public void SetRemoteHost(string value) { remoteHost = value ?? ""; }
		public int GetRemotePort() { return remotePort; }
		public void SetRemotePort(int value) { remotePort = value; }
		public string GetLocalHost() { return localHost; }
		public void SetLocalHost(string value) { localHost = value ?? ""; }
		public int GetLocalPort() { return localPort; }
		public void SetLocalPort(int value) { localPort = value; }
		public FirewallSettings GetFirewall() { return firewall; }
		public void SetFirewall(FirewallSettings value) { firewall = value ?? new FirewallSettings(); }
		public CertificateHandle GetSSLCert() { return sslCert; }
		public void SetSSLCert(CertificateHandle value) { sslCert = value; }
		public CertificateHandle GetSSLAcceptServerCert() { return sslAcceptServerCert; }
		public void SetSSLAcceptServerCert(CertificateHandle value) { sslAcceptServerCert = value; }
		public CertificateHandle GetSSLServerCert() { return sslServerCert; }
		public bool GetSSLEnabled() { return sslEnabled; }

		/// <summary>
		/// Switching TLS lets the subclass swap the default port (ToggleTlsPort).
		/// </summary>
		public void SetSSLEnabled(bool value)
		{
			sslEnabled = value;
			ToggleTlsPort();
		}

		/// <summary>
		/// The timeout of the connect phase; when above 0 it replaces the connection timeout there.
		/// None is configured, so the connection timeout applies.
		/// </summary>
		public int GetConnectTimeout() { return 0; }

		/// <summary>
		/// How long closing the socket may wait for unsent data, in seconds.
		/// </summary>
		public void SetLinger(int seconds) { linger = seconds; }

		/// <summary>
		/// True while the transport is connected.
		/// </summary>
		public bool IsTransportConnected()
		{
			return stream != null;
		}

		/// <summary>
		/// The number of bytes that the last call to Send wrote.
		/// </summary>
		public int GetLastSentCount()
		{
			return lastSent;
		}

		/// <summary>
		/// Opens (TCP, firewall, TLS) or closes the transport. Closing raises no event: the caller
		/// reports the disconnection as its protocol requires.
		/// </summary>
		public void SetTransportConnected(bool open)
		{
			if (!open)
			{
				CloseTransport();
				return;
			}
			CloseTransport();
			pendingError = null;
			sslServerCert = null;
			try
			{
				TcpClient tcp = new TcpClient(AddressFamily.InterNetwork);
				client = tcp;
				if (localHost.Length > 0 || localPort > 0)
					tcp.Client.Bind(new IPEndPoint(localHost.Length > 0 ? ResolveHost(localHost) : IPAddress.Any, localPort));
				int timeout = GetConnectionTimeout() * 1000;
				bool proxied = firewall.GetFirewallType() != 0;
				string host = proxied ? firewall.GetHost() : remoteHost;
				int port = proxied ? firewall.GetPort() : remotePort;
				IAsyncResult ar = tcp.BeginConnect(ResolveHost(host), port, null, null);
				if (!ar.AsyncWaitHandle.WaitOne(timeout > 0 ? timeout : Timeout.Infinite))
					throw new AmqpException(301, "Timeout while connecting to " + host + ":" + port + ".");
				tcp.EndConnect(ar);
				tcp.NoDelay = true;
				tcp.LingerState = new LingerOption(linger > 0, linger);
				tcp.ReceiveTimeout = 0;
				tcp.SendTimeout = timeout;
				Stream s = tcp.GetStream();
				if (proxied)
					firewall.OpenTunnel(s, remoteHost, remotePort, timeout);
				if (sslEnabled)
					s = StartTls(s, timeout);
				stream = s;
				Thread reader = new Thread(ReadLoop);
				reader.IsBackground = true;
				reader.Start(s);
			}
			catch (Exception ex)
			{
				CloseTransport();
				AmqpException error = ToAmqpException(ex);
				OnConnected(error.GetCode(), error.GetDescription());
				throw error;
			}
			OnConnected(0, "OK");
			OnReadyToSend();
		}

		internal static IPAddress ResolveHost(string host)
		{
			IPAddress address;
			if (IPAddress.TryParse(host, out address))
				return address;
			foreach (IPAddress candidate in Dns.GetHostAddresses(host))
				if (candidate.AddressFamily == AddressFamily.InterNetwork)
					return candidate;
			throw new AmqpException(11001, "Host not found: " + host);
		}

		private Stream StartTls(Stream inner, int timeout)
		{
			SslStream tls = new SslStream(inner, false, CheckServerCertificate, SelectClientCertificate);
			X509CertificateCollection clientCerts = new X509CertificateCollection();
			if (sslCert != null)
				clientCerts.Add(sslCert.GetCertificate());
			FireSSLStatus("Starting the TLS handshake with " + remoteHost + ".");
			inner.ReadTimeout = timeout > 0 ? timeout : Timeout.Infinite;
			try
			{
				tls.AuthenticateAsClient(remoteHost, clientCerts, System.Security.Authentication.SslProtocols.Tls12, false);
			}
			catch (AmqpException)
			{
				throw;
			}
			catch (Exception ex)
			{
				if (pendingError is AmqpException)
					throw pendingError;
				throw new AmqpException(ex, 270, "TLS handshake failed: " + AmqpException.GetMessageText(ex));
			}
			inner.ReadTimeout = Timeout.Infinite;
			pendingError = null;
			FireSSLStatus("TLS handshake complete: " + tls.SslProtocol + ", " + tls.CipherAlgorithm + ".");
			return tls;
		}

		private bool CheckServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			byte[] encoded = certificate.GetRawCertData();
			sslServerCert = new CertificateHandle(encoded);
			bool[] accept = new bool[] { errors == SslPolicyErrors.None };
			if (sslAcceptServerCert != null && ByteStream.BytesEqual(sslAcceptServerCert.GetCertificate().GetRawCertData(), encoded))
				accept[0] = true;
			FireSSLServerAuthentication(encoded, certificate.Subject, certificate.Issuer, errors == SslPolicyErrors.None ? "OK" : errors.ToString(), accept);
			if (!accept[0])
				pendingError = new AmqpException(271, "The server certificate was rejected: " + errors + ".");
			return accept[0];
		}

		private X509Certificate SelectClientCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
		{
			return localCertificates.Count > 0 ? localCertificates[0] : null;
		}

		private void CloseTransport()
		{
			Stream s = stream;
			TcpClient c = client;
			stream = null;
			client = null;
			received.Clear();
			try { if (s != null) s.Close(); } catch (Exception) { }
			try { if (c != null) c.Close(); } catch (Exception) { }
			lock (syncRoot)
				Monitor.PulseAll(syncRoot);
		}

		/// <summary>
		/// Reads the socket until it closes. Each chunk is queued under the syncRoot lock; a caller
		/// waiting in WaitStep processes the queue on its own thread, otherwise this thread does.
		/// </summary>
		private void ReadLoop(object state)
		{
			Stream s = (Stream) state;
			byte[] buffer = new byte[65536];
			int count = 1;
			while (count > 0)
			{
				object item;
				try
				{
					count = s.Read(buffer, 0, buffer.Length);
					item = count > 0 ? CopyOf(buffer, count) : null;
				}
				catch (Exception ex)
				{
					count = 0;
					item = ex;
				}
				lock (syncRoot)
				{
					if (stream != s)
						return;
					received.Enqueue(item ?? new EndOfStreamException());
					if (waitingThread == null)
						Deliver(false);
					else
						Monitor.PulseAll(syncRoot);
				}
			}
		}

		private static byte[] CopyOf(byte[] buffer, int count)
		{
			byte[] data = new byte[count];
			Array.Copy(buffer, data, count);
			return data;
		}

		/// <summary>
		/// Hands the queued chunks to ProcessReceivedBytes. The end of the stream raises
		/// OnDisconnected. A processing error closes the transport; on the thread of a waiting
		/// caller it is thrown, on the reader thread it is reported through OnError and
		/// OnDisconnected.
		/// </summary>
		private void Deliver(bool caller)
		{
			while (received.Count > 0 && IsTransportConnected())
			{
				object item = received.Dequeue();
				if (item is Exception)
				{
					Exception failure = item is EndOfStreamException ? null : (Exception) item;
					CloseTransport();
					pendingError = new AmqpException(failure, 1120, "Connection dropped by remote host.");
					OnDisconnected(failure == null ? 0 : 1120, failure == null ? "Connection closed by remote host." : AmqpException.GetMessageText(failure));
					return;
				}
				try
				{
					ProcessReceivedBytes((byte[]) item, false);
				}
				catch (Exception ex)
				{
					AmqpException error = ToAmqpException(ex);
					pendingError = error;
					CloseTransport();
					if (caller)
						throw error;
					OnError(error.GetCode(), error.GetDescription());
					OnDisconnected(error.GetCode(), error.GetDescription());
					return;
				}
			}
		}

		private static AmqpException ToAmqpException(Exception ex)
		{
			if (ex is AmqpException)
				return (AmqpException) ex;
			if (ex is SocketException)
				return new AmqpException(ex, (int) ((SocketException) ex).SocketErrorCode, AmqpException.GetMessageText(ex));
			if (ex.InnerException is SocketException)
				return ToAmqpException(ex.InnerException);
			return new AmqpException(ex, 1120, AmqpException.GetMessageText(ex));
		}

		/// <summary>
		/// Sends all of data, or throws the error that stopped it.
		/// </summary>
		public void Send(byte[] data)
		{
			Stream s = stream;
			lastSent = 0;
			if (s == null)
				throw new AmqpException(1117, "Action impossible while not connected.");
			try
			{
				s.Write(data, 0, data.Length);
				s.Flush();
				lastSent = data.Length;
			}
			catch (Exception ex)
			{
				throw ToAmqpException(ex);
			}
		}

		/// <summary>
		/// Called at the start of every action: clears what the previous one left behind.
		/// </summary>
		public void BeginAction()
		{
			pendingError = null;
			TakeError();
			waitStart = Clock.CurrentTimeMillis();
			lastWait = waitStart;
		}

		/// <summary>
		/// One wait step: waits up to 10 ms when nothing is queued, processes on this thread what the
		/// reader thread queued, runs ServiceTick and throws a recorded error. Inside an action (the caller holds syncRoot) it also throws
		/// once the connection timeout has passed since the wait began.
		/// </summary>
		public void WaitStep()
		{
			bool inAction = Monitor.IsEntered(syncRoot);
			lock (syncRoot)
			{
				long now = Clock.CurrentTimeMillis();
				if (now - lastWait > 250)
					waitStart = now;
				int timeout = GetConnectionTimeout();
				object previous = waitingThread;
				waitingThread = Thread.CurrentThread;
				try
				{
					if (pendingError == null && received.Count == 0)
						Monitor.Wait(syncRoot, 10);
					Deliver(true);
					ServiceTick(timeout);
				}
				finally
				{
					waitingThread = previous;
					lastWait = Clock.CurrentTimeMillis();
				}
				Exception handlerError = TakeError();
				if (handlerError != null)
					throw ToAmqpException(handlerError);
				Exception pending = pendingError;
				if (pending != null)
				{
					// Outside an action (DoEvents) a pending error is reported once.
					if (!inAction)
						pendingError = null;
					throw ToAmqpException(pending);
				}
				if (inAction && timeout > 0 && lastWait - waitStart > timeout * 1000L)
					throw new AmqpException(301, "Timeout.");
			}
		}

		/// <summary>
		/// DoEvents: one wait step outside an action: processes what has arrived, waiting at most 10 ms.
		/// </summary>
		public void DoEvents()
		{
			WaitStep();
		}

		/// <summary>
		/// Ends the transport after an interrupt; a caller waiting in WaitStep gets the error.
		/// </summary>
		public void Interrupt()
		{
			lock (syncRoot)
			{
				pendingError = new AmqpException(302, "Interrupted.");
				CloseTransport();
			}
		}

		/// <summary>
		/// Drops the transport at once; notify raises OnDisconnected.
		/// </summary>
		public void DropTransport(bool notify, bool error)
		{
			bool wasOpen = IsTransportConnected();
			CloseTransport();
			if (notify && wasOpen)
				OnDisconnected(error ? 1120 : 0, error ? "Connection aborted." : "OK");
		}

		public virtual void Dispose()
		{
			CloseTransport();
		}

		public virtual void Reset()
		{
			CloseTransport();
			pendingError = null;
			SetConnectionTimeout(60);
			remoteHost = "";
			localHost = "";
			localPort = 0;
			sslEnabled = false;
			sslCert = null;
			sslAcceptServerCert = null;
			sslServerCert = null;
			firewall = new FirewallSettings();
		}

		public virtual void Shutdown()
		{
			Interrupt();
		}

		public virtual void ToggleTlsPort() { }
		public virtual void ProcessReceivedBytes(byte[] data, bool last) { }
		public virtual void OnConnected(int code, string description) { }
		public virtual void OnConnectionStatus(string connectionEvent, int code, string description, string extra) { }
		public virtual void OnDisconnected(int code, string description) { }
		public virtual void OnError(int code, string description) { }
		public virtual void OnReadyToSend() { }
		internal virtual void ServiceTick(int timeout) { }

		public virtual bool GetReadyToSend()
		{
			return IsTransportConnected();
		}

		public virtual void FireSSLStatus(string message)
		{
			if (owner is IComponentInvoker)
				((IComponentInvoker) owner).FireSSLStatus(message);
		}

		public virtual void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept)
		{
			if (owner is IComponentInvoker)
				((IComponentInvoker) owner).FireSSLServerAuthentication(certEncoded, certSubject, certIssuer, status, accept);
		}
	}
}
