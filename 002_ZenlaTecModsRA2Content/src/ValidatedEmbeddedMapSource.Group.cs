namespace ZenlaTec.Mods.RA2.Content;

public sealed partial class ValidatedEmbeddedMapSource
{
	/// <summary>The content group whose archives held the map.</summary>
	public RetailContentGroup Group { get; internal init; }
}
