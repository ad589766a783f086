using System;

namespace Iot.Messaging {
	/// <summary>The topic of a SubscriptionState; a holds its name.</summary>
	internal sealed class TopicAddress {
		internal string a = "";
	}
}
