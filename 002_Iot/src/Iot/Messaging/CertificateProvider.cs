using System.Security.Cryptography.X509Certificates;

namespace Iot.Messaging
{
	/// <summary>
	/// Lists certificate stores and the certificates of one store for CertificateSelectorForm, and
	/// reports them through the sink. Store types: 0 user store, 1 machine store, 2 PFX file.
	/// </summary>
	internal class CertificateProvider
	{
		private readonly IKeyImportSink sink;
		private int storeType;
		private byte[] store = new byte[0];
		private string password = "";
		private X509Certificate2Collection certificates = new X509Certificate2Collection();

		public CertificateProvider(IKeyImportSink sink, object owner)
		{
			this.sink = sink;
		}

		/// <summary>Sets the store type.</summary>
		public void SetStoreType(int storeType)
		{
			this.storeType = storeType;
		}

		/// <summary>The store type.</summary>
		public int GetStoreType()
		{
			return storeType;
		}

		/// <summary>The open store: its name or PFX file.</summary>
		public string GetStoreName()
		{
			return EncodingHelper.Latin1BytesToString(store);
		}

		/// <summary>The store's password.</summary>
		public string GetPassword()
		{
			return password;
		}

		/// <summary>Sets the password of the store opened next.</summary>
		public void SetPassword(string password)
		{
			this.password = password ?? "";
		}

		/// <summary>Lists the user's stores.</summary>
		public void ListUserStores()
		{
			ListStores();
		}

		/// <summary>Lists the machine's stores.</summary>
		public void ListMachineStores()
		{
			ListStores();
		}

		/// <summary>The standard stores, personal first.</summary>
		private void ListStores()
		{
			foreach (string name in new string[] { "My", "Root", "CA", "AuthRoot", "TrustedPeople", "TrustedPublisher", "Disallowed", "AddressBook" })
				sink.OnStore(name);
		}

		/// <summary>
		/// Opens a store of the current type and reads its certificates; throws when it cannot (a PFX
		/// file with a wrong password, for one).
		/// </summary>
		public void OpenStore(byte[] store)
		{
			this.store = store ?? new byte[0];
			certificates = CertificateHandle.ReadStore(storeType, this.store, password, true);
		}

		/// <summary>Reports each certificate of the open store to the sink.</summary>
		public void ListCertificates()
		{
			foreach (X509Certificate2 certificate in certificates)
				sink.OnCertificate(certificate.RawData, certificate.Subject, certificate.Issuer, certificate.SerialNumber, certificate.HasPrivateKey);
		}

		/// <summary>Told of the certificate the user picked; the form keeps the choice itself.</summary>
		public void Select(CertificateHandle selected)
		{
		}
	}
}
