using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the MQTT ReadyToSend event.</summary>
	public class MqttReadyToSendEventArgs : EventArgs {
		internal string Charset = null;
	}
}
