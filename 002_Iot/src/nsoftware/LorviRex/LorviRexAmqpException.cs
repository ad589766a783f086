using System;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>The exception the Amqp component throws; it carries the connection's code and description.</summary>
	public class LorviRexAmqpException : LorviRexException {
		internal LorviRexAmqpException(AmqpException ex) : base(ex) {
		}
	}
}
