namespace Iot.Messaging
{
	/// <summary>
	/// Receives what a CertificateProvider finds: store names and certificates. The three l overloads
	/// are never called; CertificateSelectorForm implements them empty.
	/// </summary>
	internal interface IKeyImportSink
	{
		void l(byte[] data, string value, string issuer, string subject, int code, int flags);

		/// <summary>A certificate found while enumerating a store.</summary>
		void OnCertificate(byte[] encoded, string subject, string issuer, string serial, bool hasPrivateKey);

		void l(string text, int code, string detail, int status);

		void l(int index, string data);

		/// <summary>A store name found while listing stores.</summary>
		void OnStore(string storeName);
	}
}
