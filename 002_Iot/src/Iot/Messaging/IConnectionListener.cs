/*
 * Declares the one-way callbacks through which a connection reports status, errors, logging and
 * per-link message traffic to its owner. Each session and link is named both by name and by index.
 */
namespace Iot.Messaging {
	/// <summary>
	/// The events AmqpConnection raises on its owner (the Amqp component).
	/// </summary>
	internal interface IConnectionListener {
		void FireConnected(int statusCode, string description);
		void FireConnectionStatus(string connectionEvent, int statusCode, string description);
		void FireDisconnected(int statusCode, string description);
		void FireError(int errorCode, string description);
		void FireLinkReadyToSend(string linkName, int linkIndex);
		void FireLog(int logLevel, string message, string logType);
		/// <summary>
		/// state is an array, which a handler can change in place.
		/// </summary>
		void FireMessageIn(string sessionName, int sessionIndex, string linkName, int linkIndex, string messageId, int[] state);
		void FireMessageOut(string sessionName, int sessionIndex, string linkName, int linkIndex, string messageId);
		void FireMessageOutcome(string sessionName, int sessionIndex, string linkName, int linkIndex, string messageId, int direction, int state);
	}
}
