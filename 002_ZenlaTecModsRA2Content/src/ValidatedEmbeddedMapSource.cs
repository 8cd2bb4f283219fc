/*
 * Exposes one validated MIX entry as a map source that can be opened for reading until it is
 * disposed. The constructor takes ownership of the entry source and checks the name, length and
 * lowercase digest. If any check fails, it disposes the source and rethrows.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Cnc.FileSystem;
using ZenlaTec.Mods.Common.FileSystem;

namespace ZenlaTec.Mods.RA2.Content;

public sealed partial class ValidatedEmbeddedMapSource : IRa2MapSourceHandle, IDisposable
{
	private ValidatedMixEntrySource? source;

	public string SafeName { get; }
	public long Length { get; }
	public string SourceSha256 { get; }

	internal ValidatedEmbeddedMapSource(string safeName, long length, string sourceSha256,
		ValidatedMixEntrySource ownedSource)
	{
		if (ownedSource is null)
			throw new ArgumentNullException(nameof(ownedSource));
		try
		{
			RetailSafeBasename.Validate(safeName, nameof(safeName), false);
			// The length must be non-negative and equal to the owned source's own length.
			if (length < 0 || length != ownedSource.Length)
				throw new ArgumentOutOfRangeException(nameof(length));
			if (sourceSha256 is null || sourceSha256.Length != 64 || sourceSha256.Any(
				character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
			{
				throw new ArgumentException("The map source digest is invalid.",
					nameof(sourceSha256));
			}

			SafeName = safeName;
			Length = length;
			SourceSha256 = sourceSha256;
			source = ownedSource;
		}
		catch
		{
			RetailOwnershipCleanup.Dispose(ownedSource);
			throw;
		}
	}

	/// <summary>
	/// The volatile read sees a concurrent Dispose; after Dispose, opening throws
	/// ObjectDisposedException.
	/// </summary>
	public Stream OpenRead() =>
		(Volatile.Read(ref source) ?? throw new ObjectDisposedException(this.GetType().Name))
		.OpenRead();

	public Stream OpenVerifiedRead() => OpenRead();

	public void Dispose()
	{
		RetailOwnershipCleanup.Dispose(Interlocked.Exchange(ref source, null));
		GC.SuppressFinalize(this);
	}
}
