using ZenlaTec.FileSystem;
using ZenlaTec.Mods.RA2.Content;

namespace ZenlaTec.iOS;

/// <summary>
/// The engine's "ContentInstallerFileSystem" on iOS: mounts the archives of the active imported generation
/// (support folder, Engine.SupportDir), each read through the store's hash-checked reads.
/// </summary>
public sealed class IosContentFileSystemLoader : IFileSystemLoader
{
	RetailActiveGenerationSnapshot? mounted;

	public void Mount(ZenlaTec.FileSystem.FileSystem fileSystem, IReadOnlyList<IPackageLoader> packageLoaders)
	{
		using (var active = IosContentImportCoordinator.OpenActiveGeneration(Platform.SupportDir))
		{
			if (active.Readiness is not { BaseReady: true } || !active.HasActiveSnapshot)
				throw new InvalidOperationException($"No playable imported content ({active.Disposition}).");
			// The snapshot keeps the generation's files open for the packages read from them.
			mounted = active.TakeActiveSnapshot();
		}

		foreach (var artifact in mounted.Catalog.Artifacts.Where(a => a.Group != RetailContentGroup.Maps))
		{
			var stream = mounted.OpenVerifiedRead(artifact);
			var package = packageLoaders.Select(loader => loader.TryParsePackage(stream, artifact.LogicalName, fileSystem, out var parsed) ? parsed : null)
				.FirstOrDefault(parsed => parsed != null) ?? throw new InvalidDataException($"No package format reads {artifact.LogicalName}.");
			fileSystem.Mount(package, artifact.LogicalName);
		}
	}
}
