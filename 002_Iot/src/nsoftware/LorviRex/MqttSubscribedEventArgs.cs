using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the MQTT Subscribed event.</summary>
	public class MqttSubscribedEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The topic filter.
		/// </summary>
		public string TopicFilter {
			get { return _TopicFilter; }
		}
		internal string _TopicFilter = null;

		/// <summary>
		/// The QoS requested for the topic filter.
		/// </summary>
		public int QOS {
			get { return _QOS; }
		}
		internal int _QOS = 0;

		/// <summary>
		/// The server's return code: the granted QoS (0-2), or 128 when the subscription failed.
		/// </summary>
		public int ResponseCode {
			get { return _ResponseCode; }
		}
		internal int _ResponseCode = 0;
	}
}
