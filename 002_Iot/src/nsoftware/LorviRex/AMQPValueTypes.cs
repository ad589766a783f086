namespace nsoftware.LorviRex {
	/// <summary>
	/// The AMQP type of a message's value.
	/// </summary>
	public enum AMQPValueTypes {
		mvtNull = 0,
		mvtBoolean = 1,
		mvtUbyte = 2,
		mvtUshort = 3,
		mvtUint = 4,
		mvtUlong = 5,
		mvtByte = 6,
		mvtShort = 7,
		mvtInt = 8,
		mvtLong = 9,
		mvtFloat = 10,
		mvtDouble = 11,
		mvtDecimal = 12,
		mvtChar = 13,
		mvtTimestamp = 14,
		mvtUuid = 15,
		mvtBinary = 16,
		mvtString = 17,
		mvtSymbol = 18,
		/// <summary>Any other value (list, map, array, described), as JSON text.</summary>
		mvtJSON = 19
	}
}
