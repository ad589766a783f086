using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP ReceiptIn event.</summary>
	public class StompReceiptInEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The id of the receipt the server sent.
		/// </summary>
		public string ReceiptId {
			get { return _ReceiptId; }
		}
		internal string _ReceiptId = null;
	}
}
