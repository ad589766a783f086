namespace nsoftware.LorviRex {
	/// <summary>
	/// The mode new receiver links are created with.
	/// </summary>
	public enum AmqpReceiveModes {
		/// <summary>Messages are pushed to OnMessageIn as they arrive.</summary>
		rmAutomatic = 0,
		/// <summary>Messages are fetched one at a time with FetchMessage.</summary>
		rmSyncGet = 1
	}
}
