using System;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>The exception the MQTT component throws; it carries the client's code and description.</summary>
	public class LorviRexMqttException : LorviRexException {
		internal LorviRexMqttException(AmqpException ex) : base(ex) {
		}
	}
}
