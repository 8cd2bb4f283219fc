// Stand-in for the engine's virtual file system and its bounded package-reading ("envelope") API:
// only the types and members the RA2 content import (002) calls.
using System.Collections.Immutable;

namespace ZenlaTec.FileSystem
{
	public partial interface IReadOnlyPackage : IDisposable
	{
		string Name { get; }
		IEnumerable<string> Contents { get; }
		Stream? GetStream(string filename);
		bool Contains(string filename);
		IReadOnlyPackage? OpenPackage(string filename, FileSystem context);
	}

	public partial interface IReadWritePackage : IReadOnlyPackage { }

	public partial interface IPackageLoader
	{
		bool TryParsePackage(Stream s, string filename, FileSystem context, out IReadOnlyPackage? package);
	}

	public partial class FileSystem
	{
		readonly IPackageLoader[] packageLoaders;

		public string Name { get; }
		public IReadOnlyDictionary<string, Manifest> Manifests { get; }

		public FileSystem(string name, IReadOnlyDictionary<string, Manifest> manifests, params IPackageLoader[] packageLoaders)
		{
			Name = name;
			Manifests = manifests;
			this.packageLoaders = packageLoaders;
		}

		/// <summary>The first loader that accepts the stream owns it from then on; MIX packages are read within the context's limits.</summary>
		public bool TryParsePackage(Stream stream, string filename, PackageReadContext readContext, out IReadOnlyPackage? package)
		{
			foreach (var loader in packageLoaders)
				if (loader is Mods.Cnc.FileSystem.MixLoader mix
					? mix.TryParsePackage(stream, filename, this, readContext, out package)
					: loader.TryParsePackage(stream, filename, this, out package))
					return true;
			package = null;
			return false;
		}
	}

	public enum PackageEnvelopeFailure { MalformedEnvelope, EntryCountExceeded, DepthExceeded, SizeExceeded, TimedOut }

	public partial class PackageEnvelopeException : Exception
	{
		public PackageEnvelopeFailure Failure { get; }
		public PackageEnvelopeException(PackageEnvelopeFailure failure, string message)
			: base(message) => Failure = failure;
	}

	public partial interface IPackageReadDeadline
	{
		/// <summary>Throws TimeoutException once the deadline has passed.</summary>
		void ThrowIfExpired();
	}

	public sealed partial record ZipEnvelopeLimits(int MaximumEntries, int MaximumDepth, int MaximumNestedArchives,
		long MaximumEntryBytes, long MaximumUncompressedBytes, long MaximumArchiveBytes, int MaximumCompressionRatio);
	public sealed partial record PngReadLimits(int MaximumDimension, long MaximumPixels, long MaximumDecodedBytes,
		int MaximumChunks, long MaximumChunkBytes, int MaximumCompressionRatio);
	public sealed partial record YamlEnvelopeLimits(long MaximumBytes, int MaximumNodes, int MaximumDepth,
		int MaximumLineBytes, int MaximumKeyBytes);
	public sealed partial record MixEnvelopeLimits(int MaximumDepth, int MaximumEntriesPerPackage,
		int MaximumEntriesAggregate, long MaximumIndexBytes, long MaximumLocalDatabaseBytes, int MaximumLocalDatabaseNames,
		long MaximumEntryBytes, long MaximumAddressedBytes);
	public sealed partial record IdxBagEnvelopeLimits(long MaximumIndexBytes, int MaximumEntries, int MaximumNameBytes,
		long MaximumBagBytes, long MaximumEntryBytes);

	public sealed partial class PackageEnvelopePolicy
	{
		public ZipEnvelopeLimits Zip { get; }
		public PngReadLimits Png { get; }
		public YamlEnvelopeLimits Yaml { get; }
		public MixEnvelopeLimits Mix { get; }
		public IdxBagEnvelopeLimits Audio { get; }

		public PackageEnvelopePolicy(ZipEnvelopeLimits zip, PngReadLimits png, YamlEnvelopeLimits yaml,
			MixEnvelopeLimits mix, IdxBagEnvelopeLimits audio)
		{
			Zip = zip ?? throw new ArgumentNullException(nameof(zip));
			Png = png ?? throw new ArgumentNullException(nameof(png));
			Yaml = yaml ?? throw new ArgumentNullException(nameof(yaml));
			Mix = mix ?? throw new ArgumentNullException(nameof(mix));
			Audio = audio ?? throw new ArgumentNullException(nameof(audio));
		}
	}

	/// <summary>
	/// One bounded read of a package graph: cancellation, a deadline, and running totals of the entries
	/// and bytes that every package parsed under it addresses.
	/// </summary>
	public sealed partial class PackageReadContext
	{
		readonly object sync = new();
		long entries;
		long addressedBytes;

		public CancellationToken CancellationToken { get; }
		public IPackageReadDeadline? Deadline { get; }
		public int MaximumDepth { get; }
		public long MaximumEntriesAggregate { get; }
		public long MaximumAddressedBytes { get; }
		public PackageEnvelopePolicy Policy { get; }

		public PackageReadContext(CancellationToken cancellationToken, IPackageReadDeadline? deadline, int maximumDepth,
			long maximumEntriesAggregate, long maximumAddressedBytes, PackageEnvelopePolicy policy)
		{
			CancellationToken = cancellationToken;
			Deadline = deadline;
			MaximumDepth = maximumDepth;
			MaximumEntriesAggregate = maximumEntriesAggregate;
			MaximumAddressedBytes = maximumAddressedBytes;
			Policy = policy ?? throw new ArgumentNullException(nameof(policy));
		}

		public void ThrowIfCancelledOrExpired()
		{
			CancellationToken.ThrowIfCancellationRequested();
			Deadline?.ThrowIfExpired();
		}

		/// <summary>Counts one parsed package's index against the aggregate limits.</summary>
		public void Account(int entryCount, long bytes)
		{
			lock (sync)
			{
				entries += entryCount;
				addressedBytes += bytes;
				if (entries > MaximumEntriesAggregate)
					throw new PackageEnvelopeException(PackageEnvelopeFailure.EntryCountExceeded, "Too many package entries.");
				if (addressedBytes > MaximumAddressedBytes)
					throw new PackageEnvelopeException(PackageEnvelopeFailure.SizeExceeded, "Too many addressed bytes.");
			}
		}
	}
}
