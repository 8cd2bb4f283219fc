namespace ZenlaTec.iOS;

internal static partial class GeneratedAotObjectRegistryRegistration
{
	/// <summary>Registers this build's object registry with the engine, under the identity the content import binds to.</summary>
	internal static void RegisterAll() => ObjectCreator.RegisterAotRegistry(AotRegistryIdentity);
}
