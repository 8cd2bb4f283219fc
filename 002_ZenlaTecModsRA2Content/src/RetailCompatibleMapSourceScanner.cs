/*
 * Collects the distinct map files found inside a fixed list of retail MIX archives under an
 * imported content root. Each archive that exists is opened, and nested .mix entries are searched
 * recursively. Every .map, .mpr or .yrm entry is read fully into memory and keyed by its lowercase
 * SHA-256. Content already seen is skipped, and scanning stops at 256 maps, a nesting depth of 8,
 * 32 MiB per map or 2 GiB in total. Read and format errors for one root archive are logged to
 * stderr and that root is skipped, while cancellation and other exceptions propagate.
 */
namespace ZenlaTec.Mods.RA2.Content;

using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;

using ZenlaTec.FileSystem;

using IOFile = System.IO.File;
using MixFile = ZenlaTec.Mods.Cnc.FileSystem.MixLoader.MixFile;

public sealed class RetailCompatibleMapSourceScanner
{
	/// <summary>
	/// Roots are visited in this order. Since duplicates are skipped, identical content keeps the
	/// name and archive from the first root in which it is found.
	/// </summary>
	private static readonly string[] RetailRoots =
	[
		"multimd.mix", "multi.mix", "mapsmd03.mix", "maps01.mix", "maps02.mix", "ra2md.mix", "ra2.mix",
		"langmd.mix", "language.mix", "thememd.mix", "theme.mix"
	];
	private static readonly HashSet<string> MapExtensions = new(StringComparer.OrdinalIgnoreCase)
	{
		".map", ".mpr", ".yrm"
	};

	public ImmutableArray<IRa2MapSourceHandle> Scan(string importedRoot, string globalDatabasePath,
		CancellationToken cancellationToken)
	{
		if (string.IsNullOrEmpty(importedRoot))
			throw new ArgumentException("The imported content root is required.", nameof(importedRoot));
		var globalNames = LoadGlobalNames(globalDatabasePath);
		var maps = ImmutableArray.CreateBuilder<IRa2MapSourceHandle>();
		var digests = new HashSet<string>(StringComparer.Ordinal);
		long aggregateBytes = 0;
		foreach (var root in RetailRoots)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var path = Path.Combine(importedRoot, root);
			if (!IOFile.Exists(path))
				continue;
			try
			{
				Stream? stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
					FileOptions.SequentialScan);
				MixFile? mix = null;
				try
				{
					mix = new MixFile(stream, root, globalNames);
					// Once MixFile construction succeeds, the local is cleared so the finally
					// disposes the raw stream only when construction threw. Afterwards only the
					// MixFile is disposed here.
					stream = null;
					ScanPackage(mix, globalNames, 0, maps, digests, ref aggregateBytes, cancellationToken);
				}
				finally
				{
					mix?.Dispose();
					stream?.Dispose();
				}
			}
			catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException
				or EndOfStreamException or OverflowException or IndexOutOfRangeException)
			{
				Console.Error.WriteLine("Could not scan " + root + " for maps: " + exception.GetType().Name);
			}
		}
		return maps.ToImmutable();
	}

	private static void ScanPackage(
		IReadOnlyPackage package,
		string[] globalNames,
		int depth,
		ImmutableArray<IRa2MapSourceHandle>.Builder maps,
		HashSet<string> digests,
		ref long aggregateBytes,
		CancellationToken cancellationToken)
	{
		// The root archive is depth 0, so up to eight levels of nested archives are entered.
		if (depth > 8 || maps.Count >= 256)
			return;
		// Entries are walked in ordinal order so the result and the first name kept for duplicate
		// content do not depend on archive ordering.
		foreach (var name in package.Contents.OrderBy(static name => name, StringComparer.Ordinal))
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (maps.Count >= 256)
				return;
			var extension = Path.GetExtension(name);
			if (MapExtensions.Contains(extension))
			{
				using var stream = package.GetStream(name);
				if (stream is null || !stream.CanRead || !stream.CanSeek || stream.Length is <= 0 or > 32L * 1024L * 1024L)
					continue;
				var actualLength = checked(aggregateBytes + stream.Length);
				// Exceeding the 2 GiB total ends only this package's loop; a parent package
				// continues with its next entries. Only newly added maps count toward the total.
				if (actualLength > 2147483648L)
					return;
				var content = ReadExactly(stream, checked((int)stream.Length));
				// 64 lowercase hex characters. Identical bytes under different names produce one
				// entry.
				var digest = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
				if (digests.Add(digest))
				{
					maps.Add(new MemoryMapSource(name, content, digest));
					aggregateBytes = actualLength;
				}
			}
			else if (extension.Equals(".mix", StringComparison.OrdinalIgnoreCase))
			{
				using var stream = package.GetStream(name);
				if (stream is null || !stream.CanRead || !stream.CanSeek)
					continue;
				using var child = new MixFile(stream, name, globalNames);
				ScanPackage(child, globalNames, depth + 1, maps, digests, ref aggregateBytes, cancellationToken);
			}
		}
	}

	/// <summary>
	/// Loops because Read may return fewer bytes than requested. A zero read before the buffer is
	/// full throws EndOfStreamException, which fails the current root archive.
	/// </summary>
	private static byte[] ReadExactly(Stream stream, int length)
	{
		var buffer = new byte[length];
		var offset = 0;
		while (offset < buffer.Length)
		{
			var read = stream.Read(buffer, offset, buffer.Length - offset);
			if (read == 0)
				throw new EndOfStreamException();
			offset += read;
		}
		return buffer;
	}

	private static string[] LoadGlobalNames(string? path)
	{
		// Without a database file, MixFile receives an empty name list.
		if (string.IsNullOrEmpty(path) || !IOFile.Exists(path))
			return [];
		using var file = new ZenlaTec.Mods.Cnc.FileFormats.XccGlobalDatabase(IOFile.OpenRead(path));
		return file.Entries;
	}

	private sealed class MemoryMapSource : IRa2MapSourceHandle
	{
		private byte[]? bytes;

		public MemoryMapSource(string safeName, byte[] bytes, string sha256)
		{
			RetailSafeBasename.Validate(safeName, nameof(safeName), false);
			SafeName = safeName;
			this.bytes = bytes;
			SourceSha256 = sha256;
		}

		public string SafeName { get; }
		/// <summary>
		/// Returns 0 once disposed.
		/// </summary>
		public long Length => bytes?.Length ?? 0;
		public string SourceSha256 { get; }
		// Disposal is atomic, but an already-created verified read view may keep its own byte reference.
		public Stream OpenVerifiedRead()
		{
			var current = Volatile.Read(ref bytes) ?? throw new ObjectDisposedException(nameof(MemoryMapSource));
			// Wraps the same array read-only, without copying it.
			return new MemoryStream(current, writable: false);
		}

		public void Dispose() => Interlocked.Exchange(ref bytes, null);
	}
}
