using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the MQTT SSLServerAuthentication event.</summary>
	public class MqttSSLServerAuthenticationEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The encoded server certificate.
		/// </summary>
		public string CertEncoded {
			// Decodes the raw bytes with Charset on every read.
			get { return _CertEncodedB == null ? null : System.Text.Encoding.GetEncoding(string.IsNullOrEmpty(Charset) ? "UTF-8" : Charset).GetString(_CertEncodedB); }
		}
		internal byte[] _CertEncodedB = null;

		/// <summary>
		/// The encoded server certificate, as bytes.
		/// </summary>
		public byte[] CertEncodedB {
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
		internal bool _Accept = false;
	}
}
