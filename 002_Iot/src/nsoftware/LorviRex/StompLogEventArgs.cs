using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP Log event.</summary>
	public class StompLogEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The level of the message (1 info, 2 verbose, 3 debug).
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
		/// The kind of log entry.
		/// </summary>
		public string LogType {
			get { return _LogType; }
		}
		internal string _LogType = null;
	}
}
