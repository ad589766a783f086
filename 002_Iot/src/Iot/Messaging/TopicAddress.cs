using System;

namespace Iot.Messaging {
	/// <summary>The topic of a SubscriptionState; Name holds its name.</summary>
	internal sealed class TopicAddress {
		internal string Name = "";
	}
}
