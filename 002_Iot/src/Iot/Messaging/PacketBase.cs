using System;
using nsoftware.LorviRex;

namespace Iot.Messaging {
	/// <summary>
	/// Base of the protocol data classes. The public wrappers dispose, clone and describe their
	/// native object through it.
	/// </summary>
	internal class PacketBase : IDisposable, IDescriptiveObject {
		/// <summary>A shallow copy; subclasses that need more override it.</summary>
		public virtual object Clone() {
			return MemberwiseClone();
		}

		/// <summary>Holds no unmanaged resources: nothing to release.</summary>
		public void Dispose() {
		}

		/// <summary>No properties are singled out for the designer.</summary>
		public string[] GetDescriptiveProps() {
			return new string[0];
		}

		/// <summary>Nothing is serialized by the designer.</summary>
		public bool GetShouldSerialize() {
			return false;
		}
	}
}
