using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP ReadyToSend event.</summary>
	public class StompReadyToSendEventArgs : EventArgs {
		internal string Charset = null;
	}
}
