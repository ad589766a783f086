using System;
using System.Text;

namespace Iot.Messaging {
	/// <summary>
	/// Builds the SASL PLAIN initial response, authzid NUL user NUL password. Mode 8 gives it as
	/// hex text of the UTF-8 bytes (the AMQP 0-9-1 long string sends hex text as binary);
	/// otherwise it is the plain text.
	/// </summary>
	internal class SaslResponder {
		private int mode;

		/// <summary>Selects the output form: 8 = hex text.</summary>
		public void SetMode(int mode) {
			this.mode = mode;
		}

		public string GetResponse(string user, string password, string authorizationIdentity) {
			string response = authorizationIdentity + "\0" + user + "\0" + password;
			if (mode != 8) return response;
			return BitConverter.ToString(Encoding.UTF8.GetBytes(response)).Replace("-", "");
		}
	}
}
