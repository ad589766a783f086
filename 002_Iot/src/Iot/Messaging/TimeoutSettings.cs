namespace Iot.Messaging
{
	/// <summary>
	/// The connection timeout, in seconds, of a component's connection. 0 means no timeout.
	/// </summary>
	internal class TimeoutSettings
	{
		private int connectionTimeout = 60;

		public int GetConnectionTimeout()
		{
			return connectionTimeout;
		}

		public void SetConnectionTimeout(int seconds)
		{
			if (seconds < 0)
				throw new AmqpException(301, "The timeout cannot be negative.");
			connectionTimeout = seconds;
		}
	}
}
