// Stand-in for the engine's mod manifest and mod data: only the members the RA2 content import (002) calls.
using System.Collections.Immutable;

namespace ZenlaTec
{
	/// <summary>A mod id and the entry manifest a trusted launch selects.</summary>
	public sealed partial record TrustedManifestSelection(string ModId, string EntryName);

	public partial class Manifest
	{
		public string EntryName { get; }
		public ImmutableArray<string> IncludedFiles { get; }
		public ImmutableArray<string> RuntimeContractCultures { get; }
		public ImmutableArray<string> RuntimeContractFiles { get; }
		public string[] MapCompatibility { get; }

		public Manifest(string id, string entryName, ImmutableArray<string> includedFiles,
			ImmutableArray<string> runtimeContractCultures, ImmutableArray<string> runtimeContractFiles, string[] mapCompatibility)
		{
			Id = id;
			EntryName = entryName;
			IncludedFiles = includedFiles;
			RuntimeContractCultures = runtimeContractCultures;
			RuntimeContractFiles = runtimeContractFiles;
			MapCompatibility = mapCompatibility;
		}
	}

	public partial class ModData
	{
		public TrustedManifestSelection Selection { get; init; }
	}

	/// <summary>Mod data loaded before a game starts; ownership moves once, and the last owner disposes it.</summary>
	public sealed partial class PreGameModDataScope : IDisposable
	{
		ModData? modData;

		public ModData ModData => modData ?? throw new ObjectDisposedException(nameof(PreGameModDataScope));

		public PreGameModDataScope(ModData modData) => this.modData = modData ?? throw new ArgumentNullException(nameof(modData));

		public PreGameModDataScope TakeOwnership() =>
			new(Interlocked.Exchange(ref modData, null) ?? throw new InvalidOperationException("The mod data scope was already taken."));

		public void Dispose() => (Interlocked.Exchange(ref modData, null) as IDisposable)?.Dispose();
	}
}
