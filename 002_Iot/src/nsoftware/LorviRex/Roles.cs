namespace nsoftware.LorviRex {
	/// <summary>
	/// The role of a link.
	/// </summary>
	public enum Roles {
		lrSender = 0,
		lrReceiver = 1
	}
}
