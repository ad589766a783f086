using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqpclassic ChannelReadyToSend event.</summary>
	public class AmqpclassicChannelReadyToSendEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The name of the channel that is ready to send.
		/// </summary>
		public string ChannelName {
			get { return _ChannelName; }
		}
		internal string _ChannelName = null;
	}
}
