namespace Iot.Messaging {
	/// <summary>
	/// Outgoing content in stages: state 1 properties, 2 header bytes, 3 body bytes, 4 or 8 empty
	/// content, 0 when made with no arguments.
	/// </summary>
	internal sealed class PendingContent : PacketBase {
		int state=0;
		int methodId = 0;
		int bodySize = 0;
		MethodArguments properties = null;
		byte[] headerBytes =null;
		byte[] bodyBytes = null;

		public PendingContent() {}

		public PendingContent(int methodId, MethodArguments properties) {
			this.methodId = methodId;
			state=1;
			this.properties = properties;
		}

		public bool HasProperties() {
			return state == 1;
		}

		public bool HasHeaderBytes() {
			return state == 2;
		}

		public bool HasBodyBytes() {
			return state == 3;
		}
		public bool IsEmptyContent() {
			return state == 4 || state == 8;
		}
		public int GetMethodId() {
			return methodId;
		}

		public void SetMethodId(int id) {
			methodId = id;
		}

		public int GetState() {
			return state;
		}

		/// <summary>
		/// Writes the state directly, so the Has checks follow any value set here, including ones
		/// outside 0 to 8.
		/// </summary>
		public void SetState(int value) {
			state = value;
		}

		public int GetBodySize() {
		return bodySize;
	}

		public void SetBodySize(int size) {
			bodySize = size;
		}

		public void SetProperties(MethodArguments properties) {
			state = 1;
			this.properties = properties;
		}

		public MethodArguments GetProperties() {
			return properties;
		}

		/// <summary>
		/// true selects 8 and false 4; IsEmptyContent treats both as empty.
		/// </summary>
		public void SetEmptyContent(bool minMax) {
			state = minMax ? 8 : 4;
		}

		/// <summary>
		/// Setting bytes only moves the state; the properties or header stored earlier stay in
		/// their fields.
		/// </summary>
		public void SetHeaderBytes(byte[] data) {
			state = 2;
			headerBytes = data;
		}

		public byte[] GetHeaderBytes() {
			return headerBytes;
		}

		public void SetBodyBytes(byte[] data) {
			state = 3;
			bodyBytes = data;
		}

		public byte[] GetBodyBytes() {
			return bodyBytes;
		}
	} //class
} // namespace
