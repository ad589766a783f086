using System;

namespace Iot.Messaging {
	/// <summary>
	/// The library's exception, on every protocol: an error code and its description. -1 is the
	/// code when none is given.
	/// </summary>
	internal class AmqpException : Exception {
		private readonly int code;
		private readonly string description;

		public AmqpException(int code, string description) : this(null, code, description) {
		}

		public AmqpException(Exception inner, int code, string description) : base(description, inner) {
			this.code = code;
			this.description = description == null ? "" : description;
		}

		/// <summary>Wraps inner; an AmqpException keeps its code and description.</summary>
		public AmqpException(Exception inner) : this(inner, inner is AmqpException ? ((AmqpException)inner).code : -1, GetMessageText(inner)) {
		}

		public AmqpException(string description) : this(null, -1, description) {
		}

		public int GetCode() {
			return code;
		}

		public string GetDescription() {
			return description;
		}

		/// <summary>The message text of any exception ("" for null).</summary>
		public static string GetMessageText(Exception ex) {
			if (ex == null) return "";
			return ex is AmqpException ? ((AmqpException)ex).description : ex.Message;
		}
	}
}
