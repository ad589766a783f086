namespace Iot.Messaging {
	/// <summary>The TLS events that ConnectionBase raises on the component that owns it.</summary>
	internal interface IComponentInvoker {
		void FireSSLStatus(string message);
		void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept);
	}
}
