/*
 * Declares the one-way callbacks through which an AMQP connection reports status, errors, logging
 * and per-channel message traffic to its owner.
 */
using System;

namespace Iot.Messaging {
	/// <summary>
	/// The events AmqpConnection2 raises on its owner (the Amqpclassic component).
	/// </summary>
	internal interface ConnectionListener {
		void FireChannelReadyToSend(string channelName);
		void FireConnected(int statusCode, string description);
		void FireConnectionStatus(string connectionEvent, int statusCode, string description);
		void FireDisconnected(int statusCode, string description);
		void FireError(int errorCode, string description);
		void FireLog(int logLevel, string message, string logType);
		/// <summary>
		/// accept is an array, which makes it the one argument a handler can change in place and so
		/// hand a value back through.
		/// </summary>
		void FireMessageIn(string channelName, string consumerTag, long deliveryTag, bool redelivered, string exchangeName, string routingKey, int messageCount, int[] accept);
		void FireMessageOut(string channelName, string exchangeName, string routingKey, string messageId, long deliveryTag, bool accepted);
		void FireMessageReturned(string channelName, int replyCode, string replyText, string exchangeName, string routingKey);
	}
}
