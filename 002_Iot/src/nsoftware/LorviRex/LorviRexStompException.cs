using System;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>The exception the STOMP component throws; it carries the connection's code and description.</summary>
	public class LorviRexStompException : LorviRexException {
		internal LorviRexStompException(AmqpException ex) : base(ex) {
		}
	}
}
