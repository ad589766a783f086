using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the MQTT Disconnected event.</summary>
	public class MqttDisconnectedEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The status code: 0 for a normal close, otherwise the error code.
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
