/*
 * Holds the proxy settings for an outgoing connection and runs the proxy handshake on a stream
 * that is already open. The setters turn null strings into empty ones. GetFirewallType fills every
 * field from the environment when AutoDetect is on and the type is still 0. OpenTunnel then sends
 * the HTTP, SOCKS4 or SOCKS5 request. All replies are read one byte at a time, so nothing after
 * the handshake is consumed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Iot.Messaging
{
	/// <summary>
	/// The proxy that ConnectionBase connects through: 0 none, 1 HTTP CONNECT tunnel, 2 SOCKS4,
	/// 3 SOCKS5 (the values of FirewallTypes). With AutoDetect the proxy comes from the
	/// https_proxy, all_proxy or http_proxy environment variable.
	/// </summary>
	internal class FirewallSettings : ICloneable
	{
		private bool autoDetect;
		private int firewallType;
		private string host = "";
		private int port;
		private string user = "";
		private string password = "";

		public bool GetAutoDetect() { return autoDetect; }
		public void SetAutoDetect(bool value) { autoDetect = value; }
		public string GetHost() { return host; }
		public void SetHost(string value) { host = value ?? ""; }
		public int GetPort() { return port; }
		public void SetPort(int value) { port = value; }
		public string GetUser() { return user; }
		public void SetUser(string value) { user = value ?? ""; }
		public string GetPassword() { return password; }
		public void SetPassword(string value) { password = value ?? ""; }

		/// <summary>
		/// Detection runs again on each call while the type stays 0, so a variable that is unset or
		/// cannot be parsed is looked up once more next time.
		/// </summary>
		public int GetFirewallType()
		{
			if (autoDetect && firewallType == 0)
				Detect();
			return firewallType;
		}

		public void SetFirewallType(int value)
		{
			firewallType = value;
			// A port set earlier is kept. Otherwise type 1 gets 80, type 0 keeps 0, and 2, 3 or
			// any other value gets 1080.
			if (port == 0)
				port = value == 1 ? 80 : value == 0 ? 0 : 1080;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		private void Detect()
		{
			string proxy = Environment.GetEnvironmentVariable("https_proxy") ?? Environment.GetEnvironmentVariable("HTTPS_PROXY")
				?? Environment.GetEnvironmentVariable("all_proxy") ?? Environment.GetEnvironmentVariable("ALL_PROXY")
				?? Environment.GetEnvironmentVariable("http_proxy") ?? Environment.GetEnvironmentVariable("HTTP_PROXY");
			Uri uri;
			if (string.IsNullOrEmpty(proxy) || !Uri.TryCreate(proxy.Contains("://") ? proxy : "http://" + proxy, UriKind.Absolute, out uri))
				return;
			// socks4 and socks4a give 2, socks5 and socks5h give 3, and http, https or any other
			// scheme gives 1.
			firewallType = uri.Scheme.StartsWith("socks4") ? 2 : uri.Scheme.StartsWith("socks") ? 3 : 1;
			host = uri.Host;
			port = uri.Port > 0 ? uri.Port : (firewallType == 1 ? 80 : 1080);
			if (uri.UserInfo.Length > 0)
			{
				// Splits only at the first colon, so a%40b:p:q yields user a@b and password p:q.
				string[] parts = uri.UserInfo.Split(new char[] { ':' }, 2);
				user = Uri.UnescapeDataString(parts[0]);
				password = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
			}
		}

		/// <summary>
		/// Asks the proxy on s for a connection to host:port; throws the proxy's refusal.
		/// </summary>
		internal void OpenTunnel(Stream s, string targetHost, int targetPort, int timeout)
		{
			// OpenTunnel reads firewallType directly, so auto-detection must already have happened
			// through GetFirewallType. A timeout of 0 or less waits without limit.
			s.ReadTimeout = timeout > 0 ? timeout : System.Threading.Timeout.Infinite;
			try
			{
				if (firewallType == 1)
					ConnectHttp(s, targetHost, targetPort);
				else if (firewallType == 2)
					ConnectSocks4(s, targetHost, targetPort);
				else
					ConnectSocks5(s, targetHost, targetPort);
			}
			catch (IOException ex)
			{
				// IOExceptions, such as a read that times out on a network stream, become error
				// 1120. AmqpExceptions from the handshakes pass through unchanged.
				throw new AmqpException(ex, 1120, "Firewall error: " + ex.Message);
			}
			finally
			{
				// Restored in every case, so later protocol reads are not cut short by the
				// handshake timeout.
				s.ReadTimeout = System.Threading.Timeout.Infinite;
			}
		}

		private void ConnectHttp(Stream s, string targetHost, int targetPort)
		{
			string request = "CONNECT " + targetHost + ":" + targetPort + " HTTP/1.1\r\nHost: " + targetHost + ":" + targetPort + "\r\n";
			if (user.Length > 0)
				request += "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)) + "\r\n";
			Write(s, Encoding.ASCII.GetBytes(request + "\r\n"));
			StringBuilder response = new StringBuilder();
			// Reading byte by byte up to the blank line leaves whatever the target sends next in
			// the stream.
			while (!response.ToString().EndsWith("\r\n\r\n"))
				response.Append((char) ReadByte(s));
			string status = response.ToString().Split('\r')[0];
			string[] parts = status.Split(' ');
			// For the line HTTP/1.1 200 Connection established the second field is 200. A 407
			// reply keeps 407 as the error code, and any other answer gets 1120.
			if (parts.Length < 2 || parts[1] != "200")
				throw new AmqpException(parts.Length > 1 && parts[1] == "407" ? 407 : 1120, "Firewall error: " + status);
		}

		private void ConnectSocks4(Stream s, string targetHost, int targetPort)
		{
			MemoryStream request = new MemoryStream();
			// 4 is the SOCKS version and 1 the connect command. The port follows in network order
			// (5672 as 22, 40), then four address bytes and the null-terminated user id.
			request.WriteByte(4);
			request.WriteByte(1);
			request.WriteByte((byte) (targetPort >> 8));
			request.WriteByte((byte) targetPort);
			request.Write(ConnectionBase.ResolveHost(targetHost).GetAddressBytes(), 0, 4);
			byte[] id = Encoding.ASCII.GetBytes(user);
			request.Write(id, 0, id.Length);
			request.WriteByte(0);
			Write(s, request.ToArray());
			byte[] reply = ReadBytes(s, 8);
			// The reply is eight bytes, and a second byte of 90 means the request was granted.
			if (reply[1] != 90)
				throw new AmqpException(1120, "Firewall error: the SOCKS4 proxy refused the connection (" + reply[1] + ").");
		}

		private void ConnectSocks5(Stream s, string targetHost, int targetPort)
		{
			// Method 2, user name and password, is offered only when a user is set. Method 0 means
			// no authentication.
			Write(s, user.Length > 0 ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
			byte[] method = ReadBytes(s, 2);
			if (method[1] == 2)
			{
				byte[] name = Encoding.UTF8.GetBytes(user);
				byte[] secret = Encoding.UTF8.GetBytes(password);
				MemoryStream auth = new MemoryStream();
				auth.WriteByte(1);
				auth.WriteByte((byte) name.Length);
				auth.Write(name, 0, name.Length);
				auth.WriteByte((byte) secret.Length);
				auth.Write(secret, 0, secret.Length);
				Write(s, auth.ToArray());
				if (ReadBytes(s, 2)[1] != 0)
					throw new AmqpException(1120, "Firewall error: the SOCKS5 proxy refused the user name or password.");
			}
			else if (method[1] != 0)
			{
				throw new AmqpException(1120, "Firewall error: the SOCKS5 proxy accepts no offered authentication method.");
			}
			byte[] host = Encoding.ASCII.GetBytes(targetHost);
			MemoryStream request = new MemoryStream();
			// Version 5, connect, reserved 0 and address type 3, which means a length-prefixed
			// host name that the proxy resolves.
			request.Write(new byte[] { 5, 1, 0, 3, (byte) host.Length }, 0, 5);
			request.Write(host, 0, host.Length);
			request.WriteByte((byte) (targetPort >> 8));
			request.WriteByte((byte) targetPort);
			Write(s, request.ToArray());
			byte[] reply = ReadBytes(s, 4);
			if (reply[1] != 0)
				throw new AmqpException(1120, "Firewall error: the SOCKS5 proxy refused the connection (" + reply[1] + ").");
			// Skips the bound address: 4 bytes for IPv4, 16 for IPv6, or a length byte and then
			// that many bytes for a name, plus 2 port bytes. An IPv4 reply costs 6 more reads.
			int rest = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReadBytes(s, 1)[0];
			ReadBytes(s, rest + 2);
		}

		private static void Write(Stream s, byte[] data)
		{
			s.Write(data, 0, data.Length);
			s.Flush();
		}

		private static int ReadByte(Stream s)
		{
			int b = s.ReadByte();
			if (b < 0)
				throw new AmqpException(1120, "Firewall error: the proxy closed the connection.");
			return b;
		}

		private static byte[] ReadBytes(Stream s, int count)
		{
			byte[] data = new byte[count];
			for (int i = 0; i < count; i++)
				data[i] = (byte) ReadByte(s);
			return data;
		}
	}
}
