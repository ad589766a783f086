/*
 * Drives the Amqp component into two transport failures, a refused connection and a peer that
 * accepts but never replies, and checks the error code, timing and Connected state.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using nsoftware.LorviRex;
using Xunit;

namespace Iot.Tests
{
	/// <summary>
	/// Error paths of the shared transport (ConnectionBase), seen through the Amqp component.
	/// </summary>
	public class TransportTests
	{
		[Fact]
		public void RefusedConnectionIsTheComponentsError()
		{
			// Binding to port 0 and then stopping leaves a port that was just free and now has no
			// listener, so the connect is refused.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint) probe.LocalEndpoint).Port;
			probe.Stop();
			using (Amqp amqp = new Amqp())
			{
				int connectedCode = 0;
				// OnConnected also fires on failure, carrying the same code as the exception.
				amqp.OnConnected += (s, e) => connectedCode = e.StatusCode;
				LorviRexAmqpException ex = Assert.Throws<LorviRexAmqpException>(() => amqp.Connect("127.0.0.1", port));
				Assert.Equal((int) SocketError.ConnectionRefused, ex.Code);
				Assert.Equal(ex.Code, connectedCode);
				Assert.False(amqp.Connected);
			}
		}

		[Fact]
		public void SilentPeerTimesOut()
		{
			// The listener is started but never accepts; the TCP connect still completes through
			// the backlog, yet no bytes ever come back.
			TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			try
			{
				using (Amqp amqp = new Amqp())
				{
					amqp.Timeout = 1;
					Stopwatch watch = Stopwatch.StartNew();
					LorviRexAmqpException ex = Assert.Throws<LorviRexAmqpException>(() => amqp.Connect("127.0.0.1", ((IPEndPoint) silent.LocalEndpoint).Port));
					Assert.Equal(301, ex.Code);
					// With a 1 second timeout, 900 ms allows for timer slack and 5000 ms catches a
					// wait that ignores Timeout.
					Assert.InRange(watch.ElapsedMilliseconds, 900, 5000);
					Assert.False(amqp.Connected);
				}
			}
			finally
			{
				silent.Stop();
			}
		}
	}
}
