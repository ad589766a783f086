namespace nsoftware.LorviRex {
	/// <summary>What a designer asks of a wrapped object: the properties to show and whether to serialize it.</summary>
	public interface IDescriptiveObject {
		string[] GetDescriptiveProps();
		bool GetShouldSerialize();
	}
}
