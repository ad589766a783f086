namespace nsoftware.LorviRex
{
	/// <summary>
	/// The kinds of proxy a component can connect through.
	/// </summary>
	public enum FirewallTypes
	{
		fwNone = 0,
		fwTunnel = 1,
		fwSOCKS4 = 2,
		fwSOCKS5 = 3
	}
}
