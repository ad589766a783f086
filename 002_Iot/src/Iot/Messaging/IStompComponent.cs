/*
 * Declares the one-way callbacks through which a STOMP connection reports status, errors with
 * their frame data, logging, messages, receipts and subscription changes to its owner.
 */
using System;

namespace Iot.Messaging {
	/// <summary>
	/// The events StompConnection raises on its owner (the Stomp component).
	/// </summary>
	internal interface IStompComponent {
		void FireConnected(int statusCode, string description);
		void FireConnectionStatus(string connectionEvent, int statusCode, string description);
		void FireDisconnected(int statusCode, string description);
		void FireError(int errorCode, string description, byte[] data);
		void FireLog(int logLevel, string message, string logType);
		/// <summary>
		/// ack is an array, so a handler can set its element in place.
		/// </summary>
		void FireMessageIn(string messageId, string subscriptionId, string destination, byte[] data, string contentType, bool[] ack);
		void FireMessageOut(string destination, byte[] data, string contentType);
		void FireReadyToSend();
		void FireReceiptIn(string receiptId);
		void FireReceiptOut(string receiptId);
		void FireSubscribed(string id, string destination, bool requireAcks);
		void FireUnsubscribed(string id, string destination);
	}
}
