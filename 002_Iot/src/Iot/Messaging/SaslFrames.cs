/*
 * SASL mechanism list, init and outcome frames. Only SaslInit sets a descriptor and type code. The
 * mechanisms and outcome classes only read their fields, exposing the server mechanism names and
 * the outcome code.
 */
using System;
using System.Security.Cryptography;

namespace Iot.Messaging {
	/// <summary>
	/// SASLMechanisms
	/// </summary>
	internal sealed class SaslMechanisms: AmqpData {
		public String[] GetSaslServerMechanisms() {
			return StringArrayOr(GetItem(0));
		}

		public SaslMechanisms() : base() {
		}
	}

	/// <summary>
	/// SASLInit
	/// </summary>
	internal sealed class SaslInit: AmqpData {
		public SaslInit() : base() {
			SetDescriptor(AmqpData.CreateULong(65L));
			SetTypeCode(192);
		}

		public void SetMechanism(String mechanism) {
			SetItem(AmqpData.CreateSymbol(mechanism), 0);
		}

		public void SetInitialResponse(byte[] initialResponse) {
			SetItem(AmqpData.CreateBinary(initialResponse), 1);
		}

		public void SetHostname(String hostName) {
			SetItem(AmqpData.CreateString(hostName), 2);
		}
	}

	/// <summary>
	///  SASLOutcome
	/// </summary>
	internal sealed class SaslOutcome: AmqpData {
		public SaslOutcome() : base() {
		}

		/// <summary>
		/// Example: a value of 5, or a negative one, throws AmqpException 600; values 0 through 4
		/// are returned unchanged.
		/// </summary>
		public int GetSaslCode() {
			int outcome = UByteOr(GetItem(0));

			if (outcome < 0 || outcome > 4)
				throw new AmqpException(600, "Invalid SASL Code.");

			return outcome;
		}
	}
}
