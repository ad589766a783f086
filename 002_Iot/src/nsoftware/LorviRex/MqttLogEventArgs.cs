using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the MQTT Log event.</summary>
	public class MqttLogEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The level of the message: 1 info, 2 verbose, 3 debug (packets).
		/// </summary>
		public int LogLevel {
			get { return _LogLevel; }
		}
		internal int _LogLevel = 0;

		/// <summary>
		/// The log message.
		/// </summary>
		public string Message {
			get { return _Message; }
		}
		internal string _Message = null;

		/// <summary>
		/// The kind of message (Info, Packet, Session, Reconnect ...).
		/// </summary>
		public string LogType {
			get { return _LogType; }
		}
		internal string _LogType = null;
	}
}
