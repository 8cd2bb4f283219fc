/*
 * Reads, writes and inspects files inside the import store through Unix descriptors, opening each
 * path's parent chain as pinned directories and then the final name relative to that parent. Every
 * public-facing method first requires a live typed lease, a token of the right kind and descriptor
 * mode, and turns I/O failures into a typed failure result instead of throwing. Each method closes
 * the parent descriptor it opened, except where ownership passes to the returned object
 * (OpenDirectoryRoot, PinDirectory). Reset markers are fixed 36-byte records beside the root.
 * Artifact writes hash while copying and unlink the new file unless it was fully written and
 * flushed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ZenlaTec.Mods.RA2.Content;

/// <summary>
/// Named points along one durable write, from creating the temporary file through publishing,
/// applying policy and syncing the directory.
/// </summary>
internal enum RetailDurableWriteCheckpoint
{
	AfterTemporaryCreated, AfterPayloadFlushed, AfterTemporaryPolicyApplied, BeforePublish, AfterPublish,
	AfterPublishedPolicyApplied, BeforeDirectorySync, AfterDirectorySync
}

/// <summary>
/// Crash points that RetailImportFaultInjection.Hit reports during quarantine and reset.
/// </summary>
internal enum RetailImportFailpoint
{
	QuarantineEntryRenamed, QuarantinePurgeStarted, ResetPreparedMarkerFlushed, ResetRootRenameFlushed,
	ResetRenamedMarkerFlushed, ResetQuarantinePurgeStarted, ResetInnerLockUnlinked, ResetTransactionMarkerCleared
}

/// <summary>
/// Outcome of InspectUnixPayload: Unsafe when the file can't be opened or isn't the expected
/// single-linked node, Modified when length or bytes differ.
/// </summary>
internal enum RetailPayloadInspection { Expected, Modified, Unsafe }

internal enum RetailImportInspectionDisposition { Missing, File, Directory, Invalid, Failed }

internal enum RetailImportDirectoryEntryKind { File, Directory }

/// <summary>Applies the app's file-protection policy to a stored path and confirms it.</summary>
public interface IRetailStoragePolicy
{
	RetailOperationResult ApplyAndVerify(string path, bool recursive);
}

/// <summary>Makes a directory's entries durable by path.</summary>
public interface IRetailDirectoryDurability
{
	RetailOperationResult Sync(string directoryPath);
}

/// <summary>The plain policy of a Unix app container: owner-only modes are set at creation, so nothing more is applied.</summary>
public sealed class RetailOwnerOnlyStoragePolicy : IRetailStoragePolicy, IRetailDirectoryDurability
{
	public static RetailOwnerOnlyStoragePolicy Instance { get; } = new();

	/// <summary>
	/// Only confirms that a file or directory exists at the path; recursive is not consulted, and a
	/// missing path yields the typed I/O failure.
	/// </summary>
	public RetailOperationResult ApplyAndVerify(string path, bool recursive) =>
		File.Exists(path) || Directory.Exists(path) ? RetailOperationResult.Success()
			: RetailOperationResult.Failed(RetailImportDurableFileSystem.TypedIoFailure());

	public RetailOperationResult Sync(string directoryPath)
	{
		// Without a known Unix layout there is nothing to open, so the call succeeds without
		// syncing.
		if (!IosRuntimeUnixNative.TryGetCurrentLayout(out var layout))
			return RetailOperationResult.Success();
		var descriptor = IosRuntimeUnixNative.Open(directoryPath, layout.DirectoryFlags, 0);
		if (descriptor < 0)
			return RetailOperationResult.Failed(RetailImportDurableFileSystem.TypedIoFailure());
		// The directory descriptor is closed in finally whether the sync returns 0 or fails.
		try
		{
			return RetailDurableUnixNative.Sync(descriptor) == 0 ? RetailOperationResult.Success()
				: RetailOperationResult.Failed(RetailImportDurableFileSystem.TypedIoFailure());
		}
		finally
		{
			IosRuntimeUnixNative.Close(descriptor);
		}
	}
}

/// <summary>Test hook at named crash points of quarantine and reset; the program passes <see cref="None"/>.</summary>
internal sealed class RetailImportFaultInjection
{
	/// <summary>
	/// Null for None, so Hit does nothing in the program.
	/// </summary>
	readonly Action<RetailImportFailpoint>? hit;

	internal static RetailImportFaultInjection None { get; } = new(null);

	internal RetailImportFaultInjection(Action<RetailImportFailpoint>? hit) => this.hit = hit;

	internal void Hit(RetailImportFailpoint failpoint) => hit?.Invoke(failpoint);
}

/// <summary>A path inside the store; when pinned it owns its parent and entry descriptors until taken.</summary>
internal sealed class RetailImportDirectoryEntry : IDisposable
{
	/// <summary>
	/// -1 means no descriptor is held; a value of 0 or more is owned by this entry until taken or
	/// disposed.
	/// </summary>
	int parentDescriptor;
	int entryDescriptor;

	internal RetailImportPaths.V1PathToken Path { get; }
	internal RetailImportDirectoryEntryKind Kind { get; }

	internal RetailImportDirectoryEntry(RetailImportPaths.V1PathToken path, RetailImportDirectoryEntryKind kind,
		int parentDescriptor = -1, int entryDescriptor = -1)
	{
		Path = path ?? throw new ArgumentNullException(nameof(path));
		Kind = kind;
		this.parentDescriptor = parentDescriptor;
		this.entryDescriptor = entryDescriptor;
	}

	/// <summary>
	/// Hands both descriptors to the caller only for a directory entry holding both; in every other
	/// case it closes whatever it held and returns -1 for both.
	/// </summary>
	internal bool TryTakePinnedDirectory(out RetailImportPaths.V1PathToken path, out int parent, out int entry)
	{
		path = Path;
		// Interlocked.Exchange empties each field as it reads it, so a descriptor is given out or
		// closed at most once even if Dispose runs concurrently.
		parent = Interlocked.Exchange(ref parentDescriptor, -1);
		entry = Interlocked.Exchange(ref entryDescriptor, -1);
		if (Kind == RetailImportDirectoryEntryKind.Directory && parent >= 0 && entry >= 0)
			return true;
		if (parent >= 0)
			IosRuntimeUnixNative.Close(parent);
		if (entry >= 0)
			IosRuntimeUnixNative.Close(entry);
		// On failure the caller must not see descriptors that were just closed.
		parent = entry = -1;
		return false;
	}

	/// <summary>
	/// Closes any descriptors not taken; after a successful take it finds -1 in both fields and
	/// does nothing.
	/// </summary>
	public void Dispose() => TryTakePinnedDirectory(out _, out _, out _);
}

internal sealed class RetailImportInspectionResult : IDisposable
{
	internal RetailImportInspectionDisposition Disposition { get; }
	internal RetailImportDirectoryEntry? Entry { get; }
	internal RetailImportFailure? Failure { get; }

	internal RetailImportInspectionResult(RetailImportInspectionDisposition disposition, RetailImportDirectoryEntry? entry,
		RetailImportFailure? failure)
	{
		Disposition = disposition;
		Entry = entry;
		Failure = failure;
	}

	/// <summary>
	/// Releases descriptors pinned by the entry unless a caller already took them.
	/// </summary>
	public void Dispose() => Entry?.Dispose();
}

/// <summary>A generation directory seen to exist under a live lease.</summary>
internal sealed class RetailGenerationPin
{
	internal RetailImportDurableFileSystem FileSystem { get; }
	internal RetailImportProcessLockLease Lease { get; }
	internal string GenerationId { get; }
	internal long Epoch { get; }

	internal RetailGenerationPin(RetailImportDurableFileSystem fileSystem, RetailImportProcessLockLease lease,
		string generationId, long epoch)
	{
		FileSystem = fileSystem;
		Lease = lease;
		// The stored id is whatever ValidateGenerationId returns for this epoch.
		GenerationId = RetailImportPaths.ValidateGenerationId(generationId, epoch, nameof(generationId));
		Epoch = epoch;
	}
}

/// <summary>The read and copy side: reading documents and artifacts, writing staged artifacts, reset markers.</summary>
internal sealed partial class RetailImportDurableFileSystem
{
	const string ResetMarkerName = ".retail-import-reset.transaction";
	/// <summary>
	/// Layout: 16-byte nonce at 0, 4-byte stage at 16, 8-byte device at 20, 8-byte inode at 28, for
	/// 36 bytes in all.
	/// </summary>
	const int ResetMarkerLength = 16 + 4 + 8 + 8;

	/// <summary>
	/// Opens name under the parent and compares it with the expected node and bytes without
	/// changing anything.
	/// </summary>
	private RetailPayloadInspection InspectUnixPayload(int parentDescriptor, string name, IosUnixFileIdentity expectedIdentity,
		byte[] expectedPayload)
	{
		var descriptor = IosRuntimeUnixNative.OpenAt(parentDescriptor, name, unixLayout.FileFlags, 0);
		if (descriptor < 0)
			return RetailPayloadInspection.Unsafe;
		// The stream owns the descriptor, so every return below closes it.
		using var stream = new FileStream(new SafeFileHandle(new IntPtr(descriptor), true), FileAccess.Read, 81920, false);
		if (!IosRuntimeUnixNative.TryReadIdentity(descriptor, unixLayout, out var identity) ||
			!IsSingleLinkedRegular(identity) || !identity.SameNodeAndType(expectedIdentity))
			return RetailPayloadInspection.Unsafe;
		// A length difference is enough to report Modified, so the bytes are only compared when
		// the sizes agree.
		if (identity.Length != expectedPayload.Length)
			return RetailPayloadInspection.Modified;
		return PayloadMatches(stream, expectedPayload) ? RetailPayloadInspection.Expected : RetailPayloadInspection.Modified;
	}

	/// <summary>The marker holds the nonce, the stage and the device and inode of the root being reset.</summary>
	private static bool TryReadResetMarker(int parentDescriptor, IosUnixFileLayout layout, out Guid nonce, out int stage,
		out ulong device, out ulong inode)
	{
		// Outputs are cleared first so a false return before reading leaves zeros and an empty
		// nonce.
		nonce = Guid.Empty;
		stage = 0;
		device = inode = 0;
		var descriptor = IosRuntimeUnixNative.OpenAt(parentDescriptor, ResetMarkerName, layout.FileFlags, 0);
		if (descriptor < 0)
			return false;
		using var stream = new FileStream(new SafeFileHandle(new IntPtr(descriptor), true), FileAccess.Read, 4096, false);
		// Only a single-linked regular file of exactly 36 bytes is parsed.
		if (!IosRuntimeUnixNative.TryReadIdentity(descriptor, layout, out var identity) || !IsSingleLinkedRegular(identity) ||
			identity.Length != ResetMarkerLength)
			return false;
		var bytes = new byte[ResetMarkerLength];
		stream.ReadExactly(bytes);
		nonce = new Guid(bytes.AsSpan(0, 16));
		// BitConverter uses the machine's byte order, matching WriteResetMarker on the same
		// device.
		stage = BitConverter.ToInt32(bytes, 16);
		device = BitConverter.ToUInt64(bytes, 20);
		inode = BitConverter.ToUInt64(bytes, 28);
		// The outputs are filled even when this returns false for an empty nonce or a stage other
		// than 1 or 2.
		return nonce != Guid.Empty && stage is 1 or 2;
	}

	/// <summary>Stage 1 creates the marker; stage 2 rewrites it in place. Both flush the file and the outer parent.</summary>
	private bool WriteResetMarker(Guid nonce, int stage, bool create)
	{
		// Stage 1 creates a new file; stage 2 opens the existing marker write-only and overwrites
		// its 36 bytes.
		var flags = create ? RetailDurableUnixNative.CreateNewWriteFlags : unixLayout.WriteOnly;
		var descriptor = RetailDurableUnixNative.OpenAt(outerParentDescriptor, ResetMarkerName, flags, UnixOwnerFileMode);
		if (descriptor < 0)
			return false;
		var bytes = new byte[ResetMarkerLength];
		nonce.TryWriteBytes(bytes.AsSpan(0, 16));
		BitConverter.TryWriteBytes(bytes.AsSpan(16), stage);
		// Records the device and inode of the current root so a later reader can tell which root
		// the reset concerns.
		BitConverter.TryWriteBytes(bytes.AsSpan(20), rootIdentity.Device);
		BitConverter.TryWriteBytes(bytes.AsSpan(28), rootIdentity.Inode);
		using (var stream = new FileStream(new SafeFileHandle(new IntPtr(descriptor), true), FileAccess.Write, 4096, false))
		{
			// The owner-only mode is applied only when the file is newly created.
			if (create && RetailDurableUnixNative.ChangeMode(descriptor, UnixOwnerFileMode) != 0)
				return false;
			stream.Write(bytes);
			// Flush(true) forces the bytes to storage before the parent directory is synced.
			stream.Flush(true);
		}

		// Syncing the outer parent makes the marker's directory entry durable as well as its
		// contents.
		return RetailDurableUnixNative.Sync(outerParentDescriptor) == 0;
	}

	/// <summary>Reads a whole stored document or artifact of at most <paramref name="maximumBytes"/>.</summary>
	internal RetailOperationResult<byte[]> ReadFile(RetailImportProcessLockLease liveLease, RetailImportPaths.V1PathToken file,
		long maximumBytes)
	{
		// Every failure, including a non-Unix mode, returns the same typed I/O failure.
		if (!HasLiveTypedLease(liveLease) || !IsReadableFileToken(file) || !useUnixDescriptors)
			return RetailOperationResult<byte[]>.Failed(TypedIoFailure());
		// The last component is the file name; the rest is the parent chain opened relative to the
		// store.
		var components = pathResolver.Resolve(file).Split('/');
		var parent = -1;
		try
		{
			if (!TryOpenPinnedUnixDirectory(components[..^1], out parent, out _) || HasCaseAlias(parent, components[^1]))
				return RetailOperationResult<byte[]>.Failed(TypedIoFailure());
			var descriptor = IosRuntimeUnixNative.OpenAt(parent, components[^1], unixLayout.FileFlags, 0);
			if (descriptor < 0)
				return RetailOperationResult<byte[]>.Failed(TypedIoFailure());
			using var stream = new FileStream(new SafeFileHandle(new IntPtr(descriptor), true), FileAccess.Read, 81920, false);
			// The size is taken from the open descriptor, so the limit applies to the file
			// actually opened.
			if (!IosRuntimeUnixNative.TryReadIdentity(descriptor, unixLayout, out var identity) || !IsSingleLinkedRegular(identity) ||
				identity.Length > maximumBytes)
				return RetailOperationResult<byte[]>.Failed(TypedIoFailure());
			var bytes = new byte[identity.Length];
			stream.ReadExactly(bytes);
			// A byte past the recorded length means the file grew after its size was read, so the
			// read is refused.
			return stream.ReadByte() == -1 ? RetailOperationResult<byte[]>.Success(bytes)
				: RetailOperationResult<byte[]>.Failed(TypedIoFailure());
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return RetailOperationResult<byte[]>.Failed(TypedIoFailure());
		}
		finally
		{
			// The file descriptor is owned by its stream; only the parent needs closing here.
			if (parent >= 0)
				IosRuntimeUnixNative.Close(parent);
		}
	}

	/// <summary>
	/// Copies exactly <paramref name="length"/> bytes into a new artifact (which must not exist),
	/// refusing it unless the copy hashes to <paramref name="sha256"/>; the file and its parent are flushed.
	/// </summary>
	internal RetailOperationResult WriteArtifact(RetailImportProcessLockLease liveLease, RetailImportPaths.V1PathToken artifact,
		Stream source, long length, string sha256, CancellationToken cancellationToken)
	{
		// Only generation and pending-staging artifact tokens can be written.
		if (!HasLiveTypedLease(liveLease) || !useUnixDescriptors ||
			artifact?.Kind is not (RetailImportV1PathKind.GenerationArtifact or RetailImportV1PathKind.PendingStagingArtifact))
			return FailedIo();
		var parentResult = EnsureArtifactParentDirectory(liveLease, artifact, cancellationToken);
		if (!parentResult.Succeeded)
			return parentResult;
		var components = pathResolver.Resolve(artifact).Split('/');
		var parent = -1;
		// True while a partially written file exists that finally must unlink.
		var created = false;
		try
		{
			if (!TryOpenPinnedUnixDirectory(components[..^1], out parent, out _) || HasCaseAlias(parent, components[^1]))
				return FailedIo();
			// The create flags refuse an existing file, so a name is never overwritten.
			var descriptor = RetailDurableUnixNative.OpenAt(parent, components[^1], RetailDurableUnixNative.CreateNewWriteFlags, UnixOwnerFileMode);
			if (descriptor < 0)
				return FailedIo();
			created = true;
			using (var target = new FileStream(new SafeFileHandle(new IntPtr(descriptor), true), FileAccess.Write, 81920, false))
			using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
			{
				if (RetailDurableUnixNative.ChangeMode(descriptor, UnixOwnerFileMode) != 0)
					return FailedIo();
				var buffer = new byte[81920];
				long copied = 0;
				int read;
				// Each read asks for at most one byte beyond what remains, so excess source data
				// is seen. With length 100 the first request is 101: exactly 100 bytes end the
				// loop on the next request of 1 returning 0, while 101 bytes push copied past
				// length and fail.
				while ((read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, length - copied + 1))) > 0)
				{
					// A cancel throws here and is caught below; created is still true, so the
					// partial file is unlinked.
					cancellationToken.ThrowIfCancellationRequested();
					copied += read;
					if (copied > length)
						return FailedIo();
					hash.AppendData(buffer, 0, read);
					target.Write(buffer, 0, read);
				}

				// The hash is compared as lowercase hex with ordinal equality, so sha256 must be
				// lowercase; a short copy reports LengthMismatch, otherwise HashMismatch.
				if (copied != length || !StringComparer.Ordinal.Equals(Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), sha256))
					return RetailOperationResult.Failed(new RetailImportFailure(RetailImportErrorCode.SourceChanged, null, null,
						copied != length ? RetailImportDiagnosticCode.LengthMismatch : RetailImportDiagnosticCode.HashMismatch));
				target.Flush(true);
			}

			// Cleared only after the flush, so the file is kept from here on even if the directory
			// sync fails.
			created = false;
			return SyncPinnedDirectory(parent);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return Cancelled();
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return FailedIo();
		}
		finally
		{
			// Runs after the streams are disposed, removing a file left by any earlier return or
			// exception.
			if (created && parent >= 0)
				RetailDurableUnixNative.UnlinkAt(parent, components[^1], 0);
			if (parent >= 0)
				IosRuntimeUnixNative.Close(parent);
		}
	}

	/// <summary>The absolute path of a stored directory, for readers that open it by path.</summary>
	internal string ResolveDirectory(RetailImportPaths.V1PathToken directory) =>
		IsDirectoryToken(directory) ? RetailImportPaths.ResolveUnderRoot(displayRoot, pathResolver.Resolve(directory))
			: throw new ArgumentException("The token does not name a directory.", nameof(directory));

	/// <summary>Opens a stored directory as a shared read-only root for leased artifact reads.</summary>
	internal RetailOperationResult<IosRuntimeRootDirectoryOwner> OpenDirectoryRoot(RetailImportProcessLockLease liveLease,
		RetailImportPaths.V1PathToken directory)
	{
		// The whole chain including the directory itself is opened; on success the descriptor
		// passes to the owner and is not closed here.
		if (!HasLiveTypedLease(liveLease) || !IsDirectoryToken(directory) || !useUnixDescriptors ||
			!TryOpenPinnedUnixDirectory(pathResolver.Resolve(directory).Split('/'), out var descriptor, out var identity))
			return RetailOperationResult<IosRuntimeRootDirectoryOwner>.Failed(TypedIoFailure());
		return RetailOperationResult<IosRuntimeRootDirectoryOwner>.Success(new IosRuntimeRootDirectoryOwner(descriptor, unixLayout, identity));
	}

	/// <summary>Pins an existing directory with its parent, as Quarantine takes it.</summary>
	internal RetailOperationResult<RetailImportDirectoryEntry> PinDirectory(RetailImportProcessLockLease liveLease,
		RetailImportPaths.V1PathToken directory)
	{
		if (!HasLiveTypedLease(liveLease) || !IsDirectoryToken(directory) || !useUnixDescriptors)
			return RetailOperationResult<RetailImportDirectoryEntry>.Failed(TypedIoFailure());
		var components = pathResolver.Resolve(directory).Split('/');
		if (!TryOpenPinnedUnixDirectory(components[..^1], out var parent, out _))
			return RetailOperationResult<RetailImportDirectoryEntry>.Failed(TypedIoFailure());
		// A case alias is treated like an open failure, giving -1.
		var entry = HasCaseAlias(parent, components[^1]) ? -1 : IosRuntimeUnixNative.OpenAt(parent, components[^1], unixLayout.DirectoryFlags, 0);
		if (entry < 0)
		{
			// The parent is closed here because no entry takes ownership on failure.
			IosRuntimeUnixNative.Close(parent);
			return RetailOperationResult<RetailImportDirectoryEntry>.Failed(TypedIoFailure());
		}

		// The entry now owns both descriptors; disposing it closes them unless
		// TryTakePinnedDirectory hands them out.
		return RetailOperationResult<RetailImportDirectoryEntry>.Success(
			new RetailImportDirectoryEntry(directory, RetailImportDirectoryEntryKind.Directory, parent, entry));
	}

	/// <summary>The names in a stored directory.</summary>
	internal RetailOperationResult<string[]> ListDirectory(RetailImportProcessLockLease liveLease, RetailImportPaths.V1PathToken directory)
	{
		if (!HasLiveTypedLease(liveLease) || !IsDirectoryToken(directory) || !useUnixDescriptors ||
			!TryOpenPinnedUnixDirectory(pathResolver.Resolve(directory).Split('/'), out var descriptor, out _))
			return RetailOperationResult<string[]>.Failed(TypedIoFailure());
		try
		{
			// ToArray finishes the enumeration before finally closes the descriptor it reads from.
			return RetailOperationResult<string[]>.Success(RetailDurableUnixNative.EnumerateDirectoryNames(descriptor).ToArray());
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return RetailOperationResult<string[]>.Failed(TypedIoFailure());
		}
		finally
		{
			IosRuntimeUnixNative.Close(descriptor);
		}
	}
}
