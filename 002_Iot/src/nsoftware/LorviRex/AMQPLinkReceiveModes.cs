namespace nsoftware.LorviRex {
	/// <summary>
	/// The receive mode of a link (see AmqpReceiveModes).
	/// </summary>
	public enum AMQPLinkReceiveModes {
		lrmAutomatic = 0,
		lrmSyncGet = 1
	}
}
