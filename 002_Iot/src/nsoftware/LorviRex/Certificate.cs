using Iot.Messaging;

namespace nsoftware.LorviRex
{
	/// <summary>
	/// A certificate as the components' SSL properties take and return it.
	/// </summary>
	public class Certificate
	{
		private CertificateHandle obj;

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
			string subject = obj.fC();
			if (subject.Length > 0 && subject != "*")
				return subject;
			try { return obj.GetCertificate().Subject; } catch (AmqpException) { return subject; }
		}
	}
}
