using System.Security.Cryptography;
using System.Text;
using ZenlaTec.Mods.RA2.Content;

namespace ZenlaTec.iOS;

/// <summary>The coordinator's side of the generation store: what is imported, and the import itself.</summary>
public sealed partial class IosContentImportCoordinator
{
	const int MapFormatVersion = 1;
	static readonly RetailContentStatus NothingImported = new(ContentState.Missing, ContentState.Missing, ContentState.Missing, ContentState.Missing);

	/// <summary>The generation store of imported retail content in the support folder.</summary>
	internal static string StoreRoot(string supportPath) => Path.Combine(Path.GetFullPath(supportPath), "Content", "ra2");

	/// <summary>The active generation of the support folder's store, every artifact re-hashed.</summary>
	internal static RetailActiveOpenResult OpenActiveGeneration(string supportPath)
	{
		var root = StoreRoot(supportPath);
		Directory.CreateDirectory(root);
		var store = RetailGenerationStore.Open(root, RetailOwnerOnlyStoragePolicy.Instance, RetailOwnerOnlyStoragePolicy.Instance);
		if (!store.Succeeded)
			throw new IOException($"The content store cannot be opened: {store.Failure!.Code}");
		using (store.Value)
		{
			var opened = store.Value.OpenActive();
			return opened.Succeeded ? opened.Value : throw new IOException($"The imported content cannot be read: {opened.Failure!.Code}");
		}
	}

	/// <summary>The active generation's files and readiness; none when nothing was published.</summary>
	static ImportedContent CheckImportedContent(string supportPath)
	{
		using var active = OpenActiveGeneration(supportPath);
		if (active.Disposition == RetailActiveOpenDisposition.Missing || active.Readiness is null)
			return ImportedContent.None with { Status = NothingImported };
		using var snapshot = active.HasActiveSnapshot ? active.TakeActiveSnapshot() : null;
		var files = snapshot?.Catalog.Artifacts.Where(a => a.Group != RetailContentGroup.Maps).Select(a => a.LogicalName).ToHashSet() ?? [];
		return new ImportedContent(files, RetailContentStatus.FromReadiness(active.Readiness), active.Readiness.BaseReady);
	}

	/// <summary>Discovery, archive validation, profile choice and publication of the picked folder (on a worker thread).</summary>
	RetailImportResult Import(IReadOnlyList<string> paths) =>
		new RetailContentImporter(StoreRoot(supportPath), ContractFor).ImportAsync(paths, CancellationToken.None).GetAwaiter().GetResult();

	/// <summary>A published import brings the new active content; anything else is an error to show.</summary>
	(ImportedContent? Content, RetailImportError? Error) Outcome(RetailImportResult result) =>
		result.Published ? (CheckImportedContent(supportPath), null) : (null, result.Error ?? RetailImportError.Generic);

	/// <summary>
	/// The runtime contract an import is bound to: this build's identity (its managed images and AOT object
	/// registry, read by IosRuntimeBuildIdentityProvider) and the bundle's RA2 manifest, for the chosen profile.
	/// </summary>
	RetailOperationResult<Ra2RuntimeContract> ContractFor(Ra2RuntimeProfileId profile)
	{
		using var identityProvider = new IosRuntimeBuildIdentityProvider(new IosRuntimeManagedImageSource(bundlePath),
			GeneratedAotObjectRegistryRegistration.AotRegistryIdentity);
		var clock = RetailStopwatchClock.Instance;
		var identity = identityProvider.Capture(RetailValidationDeadline.Start(clock, TimeSpan.FromMinutes(1)), clock, CancellationToken.None);
		if (!identity.Succeeded)
			return RetailOperationResult<Ra2RuntimeContract>.Failed(identity.Failure!);
		var framing = new StringBuilder($"{profile}\n{identity.Value.AotRegistryIdentity}\n");
		foreach (var image in identity.Value.ManagedImages)
			framing.Append($"{image.BundleFilename}\t{image.Sha256}\t{image.ModuleMvid:N}\n");
		var manifest = File.ReadAllBytes(Path.Combine(bundlePath, "mods", "ra2", "mod.yaml"));
		var digest = SHA256.HashData([.. Encoding.UTF8.GetBytes(framing.ToString()), .. SHA256.HashData(manifest)]);
		return RetailOperationResult<Ra2RuntimeContract>.Success(new Ra2RuntimeContract(profile,
			Convert.ToHexString(digest).ToLowerInvariant(), RetailFilenameCatalog.V1.DigestSha256, MapFormatVersion));
	}
}
