using System;

namespace Iot.Messaging {
    /// <summary>
    /// Argument list for one method, keyed by class and method id, both -1 unless set by the
    /// constructor.
    /// </summary>
    internal sealed class MethodArguments : PacketBase {
		int classId = -1;
		int methodId = -1;
		NativeList entries = new NativeList();

		public MethodArguments(int classId, int methodId) {
			this.classId = classId;
			this.methodId = methodId;
		}

		public int GetClassId() {
			return classId;
		}

		public int GetMethodId() {
			return methodId;
		}

		public void AddEntry(String name, String value, int typeCode) {
			entries.Add(new TypedValue(name, value, typeCode));
		}

		/// <summary>
		/// Adds a reserved zero argument: option 1 an unnamed entry of type 1 (octet), option 2 one
		/// of type 3 (short); any other option adds nothing.
		/// </summary>
		public void AddReservedEntry(int option) {
			if (option == 1) {
				entries.Add(new TypedValue("", "0", 1));
			}
			if (option == 2) {
				entries.Add(new TypedValue("", "0", 3));
			}
		}

		public TypedValue GetEntry(int index) {
			return (TypedValue) entries.GetItem(index);
		}

		public int GetEntryCount() {
			return entries.GetCount();
		}
	}
}
