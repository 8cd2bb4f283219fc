// Stand-in for iOS UniformTypeIdentifiers: the type identifiers the document picker is asked for.
namespace UniformTypeIdentifiers;

public sealed class UTType
{
	internal UTType(string identifier) => Identifier = identifier;
	public string Identifier { get; }
}

public static class UTTypes
{
	public static UTType Folder { get; } = new("public.folder");
}
