using Iot.Messaging;

namespace nsoftware.LorviRex
{
	/// <summary>
	/// A certificate as the components' SSL properties take and return it.
	/// </summary>
	public class Certificate
	{
		private CertificateHandle obj;

		/// <summary>
		/// The certificate named by subject ("*": the first with a private key) in store, of the
		/// given store type (0 user store, 1 machine store, 2 PFX file, 3 PFX blob, 6 PEM file,
		/// 8 certificate file), opened with storePassword.
		/// </summary>
		public Certificate(int storeType, string store, string storePassword, string subject)
			: this(new CertificateHandle(storeType, store, storePassword, subject))
		{
		}

		internal Certificate(CertificateHandle obj)
		{
			this.obj = obj;
		}

		internal CertificateHandle Unwrap()
		{
			return obj;
		}

		/// <summary>
		/// The subject, which a property grid shows for the SSL properties.
		/// </summary>
		public override string ToString()
		{
			string subject = obj.GetSubject();
			if (subject.Length > 0 && subject != "*")
				return subject;
			try { return obj.GetCertificate().Subject; } catch (AmqpException) { return subject; }
		}
	}
}
