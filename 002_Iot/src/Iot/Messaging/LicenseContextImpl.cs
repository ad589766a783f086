using System;
using System.ComponentModel;

namespace Iot.Messaging {
	/// <summary>
	/// The runtime licence context a component puts in place while it validates under a hosted
	/// (web) runtime, where no entry assembly holds saved keys. It keeps the base behaviour: runtime
	/// usage, no saved key.
	/// </summary>
	internal class LicenseContextImpl : LicenseContext {
		public LicenseContextImpl() {
		}
	}
}
