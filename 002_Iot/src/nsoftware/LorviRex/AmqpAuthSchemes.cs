namespace nsoftware.LorviRex {
	/// <summary>
	/// The SASL scheme the Amqp component authenticates with; the values are the connection's SASL modes.
	/// </summary>
	public enum AmqpAuthSchemes {
		/// <summary>No SASL layer: the plain AMQP header is sent.</summary>
		asNone = 0,
		/// <summary>SASL ANONYMOUS.</summary>
		asSASLAnonymous = 1,
		/// <summary>SASL PLAIN with User and Password.</summary>
		asSASLPlain = 2
	}
}
