using System;
using System.Collections;
using System.IO;

namespace Iot.Messaging
{
	/// <summary>
	/// The HTTP client layer under WebSocketSession: it takes the URL (SetUrl), opens the transport,
	/// writes the request (the subclass adds its headers in WriteHandshake), reads the status line
	/// and the headers, and then hands every further byte on to the subclass's
	/// ProcessReceivedBytes.
	/// </summary>
	internal class SocketClientBase : ConnectionBase
	{
		/// <summary>
		/// Scheme names, compared without case: defaultScheme is the default scheme, plainScheme the plain one and secureScheme
		/// the one that runs over TLS.
		/// </summary>
		internal string defaultScheme = "HTTP";
		internal string plainScheme = "HTTP";
		internal string secureScheme = "HTTPS";

		/// <summary>
		/// Response state: 0 no request, 1 reading the status line and headers, 3 headers done.
		/// </summary>
		internal int responseState = 0;

		/// <summary>
		/// The bytes that followed the headers (the start of the body or of the upgraded stream).
		/// </summary>
		internal byte[] responseBody = EmptyBytes;

		/// <summary>
		/// The response headers (HttpHeader), looked up through HttpHeaders.Find.
		/// </summary>
		internal ArrayList responseHeaders = new ArrayList();

		private string url = "";
		private int httpMinor = 1;
		private bool keepAlive = true;
		private bool rawMode = false;
		private string statusLine = "";
		private long contentLength = -1;
		private long bodyLimit = -1;
		private long lastWriteTime = 0;
		private MemoryStream headerBytes = new MemoryStream();

		public SocketClientBase(object owner, object context) : base(owner, context)
		{
		}

		/// <summary>
		/// Sets the URL of the next request.
		/// </summary>
		public void SetUrl(string value)
		{
			url = value == null ? "" : value;
		}

		/// <summary>
		/// The URL of the request.
		/// </summary>
		public string GetUrl()
		{
			return url;
		}

		/// <summary>
		/// The minor HTTP version of the request: 1 gives HTTP/1.1.
		/// </summary>
		public void SetHttpMinorVersion(int minor)
		{
			httpMinor = minor;
		}

		/// <summary>
		/// Keep-alive: when false the request asks the server to close the connection after the
		/// response.
		/// </summary>
		public void SetKeepAlive(bool value)
		{
			keepAlive = value;
		}

		/// <summary>
		/// Writes raw bytes to the transport (no framing).
		/// </summary>
		public void SendRaw(byte[] data, int flags)
		{
			lastWriteTime = Clock.CurrentTimeMillis();
			base.Send(data);
		}

		/// <summary>
		/// One step of a wait for the peer's reply (the close handshake): once the timeout has
		/// passed since the last write, the transport is dropped, which ends the wait.
		/// </summary>
		public void CheckReplyTimeout()
		{
			if (GetConnectionTimeout() > 0 && Clock.CurrentTimeMillis() - lastWriteTime > GetConnectionTimeout() * 1000L)
				DropTransport(false, false);
		}

		/// <summary>
		/// Sends data through the subclass's Send, which frames it.
		/// </summary>
		public new void Send(byte[] data)
		{
			Send(data, 0, data.Length);
		}

		/// <summary>
		/// The start-of-action check (BeginAction) in WebSocket mode.
		/// </summary>
		public void BeginWebSocketAction()
		{
			BeginAction();
		}

		/// <summary>
		/// The status line of the last response.
		/// </summary>
		public string GetStatusLine()
		{
			return statusLine;
		}

		/// <summary>
		/// The status code text of a status line ("101" in "HTTP/1.1 101 Switching Protocols").
		/// </summary>
		public string GetStatusCode(string line)
		{
			string[] parts = line.Split(new char[] { ' ' }, 3);
			return parts.Length > 1 ? parts[1] : "";
		}

		/// <summary>
		/// The reason phrase of a status line.
		/// </summary>
		public string GetReasonPhrase(string line)
		{
			string[] parts = line.Split(new char[] { ' ' }, 3);
			return parts.Length > 2 ? parts[2] : "";
		}

		/// <summary>
		/// The Content-Length of the last response, -1 when it has none.
		/// </summary>
		public long GetContentLength()
		{
			return contentLength;
		}

		/// <summary>
		/// Starts a new body: unless append, the bytes collected in responseBody are dropped; then up to length
		/// bytes (-1: no limit) that arrive in HTTP mode are collected in responseBody.
		/// </summary>
		public void StartBody(bool append, long length)
		{
			if (!append) responseBody = EmptyBytes;
			bodyLimit = length;
		}

		/// <summary>
		/// Raw mode: received bytes are no longer read as HTTP; the subclass takes them as they come.
		/// </summary>
		public void SetRawMode(bool value)
		{
			rawMode = value;
		}

		/// <summary>
		/// The body bytes collected in HTTP mode.
		/// </summary>
		public byte[] GetResponseBody()
		{
			return responseBody;
		}

		/// <summary>
		/// Sends a GET request (method 1, the only one) to the URL set with SetUrl and waits until the
		/// status line and the headers of the response have arrived.
		/// </summary>
		public void SendRequest(int method)
		{
			lock (syncRoot)
			{
				string rest = url;
				int schemeEnd = rest.IndexOf("://");
				string scheme = schemeEnd < 0 ? defaultScheme : rest.Substring(0, schemeEnd);
				if (schemeEnd >= 0) rest = rest.Substring(schemeEnd + 3);
				bool secure = scheme.ToUpper() == secureScheme.ToUpper();
				if (!secure && scheme.ToUpper() != plainScheme.ToUpper() && scheme.ToUpper() != defaultScheme.ToUpper())
					throw new AmqpException(4005, "Unsupported URL scheme '" + scheme + "'.");

				int pathStart = rest.IndexOf('/');
				string path = pathStart < 0 ? "/" : rest.Substring(pathStart);
				string authority = pathStart < 0 ? rest : rest.Substring(0, pathStart);
				int defaultPort = secure ? 443 : 80;
				int port = defaultPort;
				string host = authority;
				int colon = authority.LastIndexOf(':');
				if (colon >= 0 && authority.IndexOf(']', colon) < 0)
				{
					host = authority.Substring(0, colon);
					port = int.Parse(authority.Substring(colon + 1));
				}

				SetRemoteHost(host.Trim('[', ']'));
				SetRemotePort(port);
				SetSSLEnabled(secure);

				responseState = 0;
				rawMode = false;
				statusLine = "";
				contentLength = -1;
				bodyLimit = -1;
				responseBody = EmptyBytes;
				responseHeaders.Clear();
				headerBytes.SetLength(0);

				SetTransportConnected(true);
				OnStart();

				StringAccumulator request = new StringAccumulator();
				request.Append("GET ").Append(path).Append(" HTTP/1." + httpMinor).Append("\r\n");
				request.Append("Host: " + host + (port == defaultPort ? "" : ":" + port)).Append("\r\n");
				if (!keepAlive) request.Append("Connection: close").Append("\r\n");
				WriteHandshake(request);
				request.Append("\r\n");

				responseState = 1;
				SendRaw(EncodingHelper.StringToLatin1Bytes(request.GetText()), 1);

				while (responseState != 3)
				{
					if (!IsTransportConnected()) throw new AmqpException(1120, "Connection dropped by remote host.");
					WaitStep();
				}
			}
		}

		/// <summary>
		/// Reads the status line and the headers. The bytes after them go to responseBody, and the subclass is
		/// then called once with last = true so that it can take them.
		/// </summary>
		public override void ProcessReceivedBytes(byte[] data, bool last)
		{
			if (rawMode || responseState == 0) return;
			if (responseState == 3)
			{
				if (bodyLimit >= 0 && responseBody.Length + data.Length > bodyLimit)
					data = EncodingHelper.CopyBytes(data, 0, (int)Math.Max(0, bodyLimit - responseBody.Length));
				responseBody = Concat(responseBody, data);
				return;
			}

			headerBytes.Write(data, 0, data.Length);
			byte[] received = headerBytes.ToArray();
			int end = -1;
			for (int i = 0; i + 3 < received.Length; i++)
			{
				if (received[i] == '\r' && received[i + 1] == '\n' && received[i + 2] == '\r' && received[i + 3] == '\n') { end = i; break; }
			}
			if (end < 0) return;

			string[] lines = EncodingHelper.Latin1BytesToString(EncodingHelper.CopyBytes(received, 0, end)).Split(new string[] { "\r\n" }, StringSplitOptions.None);
			statusLine = lines[0];
			for (int i = 1; i < lines.Length; i++)
			{
				int colon = lines[i].IndexOf(':');
				if (colon <= 0) continue;
				HttpHeader header = new HttpHeader(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
				responseHeaders.Add(header);
				if (EncodingHelper.EqualsIgnoreCase(header.GetName(), "Content-Length")) contentLength = EncodingHelper.ParseLong(header.GetValue());
				NotifyHeader(header.GetName(), header.GetValue());
			}
			headerBytes.SetLength(0);
			responseBody = EncodingHelper.CopyBytes(received, end + 4, received.Length - end - 4);
			responseState = 3;
			Monitors.PulseAll(syncRoot);
			ProcessReceivedBytes(EmptyBytes, true);
		}

		/// <summary>
		/// Throws what the reader thread or an event handler recorded on this connection, so that
		/// a caller who pumps it through another connection's wait (MqttClient) sees the error.
		/// </summary>
		internal override void ServiceTick(int timeout)
		{
			base.ServiceTick(timeout);
			Exception error = TakeError();
			if (error != null) throw (error is AmqpException) ? (AmqpException)error : new AmqpException(error);
			Exception pending = pendingError;
			pendingError = null;
			if (pending != null) throw pending;
		}

		/// <summary>
		/// Sends length bytes of data from offset; the subclass frames them.
		/// </summary>
		public virtual void Send(byte[] data, int offset, int length)
		{
			SendRaw(EncodingHelper.CopyBytes(data, offset, length), 1);
		}

		/// <summary>
		/// Sends what the stream holds, chunk by chunk, through Send.
		/// </summary>
		public virtual void SendStream(global::ByteStream stream, bool closeStream)
		{
			byte[] chunk = new byte[65536];
			int read;
			while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
				Send(chunk, 0, read);
			if (closeStream) stream.Close();
		}

		/// <summary>
		/// Called once the transport is open, before the request is written.
		/// </summary>
		protected internal virtual void OnStart()
		{
		}

		/// <summary>
		/// Adds the subclass's request headers.
		/// </summary>
		protected internal virtual void WriteHandshake(StringAccumulator request)
		{
		}

		/// <summary>
		/// Called for each response header.
		/// </summary>
		public virtual void NotifyHeader(string name, string value)
		{
		}

		/// <summary>
		/// Called on a redirect (not followed by this client).
		/// </summary>
		public virtual void NotifyRedirect(string name, bool[] flags)
		{
		}

		/// <summary>
		/// Called for each cookie the response sets (not kept by this client).
		/// </summary>
		public virtual void NotifySetCookie(string first, string second, string third, string fourth, string fifth, bool flag)
		{
		}

		private static byte[] Concat(byte[] a, byte[] b)
		{
			byte[] result = new byte[a.Length + b.Length];
			Array.Copy(a, result, a.Length);
			Array.Copy(b, 0, result, a.Length, b.Length);
			return result;
		}
	}
}
