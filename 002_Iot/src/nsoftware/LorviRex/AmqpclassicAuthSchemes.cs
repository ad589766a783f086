namespace nsoftware.LorviRex {
	/// <summary>The SASL mechanism Amqpclassic uses to log in.</summary>
	public enum AmqpclassicAuthSchemes {
		smNone = 0,
		smAnonymous = 1,
		smPlain = 2
	}
}
