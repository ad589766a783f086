using System;
using Iot.Messaging;

namespace nsoftware.LorviRex {
	/// <summary>The exception the components throw: an error code and its description (Message).</summary>
	public class LorviRexException : Exception {
		private readonly int code;

		internal LorviRexException(AmqpException ex) : base(ex.GetDescription(), ex) {
			code = ex.GetCode();
		}

		/// <summary>The error code.</summary>
		public int Code {
			get { return code; }
		}
	}
}
