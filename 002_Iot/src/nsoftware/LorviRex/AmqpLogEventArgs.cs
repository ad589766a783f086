using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqp Log event.</summary>
	public class AmqpLogEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The level of the message: 1 information, 3 frame and verbose detail.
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
		/// The type of the log entry.
		/// </summary>
		public string LogType {
			get { return _LogType; }
		}
		internal string _LogType = null;
	}
}
