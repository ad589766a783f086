using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the Amqpclassic SSLServerAuthentication event.</summary>
	public class AmqpclassicSSLServerAuthenticationEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// A byte array containing the encoded server certificate.
		/// </summary>
		public byte[] CertEncodedB {
			get { return _CertEncodedB; }
		}
		internal byte[] _CertEncodedB = null;

		/// <summary>
		/// The subject of the server certificate.
		/// </summary>
		public string CertSubject {
			get { return _CertSubject; }
		}
		internal string _CertSubject = null;

		/// <summary>
		/// The issuer of the server certificate.
		/// </summary>
		public string CertIssuer {
			get { return _CertIssuer; }
		}
		internal string _CertIssuer = null;

		/// <summary>
		/// The validity of the certificate.
		/// </summary>
		public string Status {
			get { return _Status; }
		}
		internal string _Status = null;

		/// <summary>
		/// Whether the certificate is accepted; a handler sets it to true to accept it.
		/// </summary>
		public bool Accept {
			get { return _Accept; }
			set { _Accept = value; }
		}
		internal bool _Accept = false;
	}
}
