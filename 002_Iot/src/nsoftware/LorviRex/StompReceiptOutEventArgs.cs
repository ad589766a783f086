using System;

namespace nsoftware.LorviRex {
	/// <summary>The argument class for the STOMP ReceiptOut event.</summary>
	public class StompReceiptOutEventArgs : EventArgs {
		internal string Charset = null;

		/// <summary>
		/// The receipt id requested in the frame just sent.
		/// </summary>
		public string ReceiptId {
			get { return _ReceiptId; }
		}
		internal string _ReceiptId = null;
	}
}
