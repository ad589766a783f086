using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the MQTT Unsubscribed event.</summary>
	public class MqttUnsubscribedEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The topic filters of the unsubscribe request.
		/// </summary>
		public string TopicFilters {
			get { return _TopicFilters; }
		}
		internal string _TopicFilters = null;
	}
}
