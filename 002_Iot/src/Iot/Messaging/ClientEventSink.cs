/*
 * Declares the notifications an MQTT client raises toward its owner: connection changes, errors,
 * log lines, packets in and out, readiness to send and subscription results. Each one is a one-way
 * call with no return value.
 */
namespace Iot.Messaging
{
	/// <summary>
	/// The events of MqttClient, implemented by the Mqtt component (its Fire methods).
	/// </summary>
	internal interface ClientEventSink
	{
		void FireConnected(int statusCode, string description);
		void FireConnectionStatus(string connectionEvent, int statusCode, string description);
		void FireDisconnected(int statusCode, string description);
		void FireError(int errorCode, string description);
		void FireLog(int logLevel, string message, string logType);
		void FireMessageAck(int packetId, int direction, int index);
		/// <summary>
		/// Has the same shape as FireMessageOut, so both directions report packet id, topic, QoS,
		/// payload and the retained and duplicate flags.
		/// </summary>
		void FireMessageIn(int packetId, string topic, int QOS, byte[] message, bool retained, bool duplicate);
		void FireMessageOut(int packetId, string topic, int QOS, byte[] message, bool retained, bool duplicate);
		void FireReadyToSend();
		void FireSubscribed(string topicFilter, int QOS, int responseCode);
		void FireUnsubscribed(string topicFilters);
	}
}
