using System;
using System.Text;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the AMQPServer SSLServerAuthentication event.</summary>
	public class AmqpSSLServerAuthenticationEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The encoded server certificate.
		/// </summary>
		public string CertEncoded {
			// Decodes the raw bytes with Charset on every read; use CertEncodedB when the text
			// form may not hold the data.
			get { return AmqpClient.TextConverter.GetString(_CertEncodedB, Charset); }
		}
		internal byte[] _CertEncodedB = null;

		/// <summary>
		/// A byte array containing the encoded host certificate.
		/// </summary>
		public byte[] CertEncodedB {
			// Returns the stored array itself, so changes made through it also show in
			// CertEncoded.
			get { return _CertEncodedB; }
		}

		/// <summary>
		/// The subject of the remote certificate.
		/// </summary>
		public string CertSubject {
			get { return _CertSubject; }
		}
		internal string _CertSubject = null;

		/// <summary>
		/// The issuer of the remote certificate.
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
		/// Indicates if SSL communications are authenticated.
		/// </summary>
		public bool Accept {
			get { return _Accept; }
			set { _Accept = value; }
		}
		/// <summary>
		/// Starts false; a handler sets Accept to true to accept the certificate.
		/// </summary>
		internal bool _Accept = false;
	}
}
