using System;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>The exception the Amqpclassic component throws; it carries the connection's code and description.</summary>
	public class LorviRexAmqpclassicException : LorviRexException {
		internal LorviRexAmqpclassicException(AmqpException ex) : base(ex) {
		}
	}
}
