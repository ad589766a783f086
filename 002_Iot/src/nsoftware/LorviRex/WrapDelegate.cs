namespace nsoftware.LorviRex {
	/// <summary>Turns a native list item into its public wrapper.</summary>
	public delegate object WrapDelegate(object o);
}
