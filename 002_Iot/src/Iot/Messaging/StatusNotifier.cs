using System;

namespace Iot.Messaging {
	/// <summary>Told when a SubscriptionState's label changes.</summary>
	internal interface StatusNotifier {
		void OnLabelChanged(SubscriptionState state);
	}
}
