using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the MQTT ConnectionStatus event.</summary>
	public class MqttConnectionStatusEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The stage of the connection that the event reports.
		/// </summary>
		public string ConnectionEvent {
			get { return _ConnectionEvent; }
		}
		internal string _ConnectionEvent = null;

		/// <summary>
		/// The status code: 0 on success, otherwise the error code.
		/// </summary>
		public int StatusCode {
			get { return _StatusCode; }
		}
		internal int _StatusCode = 0;

		/// <summary>
		/// The description of the status code.
		/// </summary>
		public string Description {
			get { return _Description; }
		}
		internal string _Description = null;
	}
}
