/*
 * Performs filesystem work for the retail import store inside one fixed root directory: creating
 * directories, writing whole documents atomically, opening the process lock file, inspecting
 * entries, quarantining and purging directories, and resetting the entire root in a way that
 * recovers after a crash. When a Unix layout is available, Open keeps the root and its parent open
 * as descriptors. Paths are then walked component by component with *at calls, and device/inode
 * identities are checked again before and after each step. Without that layout, path-based managed
 * I/O is used and checked through handles. Entry points that take a lease reject leases bound to
 * another instance or to a disposed one. Failures are returned as result objects, not thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ZenlaTec.Mods.RA2.Content;

internal sealed partial class RetailImportDurableFileSystem : IDisposable
{
	/// <summary>
	/// 384 decimal is octal 0600, which gives owner read/write only. Used for the reset and process
	/// lock files and for temporary documents.
	/// </summary>
	private const int UnixOwnerFileMode = 384;
	/// <summary>
	/// 448 decimal is octal 0700, which gives owner-only access. Applied to every directory created
	/// here, including the root when a reset recreates it.
	/// </summary>
	private const int UnixOwnerDirectoryMode = 448;
	/// <summary>
	/// Compared with Marshal.GetLastWin32Error after a failed open, unlink or create. The code
	/// treats a match as "the name is absent", which is a normal outcome, while any other error
	/// counts as a failure.
	/// </summary>
	private const int UnixMissingEntry = 2;
	/// <summary>
	/// Bounds both temporary-name loops in the atomic writers. If all eight generated names already
	/// exist, no temporary is created and the write fails.
	/// </summary>
	private const int MaximumCreateAttempts = 8;

	/// <summary>
	/// The root as produced by Path.GetFullPath. It is used wherever a path string is needed:
	/// storage policy, path-based directory syncs and the managed fallback.
	/// </summary>
	private readonly string displayRoot;
	/// <summary>
	/// The root as opened on Unix; on Apple platforms it may carry a "/private" prefix.
	/// VerifyUnixParentBinding walks it again from "/" to confirm that the path still leads to the
	/// pinned root.
	/// </summary>
	private readonly string nativeRoot;
	private readonly IRetailStoragePolicy storagePolicy;
	private readonly IRetailDirectoryDurability directoryDurability;
	/// <summary>
	/// Optional hook run at named stages of a write. Because it is an arbitrary delegate, every
	/// stage that calls it is followed by fresh identity and payload checks.
	/// </summary>
	private readonly Action<RetailDurableWriteCheckpoint> checkpoint;
	/// <summary>
	/// True only when Open found a Unix layout. It selects the descriptor-based branch everywhere,
	/// and Inspect, Quarantine, Purge and the reset operations refuse to work without it.
	/// </summary>
	private readonly bool useUnixDescriptors;
	private readonly IosUnixFileLayout unixLayout;
	/// <summary>
	/// Device/inode of the root as captured at Open. Pinned operations read the identity of
	/// rootDescriptor again and compare it with this value before trusting it.
	/// </summary>
	private readonly IosUnixFileIdentity rootIdentity;
	/// <summary>
	/// Descriptor of the directory that contains the root, kept open so a reset can rename the root
	/// within that directory. It is -1 in managed mode.
	/// </summary>
	private readonly int outerParentDescriptor;
	private readonly IosUnixFileIdentity outerParentIdentity;
	/// <summary>
	/// Name of the root inside its parent. A reset renames this entry to a hidden sibling and later
	/// creates it again as an empty directory.
	/// </summary>
	private readonly string rootLeafName;
	/// <summary>
	/// Maps path tokens to '/'-separated paths relative to the root. Callers split the result into
	/// components for the descriptor walks.
	/// </summary>
	private readonly RetailImportPaths.DurableAdapterResolver pathResolver;
	/// <summary>
	/// Not readonly because Dispose swaps it to -1 under the lock before closing it.
	/// </summary>
	private int rootDescriptor;
	private bool disposed;
	/// <summary>
	/// Serializes EnsureDirectoryCore, WriteAtomicCore, OpenProcessLockFile and the state change in
	/// Dispose. Inspect, quarantine and purge do not take it.
	/// </summary>
	private readonly object sync = new object();

	/// <summary>
	/// Reached only from Open. The new instance takes ownership of rootDescriptor and
	/// outerParentDescriptor, and Dispose closes both.
	/// </summary>
	private RetailImportDurableFileSystem(string displayRoot, string nativeRoot, IRetailStoragePolicy storagePolicy, IRetailDirectoryDurability directoryDurability, Action<RetailDurableWriteCheckpoint> checkpoint, int rootDescriptor, IosUnixFileLayout unixLayout, IosUnixFileIdentity rootIdentity, int outerParentDescriptor, IosUnixFileIdentity outerParentIdentity, string rootLeafName, bool useUnixDescriptors, RetailImportPaths.DurableAdapterResolver pathResolver)
	{
		this.displayRoot = displayRoot;
		this.nativeRoot = nativeRoot;
		this.storagePolicy = storagePolicy;
		this.directoryDurability = directoryDurability;
		this.checkpoint = checkpoint;
		this.rootDescriptor = rootDescriptor;
		this.unixLayout = unixLayout;
		this.rootIdentity = rootIdentity;
		this.outerParentDescriptor = outerParentDescriptor;
		this.outerParentIdentity = outerParentIdentity;
		this.rootLeafName = rootLeafName;
		this.useUnixDescriptors = useUnixDescriptors;
		this.pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
	}

	/// <summary>
	/// Builds an instance after checking that fixedRoot is a usable absolute directory. On a Unix
	/// layout, Open first finishes any interrupted reset under the parent and pins both the parent
	/// and the root. The storage policy and durability arguments are mandatory, while checkpoint
	/// may be null.
	/// </summary>
	internal static RetailOperationResult<RetailImportDurableFileSystem> Open(string fixedRoot, IRetailStoragePolicy storagePolicy, IRetailDirectoryDurability directoryDurability, Action<RetailDurableWriteCheckpoint> checkpoint = null)
	{
		if (storagePolicy == null)
			throw new ArgumentNullException(nameof(storagePolicy));

		if (directoryDurability == null)
			throw new ArgumentNullException(nameof(directoryDurability));

		// -1 means "nothing to close". Once the descriptors belong to the new instance, both are
		// set back to -1 so the finally block leaves them open.
		var openedRoot = -1;
		var openedParent = -1;
		try
		{
			// Rejects relative paths and paths with NUL or control characters before any
			// filesystem call.
			if (!TryNormalizeRoot(fixedRoot, out var display, out var native))
				return FailedFileSystem();

			if (IosRuntimeUnixNative.TryGetCurrentLayout(out var layout))
			{
				var parentPath = Path.GetDirectoryName(native);
				var leafName = Path.GetFileName(native);
				// The parent is opened by walking from "/". A root such as "/" has no parent or
				// leaf, so Open fails.
				if (string.IsNullOrEmpty(parentPath) || string.IsNullOrEmpty(leafName) || !TryOpenUnixDirectory(parentPath, layout, out openedParent, out var parentIdentity))
					return FailedFileSystem();

				// Recovery of an interrupted reset has to run before the root is opened. Otherwise
				// the root name could still refer to a renamed-away directory or to nothing.
				if (!TryConvergeOuterResetAtOpen(openedParent, parentIdentity, layout, leafName) || !TryOpenUnixDirectory(native, layout, out openedRoot, out var openedRootIdentity) || !openedRootIdentity.IsDirectory)
					return FailedFileSystem();

				// The leaf is opened again through the pinned parent and its node is compared with
				// the root found by the path walk. This ensures that the directory the parent
				// names is the one pinned as root, which the reset rename depends on.
				var leafDescriptor = IosRuntimeUnixNative.OpenAt(openedParent, leafName, layout.DirectoryFlags, 0);
				if (leafDescriptor < 0)
					return FailedFileSystem();

				try
				{
					if (!IosRuntimeUnixNative.TryReadIdentity(leafDescriptor, layout, out var leafIdentity) || !leafIdentity.SameNodeAndType(openedRootIdentity))
						return FailedFileSystem();
				}
				finally
				{
					IosRuntimeUnixNative.Close(leafDescriptor);
				}

				var fileSystem = new RetailImportDurableFileSystem(display, native, storagePolicy, directoryDurability, checkpoint, openedRoot, layout, openedRootIdentity, openedParent, parentIdentity, leafName, true, RetailImportPaths.CreateDurableAdapterResolver());
				// The instance now owns both descriptors.
				openedRoot = -1;
				openedParent = -1;
				return RetailOperationResult<RetailImportDurableFileSystem>.Success(fileSystem);
			}

			// A Unix platform without a recognized layout is refused instead of falling back to
			// managed I/O.
			if (IsUnixPlatform())
				return FailedFileSystem();

			// In managed mode nothing is pinned, so the descriptors are -1 and the identities are
			// default. Only an existence and no-link check of every path component is made here.
			if (!TryVerifyManagedDirectory(display))
				return FailedFileSystem();

			return RetailOperationResult<RetailImportDurableFileSystem>.Success(new RetailImportDurableFileSystem(display, native, storagePolicy, directoryDurability, checkpoint, -1, default, default, -1, default, null, false, RetailImportPaths.CreateDurableAdapterResolver()));
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return FailedFileSystem();
		}
		finally
		{
			// Runs on every exit path, so descriptors opened before a failure or an exception are
			// closed.
			if (openedRoot >= 0)
				IosRuntimeUnixNative.Close(openedRoot);

			if (openedParent >= 0)
				IosRuntimeUnixNative.Close(openedParent);
		}
	}

	/// <summary>
	/// Shared body of EnsureDirectory and EnsureArtifactParentDirectory. Only the last component is
	/// created; its ancestors must already exist. With artifactParent, the artifact's own last
	/// segment is removed first. For example, "a/b/file" becomes "a/b", while a path with no '/' or
	/// one starting with '/' fails.
	/// </summary>
	private RetailOperationResult EnsureDirectoryCore(RetailImportPaths.V1PathToken directory, CancellationToken cancellationToken, bool artifactParent = false)
	{
		lock (sync)
		{
			// Set by the branch once the directory exists on disk. After that, cancellation is no
			// longer reported as Cancelled. It falls into the boundary catch and is reported as an
			// I/O failure, because the change has already happened.
			var published = false;
			try
			{
				ThrowIfDisposed();
				// The check is made again under the lock because this core is also reached after
				// the public wrappers have validated the token.
				if (!IsDirectoryToken(directory) && !(artifactParent && directory?.Kind is RetailImportV1PathKind.GenerationArtifact or RetailImportV1PathKind.PendingStagingArtifact))
					return FailedIo();

				var relativePath = pathResolver.Resolve(directory);
				if (artifactParent)
				{
					var separator = relativePath.LastIndexOf('/');
					if (separator <= 0)
						return FailedIo();

					relativePath = relativePath.Substring(0, separator);
				}

				cancellationToken.ThrowIfCancellationRequested();
				return useUnixDescriptors ? EnsureUnixDirectory(relativePath, cancellationToken, ref published) : EnsureManagedDirectory(relativePath, cancellationToken, ref published);
			}
			catch (OperationCanceledException) when (!published && cancellationToken.IsCancellationRequested)
			{
				// Returned only while nothing has been published.
				return Cancelled();
			}
			catch (Exception exception) when (IsBoundaryException(exception))
			{
				return FailedIo();
			}
		}
	}

	/// <summary>
	/// Accepts only the token that matches the process-lock path. On success the caller owns the
	/// returned stream; no lock is taken on the file here.
	/// </summary>
	internal RetailOperationResult<FileStream> OpenProcessLockFile(RetailImportPaths.V1PathToken path)
	{
		lock (sync)
		{
			try
			{
				ThrowIfDisposed();
				if (path == null || !path.Matches(RetailImportPaths.ProcessLockPath()))
					return RetailOperationResult<FileStream>.Failed(IoFailure());

				if (useUnixDescriptors)
					return OpenUnixProcessLockFile();

				// In managed mode this always returns a failure, so process lock files are
				// available only with Unix descriptors.
				return OpenManagedProcessLockFile();
			}
			catch (Exception exception) when (IsBoundaryException(exception))
			{
				return RetailOperationResult<FileStream>.Failed(IoFailure());
			}
		}
	}

	/// <summary>
	/// A null payload throws before the lock is taken. Every other problem, including a disposed
	/// instance, becomes a failure result.
	/// </summary>
	private RetailOperationResult WriteAtomicCore(RetailImportPaths.V1PathToken document, byte[] payload, CancellationToken cancellationToken)
	{
		if (payload == null)
			throw new ArgumentNullException(nameof(payload));

		lock (sync)
		{
			var published = false;
			try
			{
				ThrowIfDisposed();
				if (!IsWritableDocumentToken(document))
					return FailedIo();

				var relativePath = pathResolver.Resolve(document);
				cancellationToken.ThrowIfCancellationRequested();
				// published flips once the temporary has been renamed onto the target. The
				// cancellation catch below then no longer applies.
				return useUnixDescriptors ? WriteAtomicUnix(relativePath, payload, cancellationToken, ref published) : WriteAtomicManaged(relativePath, payload, cancellationToken, ref published);
			}
			catch (OperationCanceledException) when (!published && cancellationToken.IsCancellationRequested)
			{
				return Cancelled();
			}
			catch (Exception exception) when (IsBoundaryException(exception))
			{
				return FailedIo();
			}
		}
	}

	/// <summary>
	/// Reports whether the path names nothing, a directory, or a regular file with exactly one
	/// link. Anything else gives Invalid. It does not take the lock and works only with Unix
	/// descriptors.
	/// </summary>
	internal RetailImportInspectionResult Inspect(RetailImportProcessLockLease liveLease, RetailImportPaths.V1PathToken path)
	{
		if (!HasLiveTypedLease(liveLease) || path == null)
			return new RetailImportInspectionResult(RetailImportInspectionDisposition.Failed, null, TypedIoFailure());

		try
		{
			if (!useUnixDescriptors)
				return new RetailImportInspectionResult(RetailImportInspectionDisposition.Failed, null, TypedIoFailure());

			// For "a/b/c" the walk pins "a/b" and then opens "c" relative to it. A
			// single-component path walks no components and uses the root itself as parent.
			var components = pathResolver.Resolve(path).Split('/');
			if (!TryOpenPinnedUnixDirectory(components.Take(components.Length - 1).ToArray(), out var parentDescriptor, out _))
				return new RetailImportInspectionResult(RetailImportInspectionDisposition.Failed, null, TypedIoFailure());

			try
			{
				var descriptor = IosRuntimeUnixNative.OpenAt(parentDescriptor, components[components.Length - 1], unixLayout.FileFlags, 0);
				if (descriptor < 0)
				{
					// An absent final name is not an error: the result is Missing with a null
					// failure. Any other open error gives Failed.
					return Marshal.GetLastWin32Error() == UnixMissingEntry
						? new RetailImportInspectionResult(RetailImportInspectionDisposition.Missing, null, null)
						: new RetailImportInspectionResult(RetailImportInspectionDisposition.Failed, null, TypedIoFailure());
				}

				try
				{
					if (!IosRuntimeUnixNative.TryReadIdentity(descriptor, unixLayout, out var identity))
						return new RetailImportInspectionResult(RetailImportInspectionDisposition.Invalid, null, TypedIoFailure());

					var kind = identity.IsDirectory ? RetailImportDirectoryEntryKind.Directory : RetailImportDirectoryEntryKind.File;
					// Directories pass without a link check. Non-directories must be regular with
					// a link count of 1.
					if (!identity.IsDirectory && !IsSingleLinkedRegular(identity))
						return new RetailImportInspectionResult(RetailImportInspectionDisposition.Invalid, null, TypedIoFailure());

					var disposition = kind == RetailImportDirectoryEntryKind.Directory ? RetailImportInspectionDisposition.Directory : RetailImportInspectionDisposition.File;
					return new RetailImportInspectionResult(disposition, new RetailImportDirectoryEntry(path, kind), null);
				}
				finally
				{
					IosRuntimeUnixNative.Close(descriptor);
				}
			}
			finally
			{
				IosRuntimeUnixNative.Close(parentDescriptor);
			}
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return new RetailImportInspectionResult(RetailImportInspectionDisposition.Failed, null, TypedIoFailure());
		}
	}

	/// <summary>
	/// Succeeds only when the generation directory for generationId and epoch exists as a
	/// directory. The pin keeps a reference to this instance and to the lease. The inspection
	/// result is disposed before returning.
	/// </summary>
	internal RetailOperationResult<RetailGenerationPin> PinGeneration(RetailImportProcessLockLease liveLease, string generationId, long epoch)
	{
		if (!HasLiveTypedLease(liveLease))
			return RetailOperationResult<RetailGenerationPin>.Failed(TypedIoFailure());

		try
		{
			var generationDirectory = RetailImportPaths.GenerationDirectoryPath(generationId, epoch);
			using (var inspection = Inspect(liveLease, generationDirectory))
			{
				if (inspection.Disposition != RetailImportInspectionDisposition.Directory)
					return RetailOperationResult<RetailGenerationPin>.Failed(inspection.Failure ?? TypedIoFailure());

				return RetailOperationResult<RetailGenerationPin>.Success(new RetailGenerationPin(this, liveLease, generationId, epoch));
			}
		}
		catch (Exception exception) when (exception is ArgumentException || exception is IOException || exception is UnauthorizedAccessException)
		{
			return RetailOperationResult<RetailGenerationPin>.Failed(TypedIoFailure());
		}
	}

	/// <summary>
	/// First step of a confirmed reset. It writes a stage-1 marker and renames the root inside its
	/// parent to a hidden sibling named after a fresh nonce. It syncs the parent and then writes a
	/// stage-2 marker. A crash between any two steps leaves a marker that Open or
	/// PurgeQuarantinedRoot can recover from.
	/// </summary>
	internal RetailOperationResult<RetailQuarantinedRoot> QuarantineRootForConfirmedReset(RetailGenerationStore.ConfirmedResetSession ownedSession, CancellationToken cancellationToken)
	{
		if (ownedSession == null || cancellationToken.IsCancellationRequested)
			return RetailOperationResult<RetailQuarantinedRoot>.Failed(TypedIoFailure());

		// The session hands over a lease for this instance and the fault-injection hooks. The
		// lease must be live and bound here as well.
		var lease = ownedSession.TakeFor(this, out var resetFaults);
		if (!lease.Succeeded || !HasLiveTypedLease(lease.Value))
			return RetailOperationResult<RetailQuarantinedRoot>.Failed(lease.Succeeded ? TypedIoFailure() : lease.Failure);

		if (!useUnixDescriptors || resetFaults == null || !TryAcquireOuterResetLock(out var resetLock))
			return RetailOperationResult<RetailQuarantinedRoot>.Failed(TypedIoFailure());

		try
		{
			// Before renaming, the parent must still be the directory pinned at Open, and the root
			// name must still resolve to the pinned root.
			if (!IosRuntimeUnixNative.TryReadIdentity(outerParentDescriptor, unixLayout, out var parentIdentity) || !parentIdentity.IsDirectory || !parentIdentity.SameNodeAndType(outerParentIdentity) || !TryVerifyResetSource())
				return RetailOperationResult<RetailQuarantinedRoot>.Failed(TypedIoFailure());

			var nonce = Guid.NewGuid();
			var siblingName = ResetSiblingName(nonce);
			// The stage-1 marker is durable before the rename. If a crash happens with the root
			// still in place, TryConvergeOuterResetAtOpen finds stage 1 with a matching root and
			// only clears the marker.
			if (!WriteResetMarker(nonce, 1, true))
				return RetailOperationResult<RetailQuarantinedRoot>.Failed(TypedIoFailure());

			resetFaults.Hit(RetailImportFailpoint.ResetPreparedMarkerFlushed);
			// Rename and sync happen under the same pinned parent, so the root's node moves intact
			// to the sibling name.
			if (RetailDurableUnixNative.RenameAt(outerParentDescriptor, rootLeafName, outerParentDescriptor, siblingName) != 0 || RetailDurableUnixNative.Sync(outerParentDescriptor) != 0)
				return RetailOperationResult<RetailQuarantinedRoot>.Failed(TypedIoFailure());

			resetFaults.Hit(RetailImportFailpoint.ResetRootRenameFlushed);
			if (!WriteResetMarker(nonce, 2, false))
				return RetailOperationResult<RetailQuarantinedRoot>.Failed(TypedIoFailure());

			resetFaults.Hit(RetailImportFailpoint.ResetRenamedMarkerFlushed);
			var quarantined = new RetailQuarantinedRoot(this, lease.Value, resetLock, nonce, resetFaults);
			// The quarantined root now owns the reset lock. Clearing the local keeps the finally
			// block from releasing it on success.
			resetLock = null;
			return RetailOperationResult<RetailQuarantinedRoot>.Success(quarantined);
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return RetailOperationResult<RetailQuarantinedRoot>.Failed(TypedIoFailure());
		}
		finally
		{
			resetLock?.Dispose();
		}
	}

	/// <summary>
	/// Second step of a reset. It consumes the quarantined root once, checks that the parent is
	/// unchanged, deletes the sibling and recreates an empty root. The lease and the reset lock are
	/// disposed on every path after they are taken.
	/// </summary>
	internal RetailOperationResult PurgeQuarantinedRoot(RetailQuarantinedRoot quarantined, CancellationToken cancellationToken)
	{
		if (quarantined == null || cancellationToken.IsCancellationRequested || !useUnixDescriptors || !quarantined.TryConsumeFor(this, out var lease, out var resetLock, out var nonce, out var resetFaults))
			return RetailOperationResult.Failed(TypedIoFailure());

		using (lease)
		using (resetLock)
		{
			try
			{
				if (!IosRuntimeUnixNative.TryReadIdentity(outerParentDescriptor, unixLayout, out var parentIdentity) || !parentIdentity.IsDirectory || !parentIdentity.SameNodeAndType(outerParentIdentity) || !ConvergeOuterResetTransaction(nonce, cancellationToken, resetFaults))
					return RetailOperationResult.Failed(TypedIoFailure());

				return RetailOperationResult.Success();
			}
			catch (Exception exception) when (IsBoundaryException(exception))
			{
				return RetailOperationResult.Failed(TypedIoFailure());
			}
		}
	}

	/// <summary>
	/// Wraps PurgeResetSiblingAndRecreateRoot.
	/// </summary>
	private bool ConvergeOuterResetTransaction(Guid nonce, CancellationToken cancellationToken, RetailImportFaultInjection resetFaults)
	{
		return PurgeResetSiblingAndRecreateRoot(nonce, cancellationToken, resetFaults);
	}

	/// <summary>
	/// True only if both the pinned root descriptor and a fresh lookup of rootLeafName under the
	/// parent resolve to rootIdentity. This means the name has not been replaced since Open.
	/// </summary>
	private bool TryVerifyResetSource()
	{
		if (rootDescriptor < 0 || !IosRuntimeUnixNative.TryReadIdentity(rootDescriptor, unixLayout, out var pinnedIdentity) || !pinnedIdentity.IsDirectory || !pinnedIdentity.SameNodeAndType(rootIdentity))
			return false;

		var descriptor = IosRuntimeUnixNative.OpenAt(outerParentDescriptor, rootLeafName, unixLayout.DirectoryFlags, 0);
		if (descriptor < 0)
			return false;

		try
		{
			return IosRuntimeUnixNative.TryReadIdentity(descriptor, unixLayout, out var namedIdentity) && namedIdentity.IsDirectory && namedIdentity.SameNodeAndType(rootIdentity);
		}
		finally
		{
			IosRuntimeUnixNative.Close(descriptor);
		}
	}

	/// <summary>
	/// Opens or creates ".retail-import-reset.lock" in the outer parent and tries to take the
	/// process lock on it. A name that differs only in case, or a file that is not a regular file
	/// with a single link, makes it give up.
	/// </summary>
	private bool TryAcquireOuterResetLock(out FileStream stream)
	{
		stream = null;
		if (outerParentDescriptor < 0 || HasCaseAlias(outerParentDescriptor, ".retail-import-reset.lock"))
			return false;

		var descriptor = IosRuntimeUnixNative.OpenAt(outerParentDescriptor, ".retail-import-reset.lock", RetailDurableUnixNative.OpenReadWriteFlags, 0);
		if (descriptor < 0 && Marshal.GetLastWin32Error() == UnixMissingEntry)
		{
			// A file created here gets mode 0600, and the parent is synced. If either step fails,
			// the fresh descriptor is closed and nothing is locked.
			descriptor = IosRuntimeUnixNative.OpenAt(outerParentDescriptor, ".retail-import-reset.lock", RetailDurableUnixNative.CreateNewReadWriteFlags, UnixOwnerFileMode);
			if (descriptor >= 0 && (RetailDurableUnixNative.ChangeMode(descriptor, UnixOwnerFileMode) != 0 || RetailDurableUnixNative.Sync(outerParentDescriptor) != 0))
			{
				IosRuntimeUnixNative.Close(descriptor);
				return false;
			}
		}

		if (descriptor < 0 || !IosRuntimeUnixNative.TryReadIdentity(descriptor, unixLayout, out var identity) || !IsSingleLinkedRegular(identity))
		{
			if (descriptor >= 0)
				IosRuntimeUnixNative.Close(descriptor);

			return false;
		}

		try
		{
			// The SafeFileHandle takes ownership of the descriptor. Setting it to -1 stops the
			// finally block from closing it a second time.
			stream = new FileStream(new SafeFileHandle(new IntPtr(descriptor), true), FileAccess.ReadWrite, 81920, false);
			descriptor = -1;
			// If the lock is already held, the stream is disposed, which closes the descriptor,
			// and the caller sees false.
			if (RetailImportProcessLockNative.TryAcquire(stream))
				return true;

			stream.Dispose();
			stream = null;
			return false;
		}
		catch
		{
			stream?.Dispose();
			stream = null;
			return false;
		}
		finally
		{
			if (descriptor >= 0)
				IosRuntimeUnixNative.Close(descriptor);
		}
	}

	/// <summary>
	/// The "N" format gives 32 hex digits with no separators, so each reset uses a distinct hidden
	/// sibling name.
	/// </summary>
	private static string ResetSiblingName(Guid nonce)
	{
		return ".retail-import-reset-q-" + nonce.ToString("N");
	}

	/// <summary>
	/// Completes a reset whose marker is at stage 2 for this nonce. The sibling must be the
	/// directory recorded in the marker (same device and inode). Its contents and then the sibling
	/// itself are deleted, an empty root is created, and only then is the marker removed.
	/// </summary>
	private bool PurgeResetSiblingAndRecreateRoot(Guid nonce, CancellationToken cancellationToken, RetailImportFaultInjection resetFaults)
	{
		cancellationToken.ThrowIfCancellationRequested();
		// Case aliases of the sibling name or the root name abort the reset, so case-insensitive
		// lookups cannot resolve to some other entry.
		if (!TryReadResetMarker(outerParentDescriptor, unixLayout, out var markerNonce, out var stage, out var device, out var inode) || markerNonce != nonce || stage != 2 || HasCaseAlias(outerParentDescriptor, ResetSiblingName(nonce)) || HasCaseAlias(outerParentDescriptor, rootLeafName))
			return false;

		var siblingName = ResetSiblingName(nonce);
		var sibling = IosRuntimeUnixNative.OpenAt(outerParentDescriptor, siblingName, unixLayout.DirectoryFlags, 0);
		if (sibling < 0)
			return false;

		try
		{
			if (!IosRuntimeUnixNative.TryReadIdentity(sibling, unixLayout, out var siblingIdentity) || !siblingIdentity.IsDirectory || siblingIdentity.Device != device || siblingIdentity.Inode != inode)
				return false;

			resetFaults.Hit(RetailImportFailpoint.ResetQuarantinePurgeStarted);
			// The inner process lock file is removed first and has its own failpoint. If it is
			// already gone, the purge continues; any other error stops it.
			if (RetailDurableUnixNative.UnlinkAt(sibling, "import.lock", 0) == 0)
				resetFaults.Hit(RetailImportFailpoint.ResetInnerLockUnlinked);
			else if (Marshal.GetLastWin32Error() != UnixMissingEntry)
				return false;

			// The contents are purged through the sibling's descriptor, then the empty sibling is
			// removed by name and the parent is synced.
			if (!PurgePinnedDirectory(sibling) || RetailDurableUnixNative.UnlinkAt(outerParentDescriptor, siblingName, RetailDurableUnixNative.RemoveDirectoryFlag) != 0 || RetailDurableUnixNative.Sync(outerParentDescriptor) != 0)
				return false;
		}
		finally
		{
			IosRuntimeUnixNative.Close(sibling);
		}

		// The root name must be absent before it is recreated. An existing entry stops the reset
		// and leaves the marker in place.
		var existingRoot = IosRuntimeUnixNative.OpenAt(outerParentDescriptor, rootLeafName, unixLayout.DirectoryFlags, 0);
		if (existingRoot >= 0)
		{
			IosRuntimeUnixNative.Close(existingRoot);
			return false;
		}

		// Only an absent name lets the reset proceed. The marker is removed last, so a crash
		// before that point still leaves a marker for TryConvergeOuterResetAtOpen to act on.
		if (Marshal.GetLastWin32Error() != UnixMissingEntry
			|| RetailDurableUnixNative.MkdirAt(outerParentDescriptor, rootLeafName, UnixOwnerDirectoryMode) != 0
			|| RetailDurableUnixNative.Sync(outerParentDescriptor) != 0
			|| RetailDurableUnixNative.UnlinkAt(outerParentDescriptor, ".retail-import-reset.transaction", 0) != 0
			|| RetailDurableUnixNative.Sync(outerParentDescriptor) != 0)
			return false;

		resetFaults.Hit(RetailImportFailpoint.ResetTransactionMarkerCleared);
		return true;
	}

	/// <summary>
	/// Recovery that runs at Open under the reset lock. With no marker, there is nothing to do.
	/// With a marker and the root name present, the marker must be at stage 1 and name the current
	/// root, and then it is simply removed. With the root absent at any stage, the recorded sibling
	/// is purged, the root is recreated and the marker is cleared.
	/// </summary>
	private static bool TryConvergeOuterResetAtOpen(int parentDescriptor, IosUnixFileIdentity expectedParent, IosUnixFileLayout layout, string leafName)
	{
		if (!IosRuntimeUnixNative.TryReadIdentity(parentDescriptor, layout, out var parentIdentity) || !parentIdentity.IsDirectory || !parentIdentity.SameNodeAndType(expectedParent) || !TryAcquireOuterResetLockAt(parentDescriptor, layout, out var resetLock))
			return false;

		using (resetLock)
		{
			// The marker is opened only to test whether it exists and is closed straight away. Its
			// contents are read by TryReadResetMarker.
			var marker = IosRuntimeUnixNative.OpenAt(parentDescriptor, ".retail-import-reset.transaction", RetailDurableUnixNative.OpenReadWriteFlags, 0);
			if (marker < 0)
				return Marshal.GetLastWin32Error() == UnixMissingEntry;

			IosRuntimeUnixNative.Close(marker);
			if (!TryReadResetMarker(parentDescriptor, layout, out var nonce, out var stage, out var device, out var inode) || HasCaseAlias(parentDescriptor, ".retail-import-reset.transaction") || HasCaseAlias(parentDescriptor, leafName))
				return false;

			var root = IosRuntimeUnixNative.OpenAt(parentDescriptor, leafName, layout.DirectoryFlags, 0);
			if (root >= 0)
			{
				try
				{
					// A present root with a stage-2 marker, or a root whose identity differs from
					// the recorded one, is left untouched and makes Open fail.
					if (stage != 1 || !IosRuntimeUnixNative.TryReadIdentity(root, layout, out var rootIdentity) || !rootIdentity.IsDirectory || rootIdentity.Device != device || rootIdentity.Inode != inode)
						return false;
				}
				finally
				{
					IosRuntimeUnixNative.Close(root);
				}

				return RetailDurableUnixNative.UnlinkAt(parentDescriptor, ".retail-import-reset.transaction", 0) == 0 && RetailDurableUnixNative.Sync(parentDescriptor) == 0;
			}

			// Any error other than an absent name makes Open fail instead of recreating the root.
			if (Marshal.GetLastWin32Error() != UnixMissingEntry)
				return false;

			// This case covers a crash after the rename, whether the stage-2 marker was written or
			// not. The sibling still holds the old root's device and inode.
			var siblingName = ResetSiblingName(nonce);
			if (HasCaseAlias(parentDescriptor, siblingName))
				return false;

			var sibling = IosRuntimeUnixNative.OpenAt(parentDescriptor, siblingName, layout.DirectoryFlags, 0);
			if (sibling < 0)
				return false;

			try
			{
				if (!IosRuntimeUnixNative.TryReadIdentity(sibling, layout, out var siblingIdentity) || !siblingIdentity.IsDirectory || siblingIdentity.Device != device || siblingIdentity.Inode != inode || !PurgePinnedDirectoryAt(sibling, layout) || RetailDurableUnixNative.UnlinkAt(parentDescriptor, siblingName, RetailDurableUnixNative.RemoveDirectoryFlag) != 0)
					return false;
			}
			finally
			{
				IosRuntimeUnixNative.Close(sibling);
			}

			// Same order as the instance path: create, sync, remove the marker, sync. A crash
			// before the marker is removed repeats recovery at the next Open.
			return RetailDurableUnixNative.MkdirAt(parentDescriptor, leafName, UnixOwnerDirectoryMode) == 0
				&& RetailDurableUnixNative.Sync(parentDescriptor) == 0
				&& RetailDurableUnixNative.UnlinkAt(parentDescriptor, ".retail-import-reset.transaction", 0) == 0
				&& RetailDurableUnixNative.Sync(parentDescriptor) == 0;
		}
	}

	/// <summary>
	/// Static form of TryAcquireOuterResetLock, taking the parent and layout explicitly because
	/// Open calls it before an instance exists.
	/// </summary>
	private static bool TryAcquireOuterResetLockAt(int parentDescriptor, IosUnixFileLayout layout, out FileStream stream)
	{
		stream = null;
		if (HasCaseAlias(parentDescriptor, ".retail-import-reset.lock"))
			return false;

		var descriptor = IosRuntimeUnixNative.OpenAt(parentDescriptor, ".retail-import-reset.lock", RetailDurableUnixNative.OpenReadWriteFlags, 0);
		if (descriptor < 0 && Marshal.GetLastWin32Error() == UnixMissingEntry)
		{
			descriptor = IosRuntimeUnixNative.OpenAt(parentDescriptor, ".retail-import-reset.lock", RetailDurableUnixNative.CreateNewReadWriteFlags, UnixOwnerFileMode);
			if (descriptor >= 0 && (RetailDurableUnixNative.ChangeMode(descriptor, UnixOwnerFileMode) != 0 || RetailDurableUnixNative.Sync(parentDescriptor) != 0))
			{
				IosRuntimeUnixNative.Close(descriptor);
				return false;
			}
		}

		if (descriptor < 0 || !IosRuntimeUnixNative.TryReadIdentity(descriptor, layout, out var identity) || !IsSingleLinkedRegular(identity))
		{
			if (descriptor >= 0)
				IosRuntimeUnixNative.Close(descriptor);

			return false;
		}

		try
		{
			stream = new FileStream(new SafeFileHandle(new IntPtr(descriptor), true), FileAccess.ReadWrite, 81920, false);
			descriptor = -1;
			if (RetailImportProcessLockNative.TryAcquire(stream))
				return true;

			stream.Dispose();
			stream = null;
			return false;
		}
		catch
		{
			stream?.Dispose();
			stream = null;
			return false;
		}
		finally
		{
			if (descriptor >= 0)
				IosRuntimeUnixNative.Close(descriptor);
		}
	}

	/// <summary>
	/// Recursively deletes a directory's contents through descriptors and syncs it. Used by
	/// Open-time recovery, it is more tolerant than PurgePinnedDirectory. A child that cannot be
	/// opened is still removed with a plain unlink, and non-directory children need not be
	/// single-linked.
	/// </summary>
	private static bool PurgePinnedDirectoryAt(int directory, IosUnixFileLayout layout)
	{
		foreach (var name in RetailDurableUnixNative.EnumerateDirectoryNames(directory))
		{
			// A name of "." or "..", or any case-alias clash, stops the purge with false.
			if (name == "." || name == ".." || HasCaseAlias(directory, name))
				return false;

			var child = IosRuntimeUnixNative.OpenAt(directory, name, layout.FileFlags, 0);
			if (child < 0)
			{
				if (RetailDurableUnixNative.UnlinkAt(directory, name, 0) == 0)
					continue;

				return false;
			}

			try
			{
				if (!IosRuntimeUnixNative.TryReadIdentity(child, layout, out var identity))
					return false;

				if (identity.IsDirectory)
				{
					// The subdirectory is emptied first and then removed by name from its parent.
					if (!PurgePinnedDirectoryAt(child, layout) || RetailDurableUnixNative.UnlinkAt(directory, name, RetailDurableUnixNative.RemoveDirectoryFlag) != 0)
						return false;
				}
				else if (RetailDurableUnixNative.UnlinkAt(directory, name, 0) != 0)
					return false;
			}
			finally
			{
				IosRuntimeUnixNative.Close(child);
			}
		}

		// Syncs the directory after all removals so the unlinks are made durable.
		return RetailDurableUnixNative.Sync(directory) == 0;
	}

	/// <summary>
	/// Lease-checked entry for creating one directory token. Its parent must already exist.
	/// </summary>
	internal RetailOperationResult EnsureDirectory(RetailImportProcessLockLease liveLease, RetailImportPaths.V1PathToken directory, CancellationToken cancellationToken)
	{
		if (!HasLiveTypedLease(liveLease) || !IsDirectoryToken(directory))
			return RetailOperationResult.Failed(TypedIoFailure());

		return EnsureDirectoryCore(directory, cancellationToken, false);
	}

	/// <summary>
	/// Creates the directory that will hold a generation or pending-staging artifact, not the
	/// artifact itself.
	/// </summary>
	internal RetailOperationResult EnsureArtifactParentDirectory(RetailImportProcessLockLease liveLease, RetailImportPaths.V1PathToken artifact, CancellationToken cancellationToken)
	{
		if (!HasLiveTypedLease(liveLease) || artifact == null || artifact.Kind is not (RetailImportV1PathKind.GenerationArtifact or RetailImportV1PathKind.PendingStagingArtifact))
			return RetailOperationResult.Failed(TypedIoFailure());

		return EnsureDirectoryCore(artifact, cancellationToken, true);
	}

	/// <summary>
	/// Lease-checked entry for atomically replacing a writable document.
	/// </summary>
	internal RetailOperationResult WriteAtomic(RetailImportProcessLockLease liveLease, RetailImportPaths.V1PathToken document, byte[] payload, CancellationToken cancellationToken)
	{
		if (!HasLiveTypedLease(liveLease) || !IsWritableDocumentToken(document))
			return RetailOperationResult.Failed(TypedIoFailure());

		return WriteAtomicCore(document, payload, cancellationToken);
	}

	/// <summary>
	/// Moves a pinned directory entry into the quarantine area under a name derived from nonce and
	/// returns an entry for its new location. The entry's pinned parent and directory descriptors
	/// are taken from it whether this succeeds or not.
	/// </summary>
	internal RetailOperationResult<RetailImportDirectoryEntry> Quarantine(RetailImportProcessLockLease liveLease, RetailImportDirectoryEntry entry, Guid nonce, RetailImportFaultInjection faults)
	{
		if (!HasLiveTypedLease(liveLease) || entry == null || nonce == Guid.Empty || faults == null || !useUnixDescriptors)
			return RetailOperationResult<RetailImportDirectoryEntry>.Failed(TypedIoFailure());

		if (!entry.TryTakePinnedDirectory(out var entryPath, out var parentDescriptor, out var entryDescriptor))
			return RetailOperationResult<RetailImportDirectoryEntry>.Failed(TypedIoFailure());

		var quarantineParent = -1;
		try
		{
			if (!IosRuntimeUnixNative.TryReadIdentity(entryDescriptor, unixLayout, out var entryIdentity) || !entryIdentity.IsDirectory)
				return RetailOperationResult<RetailImportDirectoryEntry>.Failed(TypedIoFailure());

			// Only the final name is needed, because the rename is made relative to the pinned
			// parent descriptor.
			var entryName = pathResolver.Resolve(entryPath).Split('/').Last();
			var quarantinePath = RetailImportPaths.QuarantineEntryPath(nonce);
			var quarantineComponents = pathResolver.Resolve(quarantinePath).Split('/');
			var quarantineName = quarantineComponents[quarantineComponents.Length - 1];
			// The quarantine parent is reached by the pinned walk. A case alias of the target name
			// refuses the move. Both parents are synced so the rename survives a crash.
			if (!TryOpenPinnedUnixDirectory(quarantineComponents.Take(quarantineComponents.Length - 1).ToArray(), out quarantineParent, out _)
				|| HasCaseAlias(quarantineParent, quarantineName)
				|| RetailDurableUnixNative.RenameAt(parentDescriptor, entryName, quarantineParent, quarantineName) != 0
				|| RetailDurableUnixNative.Sync(parentDescriptor) != 0
				|| RetailDurableUnixNative.Sync(quarantineParent) != 0)
				return RetailOperationResult<RetailImportDirectoryEntry>.Failed(TypedIoFailure());

			// The quarantine parent descriptor is duplicated because the finally block closes the
			// original. The returned entry owns the duplicate.
			var duplicateParent = IosRuntimeUnixNative.Dup(quarantineParent);
			if (duplicateParent < 0)
				return RetailOperationResult<RetailImportDirectoryEntry>.Failed(TypedIoFailure());

			var quarantined = new RetailImportDirectoryEntry(quarantinePath, RetailImportDirectoryEntryKind.Directory, duplicateParent, entryDescriptor);
			// The new entry now owns the directory descriptor, so the finally block must not close
			// it.
			entryDescriptor = -1;
			faults.Hit(RetailImportFailpoint.QuarantineEntryRenamed);
			return RetailOperationResult<RetailImportDirectoryEntry>.Success(quarantined);
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return RetailOperationResult<RetailImportDirectoryEntry>.Failed(TypedIoFailure());
		}
		finally
		{
			if (entryDescriptor >= 0)
				IosRuntimeUnixNative.Close(entryDescriptor);

			if (parentDescriptor >= 0)
				IosRuntimeUnixNative.Close(parentDescriptor);

			if (quarantineParent >= 0)
				IosRuntimeUnixNative.Close(quarantineParent);
		}
	}

	/// <summary>
	/// Deletes a quarantined directory through its pinned descriptor and then removes its name from
	/// the parent. Entries of any other kind are refused after the start failpoint fires.
	/// </summary>
	internal RetailOperationResult Purge(RetailImportProcessLockLease liveLease, RetailImportDirectoryEntry entry, RetailImportFaultInjection faults)
	{
		if (!HasLiveTypedLease(liveLease) || entry == null || faults == null || !useUnixDescriptors || !entry.TryTakePinnedDirectory(out var entryPath, out var parentDescriptor, out var entryDescriptor))
			return RetailOperationResult.Failed(TypedIoFailure());

		try
		{
			faults.Hit(RetailImportFailpoint.QuarantinePurgeStarted);
			if (entryPath.Kind != RetailImportV1PathKind.QuarantineEntry || !PurgePinnedDirectory(entryDescriptor))
				return RetailOperationResult.Failed(TypedIoFailure());

			// The directory descriptor is closed before the directory is removed by name, and set
			// to -1 so the finally block does not close it again.
			IosRuntimeUnixNative.Close(entryDescriptor);
			entryDescriptor = -1;
			var entryName = pathResolver.Resolve(entryPath).Split('/').Last();
			if (RetailDurableUnixNative.UnlinkAt(parentDescriptor, entryName, RetailDurableUnixNative.RemoveDirectoryFlag) != 0 || RetailDurableUnixNative.Sync(parentDescriptor) != 0)
				return RetailOperationResult.Failed(TypedIoFailure());

			return RetailOperationResult.Success();
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return RetailOperationResult.Failed(TypedIoFailure());
		}
		finally
		{
			if (entryDescriptor >= 0)
				IosRuntimeUnixNative.Close(entryDescriptor);

			if (parentDescriptor >= 0)
				IosRuntimeUnixNative.Close(parentDescriptor);
		}
	}

	/// <summary>
	/// Recursive delete through descriptors that stops on anything unexpected. Every child must
	/// open. Non-directory children must be regular files with exactly one link. Case-alias names,
	/// or "." and ".." in the enumeration, abort it.
	/// </summary>
	private bool PurgePinnedDirectory(int directory)
	{
		foreach (var name in RetailDurableUnixNative.EnumerateDirectoryNames(directory))
		{
			if (name == "." || name == ".." || HasCaseAlias(directory, name))
				return false;

			var child = IosRuntimeUnixNative.OpenAt(directory, name, unixLayout.FileFlags, 0);
			if (child < 0)
				return false;

			try
			{
				if (!IosRuntimeUnixNative.TryReadIdentity(child, unixLayout, out var identity))
					return false;

				// Subdirectories are emptied first and then removed. A failure partway leaves
				// whatever has not yet been deleted.
				if (identity.IsDirectory)
				{
					if (!PurgePinnedDirectory(child) || RetailDurableUnixNative.UnlinkAt(directory, name, RetailDurableUnixNative.RemoveDirectoryFlag) != 0)
						return false;
				}
				else if (!IsSingleLinkedRegular(identity) || RetailDurableUnixNative.UnlinkAt(directory, name, 0) != 0)
					return false;
			}
			finally
			{
				IosRuntimeUnixNative.Close(child);
			}
		}

		return RetailDurableUnixNative.Sync(directory) == 0;
	}

	/// <summary>
	/// False for a disposed instance, a null lease, or a lease bound to another instance. The
	/// disposed flag is read without the lock.
	/// </summary>
	private bool HasLiveTypedLease(RetailImportProcessLockLease lease)
	{
		return !disposed && lease != null && lease.IsBoundTo(this);
	}

	/// <summary>
	/// Directory kinds that EnsureDirectory accepts. Artifact kinds get in only through the
	/// artifact-parent path.
	/// </summary>
	private static bool IsDirectoryToken(RetailImportPaths.V1PathToken token)
	{
		return token != null && token.Kind is RetailImportV1PathKind.GenerationsDirectory
			or RetailImportV1PathKind.QuarantineDirectory
			or RetailImportV1PathKind.PendingDirectory
			or RetailImportV1PathKind.PendingItemsDirectory
			or RetailImportV1PathKind.GenerationDirectory
			or RetailImportV1PathKind.GenerationContentDirectory
			or RetailImportV1PathKind.PendingStagingDirectory
			or RetailImportV1PathKind.PendingStagingContentDirectory
			or RetailImportV1PathKind.PendingSealedDirectory
			or RetailImportV1PathKind.PendingSealedContentDirectory
			or RetailImportV1PathKind.PendingTombstone;
	}

	/// <summary>
	/// Rejects directories, special files and any file with more than one hard link.
	/// </summary>
	private static bool IsSingleLinkedRegular(IosUnixFileIdentity identity)
	{
		return identity.IsRegular && identity.LinkCount == 1;
	}

	private static bool IsReadableFileToken(RetailImportPaths.V1PathToken token)
	{
		return token != null && token.Kind is RetailImportV1PathKind.ActivePointer
			or RetailImportV1PathKind.PublishJournal
			or RetailImportV1PathKind.GenerationCatalog
			or RetailImportV1PathKind.GenerationReceipts
			or RetailImportV1PathKind.GenerationArtifact
			or RetailImportV1PathKind.PendingStagingArtifact
			or RetailImportV1PathKind.PendingSealedArtifact
			or RetailImportV1PathKind.PendingStagingSeal
			or RetailImportV1PathKind.PendingSeal
			or RetailImportV1PathKind.PendingConsumeMarker
			or RetailImportV1PathKind.PendingLegacyMigrationMarker;
	}

	/// <summary>
	/// Document kinds that WriteAtomic may replace. Artifact and seal kinds outside this list
	/// cannot be written through it.
	/// </summary>
	private static bool IsWritableDocumentToken(RetailImportPaths.V1PathToken token)
	{
		return token != null && token.Kind is RetailImportV1PathKind.ActivePointer
			or RetailImportV1PathKind.PublishJournal
			or RetailImportV1PathKind.GenerationCatalog
			or RetailImportV1PathKind.GenerationReceipts
			or RetailImportV1PathKind.PendingStagingSeal
			or RetailImportV1PathKind.PendingLegacyMigrationMarker;
	}

	/// <summary>
	/// Same failure as IoFailure, exposed internally for the lease-checked entry points.
	/// </summary>
	internal static RetailImportFailure TypedIoFailure()
	{
		return new RetailImportFailure(RetailImportErrorCode.SanitizedIoFailure, null, null, RetailImportDiagnosticCode.None);
	}

	/// <summary>
	/// Idempotent. The descriptors are captured and the flag is set under the lock, and the
	/// descriptors are closed after the lock is released. Later calls through ThrowIfDisposed or
	/// HasLiveTypedLease fail.
	/// </summary>
	public void Dispose()
	{
		var rootToClose = -1;
		var parentToClose = -1;
		lock (sync)
		{
			if (disposed)
				return;

			disposed = true;
			rootToClose = rootDescriptor;
			rootDescriptor = -1;
			parentToClose = outerParentDescriptor;
		}

		if (rootToClose >= 0)
			IosRuntimeUnixNative.Close(rootToClose);

		if (parentToClose >= 0)
			IosRuntimeUnixNative.Close(parentToClose);
	}

	/// <summary>
	/// Opens "import.lock" in the pinned root, creating it with mode 0600 if absent. The file must
	/// be a regular file with one link, and it is returned as a read/write stream.
	/// </summary>
	private RetailOperationResult<FileStream> OpenUnixProcessLockFile()
	{
		if (rootDescriptor < 0 || !IosRuntimeUnixNative.TryReadIdentity(rootDescriptor, unixLayout, out var pinnedIdentity) || !pinnedIdentity.IsDirectory || !pinnedIdentity.SameNodeAndType(rootIdentity))
			return RetailOperationResult<FileStream>.Failed(IoFailure());

		// A differently cased "import.lock" makes the open fail instead of sharing or shadowing
		// that file.
		if (HasCaseAlias(rootDescriptor, "import.lock"))
			return RetailOperationResult<FileStream>.Failed(IoFailure());

		var descriptor = IosRuntimeUnixNative.OpenAt(rootDescriptor, "import.lock", RetailDurableUnixNative.OpenReadWriteFlags, 0);
		var created = false;
		if (descriptor < 0 && Marshal.GetLastWin32Error() == UnixMissingEntry)
		{
			descriptor = IosRuntimeUnixNative.OpenAt(rootDescriptor, "import.lock", RetailDurableUnixNative.CreateNewReadWriteFlags, UnixOwnerFileMode);
			created = descriptor >= 0;
		}

		// Only a newly created file gets its mode set. An existing file keeps its mode.
		if (created && RetailDurableUnixNative.ChangeMode(descriptor, UnixOwnerFileMode) != 0)
		{
			IosRuntimeUnixNative.Close(descriptor);
			return RetailOperationResult<FileStream>.Failed(IoFailure());
		}

		if (descriptor < 0 || !IosRuntimeUnixNative.TryReadIdentity(descriptor, unixLayout, out var identity) || !IsSingleLinkedRegular(identity))
		{
			if (descriptor >= 0)
				IosRuntimeUnixNative.Close(descriptor);

			return RetailOperationResult<FileStream>.Failed(IoFailure());
		}

		var handle = new SafeFileHandle(new IntPtr(descriptor), true);
		try
		{
			return RetailOperationResult<FileStream>.Success(new FileStream(handle, FileAccess.ReadWrite, 81920, false));
		}
		catch
		{
			// If the FileStream cannot be built, the handle is disposed, which closes the
			// descriptor, before the exception is rethrown.
			handle.Dispose();
			throw;
		}
	}

	private RetailOperationResult<FileStream> OpenManagedProcessLockFile()
	{
		return RetailOperationResult<FileStream>.Failed(IoFailure());
	}

	/// <summary>
	/// Opens the parent through the pinned walk. An existing directory gets its storage policy
	/// checked. Otherwise the last component is created with mode 0700. After creation it does not
	/// stop early: it records only the first failure and still runs chmod, identity binding,
	/// policy, syncs and the checkpoint.
	/// </summary>
	private RetailOperationResult EnsureUnixDirectory(string relativePath, CancellationToken cancellationToken, ref bool published)
	{
		var components = relativePath.Split('/');
		var parentComponents = components.Take(components.Length - 1).ToArray();
		var parentDescriptor = -1;
		var directoryDescriptor = -1;
		try
		{
			if (!TryOpenPinnedUnixDirectory(parentComponents, out parentDescriptor, out var parentIdentity))
				return FailedIo();

			var name = components[components.Length - 1];
			// An existing entry must be a directory. A regular file with that name fails.
			directoryDescriptor = IosRuntimeUnixNative.OpenAt(parentDescriptor, name, unixLayout.DirectoryFlags, 0);
			if (directoryDescriptor >= 0)
			{
				if (!IosRuntimeUnixNative.TryReadIdentity(directoryDescriptor, unixLayout, out var existingIdentity) || !existingIdentity.IsDirectory)
					return FailedIo();

				// Policy is applied recursively while observing cancellation. After that, both the
				// parent path and the entry must still be bound to the identities seen before.
				var policyResult = ApplyStoragePolicy(RetailImportPaths.ResolveUnderRoot(displayRoot, relativePath), true, true, cancellationToken);
				// If binding fails after a failed policy, the policy failure is returned. If
				// binding fails after a successful policy, an I/O failure is returned.
				if (!VerifyUnixParentBinding(parentComponents, parentIdentity) || !IsExpectedUnixDirectory(parentDescriptor, name, existingIdentity))
					return policyResult.Succeeded ? FailedIo() : policyResult;

				return policyResult;
			}

			// Only an absent name leads to creation. Permission or other errors fail straight
			// away.
			if (Marshal.GetLastWin32Error() != UnixMissingEntry)
				return FailedIo();

			cancellationToken.ThrowIfCancellationRequested();
			if (RetailDurableUnixNative.MkdirAt(parentDescriptor, name, UnixOwnerDirectoryMode) != 0)
				return FailedIo();

			// From here on the directory exists, so cancellation is ignored and failures are
			// accumulated instead of aborting.
			published = true;
			RetailOperationResult firstFailure = null;
			var createdIdentity = default(IosUnixFileIdentity);
			var createdBound = false;
			directoryDescriptor = IosRuntimeUnixNative.OpenAt(parentDescriptor, name, unixLayout.DirectoryFlags, 0);
			if (directoryDescriptor < 0)
				PreserveFirstFailure(ref firstFailure, FailedIo());
			else
			{
				if (RetailDurableUnixNative.ChangeMode(directoryDescriptor, UnixOwnerDirectoryMode) != 0)
					PreserveFirstFailure(ref firstFailure, FailedIo());

				// The identity of the created directory is read through its descriptor and then
				// confirmed by looking it up again by name in the parent.
				if (!IosRuntimeUnixNative.TryReadIdentity(directoryDescriptor, unixLayout, out createdIdentity) || !createdIdentity.IsDirectory)
					PreserveFirstFailure(ref firstFailure, FailedIo());
				else
					createdBound = IsExpectedUnixDirectory(parentDescriptor, name, createdIdentity);
			}

			if (!createdBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			var parentBound = VerifyUnixParentBinding(parentComponents, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			var fullPath = RetailImportPaths.ResolveUnderRoot(displayRoot, relativePath);
			// Policy is applied only when both the created directory and the parent path are still
			// bound. It runs without observing cancellation.
			if (createdBound && parentBound)
				PreserveFirstFailure(ref firstFailure, ApplyStoragePolicy(fullPath, true, false, cancellationToken));

			parentBound = VerifyUnixParentBinding(parentComponents, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (createdBound && !IsExpectedUnixDirectory(parentDescriptor, name, createdIdentity))
				PreserveFirstFailure(ref firstFailure, FailedIo());

			var parentPath = Path.GetDirectoryName(fullPath);
			// Two syncs are made: one through the pinned parent descriptor and one through the
			// path-based durability service. The path sync runs only while the path still leads to
			// the same parent.
			var pinnedSync = SyncPinnedDirectory(parentDescriptor);
			PreserveFirstFailure(ref firstFailure, pinnedSync);
			var pathSync = RetailOperationResult.Success();
			parentBound = VerifyUnixParentBinding(parentComponents, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (parentBound)
			{
				pathSync = SyncDirectory(parentPath, false, cancellationToken);
				PreserveFirstFailure(ref firstFailure, pathSync);
			}

			// The AfterDirectorySync checkpoint fires only when both syncs succeeded.
			if (pinnedSync.Succeeded && pathSync.Succeeded)
				PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.AfterDirectorySync, false, cancellationToken));

			if (!VerifyUnixParentBinding(parentComponents, parentIdentity) || (createdBound && !IsExpectedUnixDirectory(parentDescriptor, name, createdIdentity)))
				PreserveFirstFailure(ref firstFailure, FailedIo());

			// Success requires no recorded failure.
			return firstFailure ?? RetailOperationResult.Success();
		}
		finally
		{
			if (directoryDescriptor >= 0)
				IosRuntimeUnixNative.Close(directoryDescriptor);

			if (parentDescriptor >= 0)
				IosRuntimeUnixNative.Close(parentDescriptor);
		}
	}

	/// <summary>
	/// Managed counterpart of EnsureUnixDirectory. Identities come from handles opened by path, and
	/// parent and directory bindings are checked again around each step.
	/// </summary>
	private RetailOperationResult EnsureManagedDirectory(string relativePath, CancellationToken cancellationToken, ref bool published)
	{
		var fullPath = RetailImportPaths.ResolveUnderRoot(displayRoot, relativePath);
		var parentPath = Path.GetDirectoryName(fullPath);
		SafeFileHandle parentHandle = null;
		try
		{
			if (!TryVerifyManagedDirectory(parentPath))
				return FailedIo();

			parentHandle = OpenManagedEntry(parentPath, true);
			if (parentHandle == null || parentHandle.IsInvalid || !TryReadManagedIdentity(parentHandle, out var parentIdentity) || !parentIdentity.IsDirectory)
				return FailedIo();

			// An existing directory is verified and has its policy checked. The ordering of
			// failures is the same as in the Unix branch.
			if (Directory.Exists(fullPath))
			{
				if (!TryVerifyManagedDirectory(fullPath) || !TryCaptureManagedIdentity(fullPath, true, out var existingIdentity))
					return FailedIo();

				var policyResult = ApplyStoragePolicy(fullPath, true, true, cancellationToken);
				if (!VerifyManagedBinding(parentPath, true, parentIdentity) || !VerifyManagedBinding(fullPath, true, existingIdentity))
					return policyResult.Succeeded ? FailedIo() : policyResult;

				return policyResult;
			}

			cancellationToken.ThrowIfCancellationRequested();
			// Directory.CreateDirectory could create ancestors, but the parent has already been
			// verified to exist with no links in its path.
			Directory.CreateDirectory(fullPath);
			published = true;
			RetailOperationResult firstFailure = null;
			var createdIdentity = default(RetailManagedFileIdentity);
			// The created directory must pass the no-link walk and yield a directory identity
			// before later steps rely on it.
			var createdBound = TryVerifyManagedDirectory(fullPath) && TryCaptureManagedIdentity(fullPath, true, out createdIdentity);
			if (!createdBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			var parentBound = VerifyManagedBinding(parentPath, true, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (createdBound && parentBound)
				PreserveFirstFailure(ref firstFailure, ApplyStoragePolicy(fullPath, true, false, cancellationToken));

			parentBound = VerifyManagedBinding(parentPath, true, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (createdBound && !VerifyManagedBinding(fullPath, true, createdIdentity))
				PreserveFirstFailure(ref firstFailure, FailedIo());

			// The parent handle is synced first, then the parent path through the durability
			// service.
			var pinnedSync = SyncPinnedDirectory(parentHandle);
			PreserveFirstFailure(ref firstFailure, pinnedSync);
			var pathSync = RetailOperationResult.Success();
			parentBound = VerifyManagedBinding(parentPath, true, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (parentBound)
			{
				pathSync = SyncDirectory(parentPath, false, cancellationToken);
				PreserveFirstFailure(ref firstFailure, pathSync);
			}

			if (pinnedSync.Succeeded && pathSync.Succeeded)
				PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.AfterDirectorySync, false, cancellationToken));

			if (!VerifyManagedBinding(parentPath, true, parentIdentity) || (createdBound && !VerifyManagedBinding(fullPath, true, createdIdentity)))
				PreserveFirstFailure(ref firstFailure, FailedIo());

			return firstFailure ?? RetailOperationResult.Success();
		}
		finally
		{
			parentHandle?.Dispose();
		}
	}

	/// <summary>
	/// Writes the payload to a new hidden temporary in the target's parent, flushes it, and checks
	/// the bytes again by name. It applies policy to the temporary and then renames it over the
	/// target. After that it applies policy to the published file and syncs the parent. Before
	/// publishing, any failure unlinks the temporary; after publishing, failures are accumulated.
	/// </summary>
	private RetailOperationResult WriteAtomicUnix(string relativePath, byte[] payload, CancellationToken cancellationToken, ref bool published)
	{
		var components = relativePath.Split('/');
		var parentComponents = components.Take(components.Length - 1).ToArray();
		var targetName = components[components.Length - 1];
		var parentDescriptor = -1;
		var temporaryDescriptor = -1;
		string temporaryName = null;
		var temporaryIdentity = default(IosUnixFileIdentity);
		var temporaryExists = false;
		try
		{
			// The target must be absent or a regular file with one link before anything is
			// created.
			if (!TryOpenPinnedUnixDirectory(parentComponents, out parentDescriptor, out var parentIdentity) || !IsSafeUnixTarget(parentDescriptor, targetName))
				return FailedIo();

			// A document at the root level has no parent components, so the root path itself is
			// used.
			var parentPath = parentComponents.Length != 0
				? RetailImportPaths.ResolveUnderRoot(displayRoot, string.Join('/', parentComponents))
				: displayRoot;

			// Each attempt uses a random name. A creation failure that is not a name clash ends
			// the write; a successful creation always leaves the loop through break or a return.
			for (var attempt = 0; attempt < MaximumCreateAttempts; attempt++)
			{
				temporaryName = ".nhri-" + Guid.NewGuid().ToString("N") + ".tmp";
				temporaryDescriptor = RetailDurableUnixNative.OpenAt(parentDescriptor, temporaryName, RetailDurableUnixNative.CreateNewWriteFlags, UnixOwnerFileMode);
				if (temporaryDescriptor < 0)
				{
					// For error code 17 the loop tries another name. For any other error, the
					// write fails.
					if (Marshal.GetLastWin32Error() == 17)
						continue;

					return FailedIo();
				}

				// From here on, the finally block unlinks the temporary unless it has been renamed
				// onto the target.
				temporaryExists = true;
				if (RetailDurableUnixNative.ChangeMode(temporaryDescriptor, UnixOwnerFileMode) != 0)
					return FailedIo();

				// The stream writes through its own duplicate of the descriptor.
				// temporaryDescriptor stays open for identity reads after the stream has been
				// disposed.
				var writeDescriptor = IosRuntimeUnixNative.Dup(temporaryDescriptor);
				if (writeDescriptor < 0)
					return FailedIo();

				using (var writeHandle = new SafeFileHandle(new IntPtr(writeDescriptor), true))
				using (var writeStream = new FileStream(writeHandle, FileAccess.Write, 81920, false))
				{
					checkpoint?.Invoke(RetailDurableWriteCheckpoint.AfterTemporaryCreated);
					cancellationToken.ThrowIfCancellationRequested();
					writeStream.Write(payload, 0, payload.Length);
					// Flush(true) asks for the data to reach the disk, not just the OS buffers,
					// before the identity is read.
					writeStream.Flush(true);
					if (!IosRuntimeUnixNative.TryReadIdentity(temporaryDescriptor, unixLayout, out temporaryIdentity) || !temporaryIdentity.IsRegular)
						return FailedIo();

					checkpoint?.Invoke(RetailDurableWriteCheckpoint.AfterPayloadFlushed);
					cancellationToken.ThrowIfCancellationRequested();
					// The temporary is reopened by name and compared with the recorded identity
					// and the payload bytes. This catches a swapped or modified file.
					if (!IsExpectedUnixPayload(parentDescriptor, temporaryName, temporaryIdentity, payload))
						return FailedIo();
				}

				// The loop is left after the first temporary that is created and verified.
				break;
			}

			// Reached when all eight attempts clashed and no temporary was created.
			if (!temporaryExists)
				return FailedIo();

			cancellationToken.ThrowIfCancellationRequested();
			if (!VerifyUnixParentBinding(parentComponents, parentIdentity) || !IsExpectedUnixPayload(parentDescriptor, temporaryName, temporaryIdentity, payload))
				return FailedIo();

			var temporaryPath = Path.Combine(parentPath, temporaryName);
			// Storage policy is applied to the temporary non-recursively, and cancellation is
			// observed. A failed policy is returned as it is.
			var temporaryPolicy = ApplyStoragePolicy(temporaryPath, false, true, cancellationToken);
			if (!temporaryPolicy.Succeeded)
				return temporaryPolicy;

			if (!VerifyUnixParentBinding(parentComponents, parentIdentity) || !IsExpectedUnixPayload(parentDescriptor, temporaryName, temporaryIdentity, payload))
				return FailedIo();

			// Checkpoints before publishing are invoked directly. Exceptions they throw reach
			// WriteAtomicCore, which maps them to Cancelled or an I/O failure.
			checkpoint?.Invoke(RetailDurableWriteCheckpoint.AfterTemporaryPolicyApplied);
			cancellationToken.ThrowIfCancellationRequested();
			if (!VerifyUnixParentBinding(parentComponents, parentIdentity) || !IsExpectedUnixPayload(parentDescriptor, temporaryName, temporaryIdentity, payload))
				return FailedIo();

			checkpoint?.Invoke(RetailDurableWriteCheckpoint.BeforePublish);
			cancellationToken.ThrowIfCancellationRequested();
			// The last gate before the rename: parent binding, temporary contents and target
			// suitability are all checked again just before the replacement.
			if (!VerifyUnixParentBinding(parentComponents, parentIdentity)
				|| !IsExpectedUnixPayload(parentDescriptor, temporaryName, temporaryIdentity, payload)
				|| !IsSafeUnixTarget(parentDescriptor, targetName)
				|| RetailDurableUnixNative.RenameAt(parentDescriptor, temporaryName, parentDescriptor, targetName) != 0)
				return FailedIo();

			// The temporary name no longer exists after the rename, so the finally block must not
			// unlink it.
			temporaryExists = false;
			published = true;
			RetailOperationResult firstFailure = null;
			PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.AfterPublish, false, cancellationToken));
			var parentBound = VerifyUnixParentBinding(parentComponents, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			// An Unsafe inspection (wrong node or unreadable) skips the policy on the published
			// file. A Modified inspection still applies it, but the failure is recorded.
			var publishedInspection = InspectUnixPayload(parentDescriptor, targetName, temporaryIdentity, payload);
			if (publishedInspection != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			var targetPath = RetailImportPaths.ResolveUnderRoot(displayRoot, relativePath);
			if (parentBound && publishedInspection != RetailPayloadInspection.Unsafe)
			{
				var publishedPolicy = ApplyStoragePolicy(targetPath, false, false, cancellationToken);
				PreserveFirstFailure(ref firstFailure, publishedPolicy);
				if (publishedPolicy.Succeeded)
					PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.AfterPublishedPolicyApplied, false, cancellationToken));
			}

			parentBound = VerifyUnixParentBinding(parentComponents, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (InspectUnixPayload(parentDescriptor, targetName, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.BeforeDirectorySync, false, cancellationToken));
			parentBound = VerifyUnixParentBinding(parentComponents, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (InspectUnixPayload(parentDescriptor, targetName, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			// The parent is synced by descriptor and, while the path is still bound, by path, so
			// the rename is durable.
			var pinnedSync = SyncPinnedDirectory(parentDescriptor);
			PreserveFirstFailure(ref firstFailure, pinnedSync);
			var pathSync = RetailOperationResult.Success();
			parentBound = VerifyUnixParentBinding(parentComponents, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (parentBound)
			{
				pathSync = SyncDirectory(parentPath, false, cancellationToken);
				PreserveFirstFailure(ref firstFailure, pathSync);
			}

			if (!VerifyUnixParentBinding(parentComponents, parentIdentity) || InspectUnixPayload(parentDescriptor, targetName, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (pinnedSync.Succeeded && pathSync.Succeeded)
				PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.AfterDirectorySync, false, cancellationToken));

			if (!VerifyUnixParentBinding(parentComponents, parentIdentity) || InspectUnixPayload(parentDescriptor, targetName, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			// A published file with any recorded failure still reports that failure, even though
			// the replacement has happened.
			return firstFailure ?? RetailOperationResult.Success();
		}
		finally
		{
			// This runs only when a temporary was created and not published. Errors from the
			// unlink are ignored.
			if (temporaryExists && parentDescriptor >= 0 && temporaryName != null)
				RetailDurableUnixNative.UnlinkAt(parentDescriptor, temporaryName, 0);

			if (temporaryDescriptor >= 0)
				IosRuntimeUnixNative.Close(temporaryDescriptor);

			if (parentDescriptor >= 0)
				IosRuntimeUnixNative.Close(parentDescriptor);
		}
	}

	/// <summary>
	/// Managed counterpart of WriteAtomicUnix. It uses FileStream with CreateNew and WriteThrough
	/// for the temporary and File.Move with overwrite for publishing, checking the parent handle
	/// binding and the payload between steps.
	/// </summary>
	private RetailOperationResult WriteAtomicManaged(string relativePath, byte[] payload, CancellationToken cancellationToken, ref bool published)
	{
		var targetPath = RetailImportPaths.ResolveUnderRoot(displayRoot, relativePath);
		var parentPath = Path.GetDirectoryName(targetPath);
		string temporaryPath = null;
		var temporaryIdentity = default(RetailManagedFileIdentity);
		SafeFileHandle parentHandle = null;
		FileStream temporaryStream = null;
		var temporaryExists = false;
		try
		{
			if (!TryVerifyManagedDirectory(parentPath) || !IsSafeManagedTarget(targetPath))
				return FailedIo();

			parentHandle = OpenManagedEntry(parentPath, true);
			if (parentHandle == null || parentHandle.IsInvalid || !TryReadManagedIdentity(parentHandle, out var parentIdentity) || !parentIdentity.IsDirectory)
				return FailedIo();

			for (var attempt = 0; attempt < MaximumCreateAttempts; attempt++)
			{
				temporaryPath = Path.Combine(parentPath, ".nhri-" + Guid.NewGuid().ToString("N") + ".tmp");
				try
				{
					// The share flags let the later reads by path and the move proceed while this
					// stream stays open until the finally block.
					temporaryStream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete, 81920, FileOptions.WriteThrough);
				}
				catch (IOException) when (File.Exists(temporaryPath))
				{
					// A creation failure where the file exists is treated as a name clash and
					// retried. Other IO errors leave the method.
					continue;
				}

				temporaryExists = true;
				checkpoint?.Invoke(RetailDurableWriteCheckpoint.AfterTemporaryCreated);
				cancellationToken.ThrowIfCancellationRequested();
				temporaryStream.Write(payload, 0, payload.Length);
				temporaryStream.Flush(true);
				if (!TryReadManagedIdentity(temporaryStream.SafeFileHandle, out temporaryIdentity) || temporaryIdentity.IsDirectory)
					return FailedIo();

				checkpoint?.Invoke(RetailDurableWriteCheckpoint.AfterPayloadFlushed);
				cancellationToken.ThrowIfCancellationRequested();
				// Unlike the Unix loop, a verification failure here does not retry with another
				// name. It returns a failure and the finally block deletes the temporary.
				if (VerifyManagedBinding(parentPath, true, parentIdentity) && InspectManagedPayload(temporaryPath, temporaryIdentity, payload) == RetailPayloadInspection.Expected)
					break;

				return FailedIo();
			}

			if (!temporaryExists)
				return FailedIo();

			cancellationToken.ThrowIfCancellationRequested();
			if (!VerifyManagedBinding(parentPath, true, parentIdentity) || InspectManagedPayload(temporaryPath, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				return FailedIo();

			var temporaryPolicy = ApplyStoragePolicy(temporaryPath, false, true, cancellationToken);
			if (!temporaryPolicy.Succeeded)
				return temporaryPolicy;

			if (!VerifyManagedBinding(parentPath, true, parentIdentity) || InspectManagedPayload(temporaryPath, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				return FailedIo();

			checkpoint?.Invoke(RetailDurableWriteCheckpoint.AfterTemporaryPolicyApplied);
			cancellationToken.ThrowIfCancellationRequested();
			if (!VerifyManagedBinding(parentPath, true, parentIdentity) || InspectManagedPayload(temporaryPath, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				return FailedIo();

			checkpoint?.Invoke(RetailDurableWriteCheckpoint.BeforePublish);
			cancellationToken.ThrowIfCancellationRequested();
			if (!VerifyManagedBinding(parentPath, true, parentIdentity) || InspectManagedPayload(temporaryPath, temporaryIdentity, payload) != RetailPayloadInspection.Expected || !IsSafeManagedTarget(targetPath))
				return FailedIo();

			// Replaces any existing target. IsSafeManagedTarget has just ruled out a link or a
			// directory at that path.
			File.Move(temporaryPath, targetPath, true);
			temporaryExists = false;
			published = true;
			RetailOperationResult firstFailure = null;
			PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.AfterPublish, false, cancellationToken));
			var parentBound = VerifyManagedBinding(parentPath, true, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			var publishedInspection = InspectManagedPayload(targetPath, temporaryIdentity, payload);
			if (publishedInspection != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			// Policy on the published file is skipped when the inspection found the wrong node or
			// could not read it.
			if (parentBound && publishedInspection != RetailPayloadInspection.Unsafe)
			{
				var publishedPolicy = ApplyStoragePolicy(targetPath, false, false, cancellationToken);
				PreserveFirstFailure(ref firstFailure, publishedPolicy);
				if (publishedPolicy.Succeeded)
					PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.AfterPublishedPolicyApplied, false, cancellationToken));
			}

			parentBound = VerifyManagedBinding(parentPath, true, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (InspectManagedPayload(targetPath, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.BeforeDirectorySync, false, cancellationToken));
			parentBound = VerifyManagedBinding(parentPath, true, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (InspectManagedPayload(targetPath, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			var pinnedSync = SyncPinnedDirectory(parentHandle);
			PreserveFirstFailure(ref firstFailure, pinnedSync);
			var pathSync = RetailOperationResult.Success();
			parentBound = VerifyManagedBinding(parentPath, true, parentIdentity);
			if (!parentBound)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (parentBound)
			{
				pathSync = SyncDirectory(parentPath, false, cancellationToken);
				PreserveFirstFailure(ref firstFailure, pathSync);
			}

			if (!VerifyManagedBinding(parentPath, true, parentIdentity) || InspectManagedPayload(targetPath, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			if (pinnedSync.Succeeded && pathSync.Succeeded)
				PreserveFirstFailure(ref firstFailure, InvokeCheckpoint(RetailDurableWriteCheckpoint.AfterDirectorySync, false, cancellationToken));

			if (!VerifyManagedBinding(parentPath, true, parentIdentity) || InspectManagedPayload(targetPath, temporaryIdentity, payload) != RetailPayloadInspection.Expected)
				PreserveFirstFailure(ref firstFailure, FailedIo());

			return firstFailure ?? RetailOperationResult.Success();
		}
		finally
		{
			// The stream is closed before the delete so that the temporary can be removed. Delete
			// errors are swallowed because the result has already been decided.
			temporaryStream?.Dispose();
			parentHandle?.Dispose();
			if (temporaryExists && temporaryPath != null)
			{
				try
				{
					File.Delete(temporaryPath);
				}
				catch (Exception exception) when (IsBoundaryException(exception))
				{
				}
			}
		}
	}

	/// <summary>
	/// Runs the storage policy on a path and turns a null or failed result into a storage-policy
	/// failure. When observeCancellation is true, cancellation is rethrown. When it is false,
	/// cancellation is a boundary exception and becomes a storage-policy failure.
	/// </summary>
	private RetailOperationResult ApplyStoragePolicy(string path, bool recursive, bool observeCancellation, CancellationToken cancellationToken)
	{
		try
		{
			if (observeCancellation)
				cancellationToken.ThrowIfCancellationRequested();

			var result = storagePolicy.ApplyAndVerify(path, recursive);
			if (result == null || !result.Succeeded)
				return FailedStoragePolicy();

			if (observeCancellation)
				cancellationToken.ThrowIfCancellationRequested();

			return RetailOperationResult.Success();
		}
		catch (OperationCanceledException) when (observeCancellation && cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return FailedStoragePolicy();
		}
	}

	/// <summary>
	/// Runs the optional checkpoint hook and maps boundary exceptions to an I/O failure. Other
	/// exception types still propagate. Every call here passes observeCancellation as false.
	/// </summary>
	private RetailOperationResult InvokeCheckpoint(RetailDurableWriteCheckpoint point, bool observeCancellation, CancellationToken cancellationToken)
	{
		try
		{
			if (observeCancellation)
				cancellationToken.ThrowIfCancellationRequested();

			checkpoint?.Invoke(point);
			if (observeCancellation)
				cancellationToken.ThrowIfCancellationRequested();

			return RetailOperationResult.Success();
		}
		catch (OperationCanceledException) when (observeCancellation && cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return FailedIo();
		}
	}

	/// <summary>
	/// Keeps the earliest failure. For example, recording A and then B leaves A. Null or successful
	/// results never overwrite or fill the slot.
	/// </summary>
	private static void PreserveFirstFailure(ref RetailOperationResult firstFailure, RetailOperationResult result)
	{
		if (firstFailure == null && result != null && !result.Succeeded)
			firstFailure = result;
	}

	/// <summary>
	/// Path-based directory sync through the injected durability service. A null or failed result
	/// becomes an I/O failure.
	/// </summary>
	private RetailOperationResult SyncDirectory(string directory, bool observeCancellation, CancellationToken cancellationToken)
	{
		try
		{
			if (observeCancellation)
				cancellationToken.ThrowIfCancellationRequested();

			var result = directoryDurability.Sync(directory);
			if (result == null || !result.Succeeded)
				return FailedIo();

			if (observeCancellation)
				cancellationToken.ThrowIfCancellationRequested();

			return RetailOperationResult.Success();
		}
		catch (OperationCanceledException) when (observeCancellation && cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return FailedIo();
		}
	}

	/// <summary>
	/// A negative descriptor counts as a failed sync.
	/// </summary>
	private static RetailOperationResult SyncPinnedDirectory(int descriptor)
	{
		try
		{
			return descriptor >= 0 && RetailDurableUnixNative.Sync(descriptor) == 0 ? RetailOperationResult.Success() : FailedIo();
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return FailedIo();
		}
	}

	/// <summary>
	/// With a Unix layout, the handle value is used as the descriptor and must fit in an int.
	/// Otherwise only Windows is supported; other platforms return failure.
	/// </summary>
	private static RetailOperationResult SyncPinnedDirectory(SafeFileHandle handle)
	{
		try
		{
			if (handle == null || handle.IsInvalid)
				return FailedIo();

			if (IosRuntimeUnixNative.TryGetCurrentLayout(out _))
			{
				var descriptor = handle.DangerousGetHandle().ToInt64();
				return descriptor >= 0 && descriptor <= int.MaxValue && RetailDurableUnixNative.Sync((int)descriptor) == 0 ? RetailOperationResult.Success() : FailedIo();
			}

			return OperatingSystem.IsWindows() && RetailDurableWindowsNative.Sync(handle) ? RetailOperationResult.Success() : FailedIo();
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return FailedIo();
		}
	}

	/// <summary>
	/// Walks the given components from the pinned root. Each component must have no case alias and
	/// must be a directory. On success, the caller owns the returned descriptor. An empty array
	/// returns a fresh descriptor for the root itself.
	/// </summary>
	private bool TryOpenPinnedUnixDirectory(string[] components, out int descriptor, out IosUnixFileIdentity identity)
	{
		descriptor = -1;
		identity = default;
		if (disposed || rootDescriptor < 0 || !IosRuntimeUnixNative.TryReadIdentity(rootDescriptor, unixLayout, out var pinnedIdentity) || !pinnedIdentity.IsDirectory || !pinnedIdentity.SameNodeAndType(rootIdentity))
			return false;

		// Opening "." gives a separate descriptor for the root, so closing descriptors during the
		// walk never closes rootDescriptor.
		var current = IosRuntimeUnixNative.OpenAt(rootDescriptor, ".", unixLayout.DirectoryFlags, 0);
		if (current < 0)
			return false;

		try
		{
			foreach (var component in components)
			{
				if (HasCaseAlias(current, component))
					return false;

				var next = IosRuntimeUnixNative.OpenAt(current, component, unixLayout.DirectoryFlags, 0);
				if (next < 0 || !IosRuntimeUnixNative.TryReadIdentity(next, unixLayout, out var nextIdentity) || !nextIdentity.IsDirectory)
				{
					if (next >= 0)
						IosRuntimeUnixNative.Close(next);

					return false;
				}

				// Each intermediate descriptor is closed as soon as the next one is open, so at
				// most two are held at once.
				IosRuntimeUnixNative.Close(current);
				current = next;
			}

			if (!IosRuntimeUnixNative.TryReadIdentity(current, unixLayout, out identity) || !identity.IsDirectory)
				return false;

			descriptor = current;
			current = -1;
			return true;
		}
		finally
		{
			if (current >= 0)
				IosRuntimeUnixNative.Close(current);
		}
	}

	/// <summary>
	/// Walks from "/" through nativeRoot and the components by path, independently of the pinned
	/// descriptors. It checks that the path-visible tree still leads to the root and then to the
	/// expected parent. The path-based policy and sync calls depend on that.
	/// </summary>
	private bool VerifyUnixParentBinding(string[] components, IosUnixFileIdentity expected)
	{
		var current = -1;
		try
		{
			if (!TryOpenUnixDirectory(nativeRoot, unixLayout, out current, out var openedRootIdentity) || !openedRootIdentity.SameNodeAndType(rootIdentity))
				return false;

			foreach (var component in components)
			{
				var next = IosRuntimeUnixNative.OpenAt(current, component, unixLayout.DirectoryFlags, 0);
				if (next < 0 || !IosRuntimeUnixNative.TryReadIdentity(next, unixLayout, out var nextIdentity) || !nextIdentity.IsDirectory)
				{
					if (next >= 0)
						IosRuntimeUnixNative.Close(next);

					return false;
				}

				IosRuntimeUnixNative.Close(current);
				current = next;
			}

			return IosRuntimeUnixNative.TryReadIdentity(current, unixLayout, out var finalIdentity) && finalIdentity.IsDirectory && finalIdentity.SameNodeAndType(expected);
		}
		finally
		{
			if (current >= 0)
				IosRuntimeUnixNative.Close(current);
		}
	}

	/// <summary>
	/// True if some entry differs from expectedName only by letter case. For example, expecting
	/// "import.lock" with "Import.Lock" present gives true, and the exact name alone gives false.
	/// An enumeration error also returns true, so callers treat an unreadable directory as a
	/// conflict.
	/// </summary>
	private static bool HasCaseAlias(int parentDescriptor, string expectedName)
	{
		try
		{
			foreach (var name in RetailDurableUnixNative.EnumerateDirectoryNames(parentDescriptor))
				if (!StringComparer.Ordinal.Equals(name, expectedName) && StringComparer.OrdinalIgnoreCase.Equals(name, expectedName))
					return true;

			return false;
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return true;
		}
	}

	/// <summary>
	/// An absent name is acceptable as a target. An existing entry must be a regular file with one
	/// link.
	/// </summary>
	private bool IsSafeUnixTarget(int parentDescriptor, string name)
	{
		var descriptor = IosRuntimeUnixNative.OpenAt(parentDescriptor, name, unixLayout.FileFlags, 0);
		if (descriptor < 0)
			return Marshal.GetLastWin32Error() == UnixMissingEntry;

		try
		{
			return IosRuntimeUnixNative.TryReadIdentity(descriptor, unixLayout, out var identity) && IsSingleLinkedRegular(identity);
		}
		finally
		{
			IosRuntimeUnixNative.Close(descriptor);
		}
	}

	/// <summary>
	/// True when the name under the parent opens as a directory with the expected device/inode.
	/// </summary>
	private bool IsExpectedUnixDirectory(int parentDescriptor, string name, IosUnixFileIdentity expectedIdentity)
	{
		var descriptor = IosRuntimeUnixNative.OpenAt(parentDescriptor, name, unixLayout.DirectoryFlags, 0);
		if (descriptor < 0)
			return false;

		try
		{
			return IosRuntimeUnixNative.TryReadIdentity(descriptor, unixLayout, out var identity) && identity.IsDirectory && identity.SameNodeAndType(expectedIdentity);
		}
		finally
		{
			IosRuntimeUnixNative.Close(descriptor);
		}
	}

	/// <summary>
	/// Only Expected counts as a match. Both Modified and Unsafe give false.
	/// </summary>
	private bool IsExpectedUnixPayload(int parentDescriptor, string name, IosUnixFileIdentity expectedIdentity, byte[] expectedPayload)
	{
		return InspectUnixPayload(parentDescriptor, name, expectedIdentity, expectedPayload) == RetailPayloadInspection.Expected;
	}

	/// <summary>
	/// Opens the path as a directory or a file, reads its identity, and requires its kind to match
	/// the request. The handle is always released.
	/// </summary>
	private static bool TryCaptureManagedIdentity(string path, bool directory, out RetailManagedFileIdentity identity)
	{
		identity = default;
		SafeFileHandle handle = null;
		try
		{
			handle = OpenManagedEntry(path, directory);
			return handle != null && !handle.IsInvalid && TryReadManagedIdentity(handle, out identity) && identity.IsDirectory == directory;
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return false;
		}
		finally
		{
			handle?.Dispose();
		}
	}

	private static bool VerifyManagedBinding(string path, bool directory, RetailManagedFileIdentity expected)
	{
		return TryCaptureManagedIdentity(path, directory, out var identity) && identity.SameNodeAndType(expected);
	}

	/// <summary>
	/// Classifies a file by path. Unsafe means it cannot be opened or read, is a directory, or has
	/// a different node. Modified means the same node but different length or bytes. Expected means
	/// identical. For example, a 10-byte payload against a 12-byte file gives Modified without
	/// reading the file.
	/// </summary>
	private static RetailPayloadInspection InspectManagedPayload(string path, RetailManagedFileIdentity expectedIdentity, byte[] expectedPayload)
	{
		SafeFileHandle handle = null;
		try
		{
			handle = OpenManagedEntry(path, false);
			if (handle == null || handle.IsInvalid || !TryReadManagedIdentity(handle, out var identity) || identity.IsDirectory || !identity.SameNodeAndType(expectedIdentity))
				return RetailPayloadInspection.Unsafe;

			if (identity.Length != expectedPayload.Length)
				return RetailPayloadInspection.Modified;

			using (var stream = new FileStream(handle, FileAccess.Read, 81920, false))
			{
				// The FileStream now owns the handle. Clearing the local stops a second dispose in
				// the finally block.
				handle = null;
				return PayloadMatches(stream, expectedPayload) ? RetailPayloadInspection.Expected : RetailPayloadInspection.Modified;
			}
		}
		catch (Exception exception) when (IsBoundaryException(exception))
		{
			return RetailPayloadInspection.Unsafe;
		}
		finally
		{
			handle?.Dispose();
		}
	}

	/// <summary>
	/// Opens a path with the layout's directory or file flags on Unix, or through the Windows
	/// native helper. Returns null when the open fails or the platform is neither of these.
	/// </summary>
	private static SafeFileHandle OpenManagedEntry(string path, bool directory)
	{
		if (IosRuntimeUnixNative.TryGetCurrentLayout(out var layout))
		{
			var flags = directory ? layout.DirectoryFlags : layout.FileFlags;
			var descriptor = IosRuntimeUnixNative.Open(path, flags, 0);
			if (descriptor >= 0)
				return new SafeFileHandle(new IntPtr(descriptor), true);

			return null;
		}

		if (!OperatingSystem.IsWindows())
			return null;

		return RetailDurableWindowsNative.Open(path, directory);
	}

	/// <summary>
	/// On Unix, the Unix identity is copied into a managed identity, and only directories and
	/// regular files are accepted. On Windows, the native helper supplies the identity.
	/// </summary>
	private static bool TryReadManagedIdentity(SafeFileHandle handle, out RetailManagedFileIdentity identity)
	{
		identity = default;
		if (IosRuntimeUnixNative.TryGetCurrentLayout(out var layout))
		{
			var descriptor = handle.DangerousGetHandle().ToInt64();
			if (descriptor < 0 || descriptor > int.MaxValue || !IosRuntimeUnixNative.TryReadIdentity((int)descriptor, layout, out var unixIdentity))
				return false;

			identity = new RetailManagedFileIdentity(unixIdentity.Device, unixIdentity.Inode, unixIdentity.IsDirectory, unixIdentity.Length);
			return unixIdentity.IsDirectory || unixIdentity.IsRegular;
		}

		return OperatingSystem.IsWindows() && RetailDurableWindowsNative.TryReadIdentity(handle, out identity);
	}

	/// <summary>
	/// Compares the stream with the payload in chunks and then requires end of stream. For example,
	/// a 200000-byte payload uses an 81920-byte buffer and reads 81920, 81920 and 36160 bytes. An
	/// empty payload uses a 1-byte buffer, skips the loop and passes only for an empty file.
	/// </summary>
	private static bool PayloadMatches(Stream stream, byte[] expectedPayload)
	{
		var buffer = new byte[Math.Min(81920, Math.Max(1, expectedPayload.Length))];
		var offset = 0;
		while (offset < expectedPayload.Length)
		{
			var read = stream.Read(buffer, 0, Math.Min(buffer.Length, expectedPayload.Length - offset));
			if (read == 0)
				return false;

			for (var i = 0; i < read; i++)
				if (buffer[i] != expectedPayload[offset + i])
					return false;

			offset += read;
		}

		// Any byte after the expected length means the file is longer than the payload.
		return stream.ReadByte() == -1;
	}

	/// <summary>
	/// Opens an absolute path by walking from "/" one directory at a time. Components that are
	/// empty, "." or ".." are refused, so "/a//b" or a trailing slash fails. Every component must
	/// be a directory.
	/// </summary>
	private static bool TryOpenUnixDirectory(string path, IosUnixFileLayout layout, out int descriptor, out IosUnixFileIdentity identity)
	{
		descriptor = -1;
		identity = default;
		if (string.IsNullOrEmpty(path) || path[0] != '/')
			return false;

		var current = IosRuntimeUnixNative.Open("/", layout.DirectoryFlags, 0);
		if (current < 0)
			return false;

		try
		{
			var components = path != "/" ? path.Substring(1).Split('/') : Array.Empty<string>();
			foreach (var component in components)
			{
				if (string.IsNullOrEmpty(component) || component == "." || component == "..")
					return false;

				var next = IosRuntimeUnixNative.OpenAt(current, component, layout.DirectoryFlags, 0);
				if (next < 0 || !IosRuntimeUnixNative.TryReadIdentity(next, layout, out var nextIdentity) || !nextIdentity.IsDirectory)
				{
					if (next >= 0)
						IosRuntimeUnixNative.Close(next);

					return false;
				}

				IosRuntimeUnixNative.Close(current);
				current = next;
			}

			if (!IosRuntimeUnixNative.TryReadIdentity(current, layout, out identity) || !identity.IsDirectory)
				return false;

			descriptor = current;
			current = -1;
			return true;
		}
		finally
		{
			if (current >= 0)
				IosRuntimeUnixNative.Close(current);
		}
	}

	/// <summary>
	/// Rejects values that are empty, not fully qualified, or contain NUL or control characters.
	/// display is the full path; native is the form with the Apple system alias applied.
	/// </summary>
	private static bool TryNormalizeRoot(string value, out string display, out string native)
	{
		display = null;
		native = null;
		if (string.IsNullOrEmpty(value) || !Path.IsPathFullyQualified(value) || value.Contains('\0') || value.Any(char.IsControl))
			return false;

		display = Path.GetFullPath(value);
		native = NormalizeDarwinSystemAlias(display);
		return true;
	}

	/// <summary>
	/// Platforms where a missing Unix layout makes Open fail instead of falling back to managed
	/// I/O.
	/// </summary>
	private static bool IsUnixPlatform()
	{
		return OperatingSystem.IsMacOS() || OperatingSystem.IsLinux() || OperatingSystem.IsIOS() || OperatingSystem.IsTvOS() || OperatingSystem.IsMacCatalyst();
	}

	/// <summary>
	/// On Apple platforms, rewrites "/var", "/tmp" and "/etc" paths to their "/private" form so the
	/// component walk goes through that form. For example, "/var/x" becomes "/private/var/x", while
	/// "/variant" is unchanged because a '/' must follow the alias.
	/// </summary>
	private static string NormalizeDarwinSystemAlias(string path)
	{
		if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsIOS() && !OperatingSystem.IsTvOS() && !OperatingSystem.IsMacCatalyst())
			return path;

		foreach (var alias in new[] { "/var", "/tmp", "/etc" })
			if (path == alias || path.StartsWith(alias + "/", StringComparison.Ordinal))
				return "/private" + path;

		return path;
	}

	/// <summary>
	/// Walks every component after the path root and requires each prefix to exist as a directory
	/// with no link target. The path root itself is not checked.
	/// </summary>
	private static bool TryVerifyManagedDirectory(string path)
	{
		if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
			return false;

		var root = Path.GetPathRoot(path);
		if (string.IsNullOrEmpty(root))
			return false;

		var current = root;
		var relative = path.Substring(root.Length);
		foreach (var component in relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
		{
			current = Path.Combine(current, component);
			var info = new DirectoryInfo(current);
			if (!info.Exists || info.LinkTarget != null)
				return false;
		}

		return true;
	}

	/// <summary>
	/// A missing path passes because LinkTarget is null and no directory exists there. A link or a
	/// directory at the path fails.
	/// </summary>
	private static bool IsSafeManagedTarget(string path)
	{
		var info = new FileInfo(path);
		if (info.LinkTarget != null)
			return false;

		return !Directory.Exists(path);
	}

	/// <summary>
	/// The ObjectDisposedException it throws is itself a boundary exception, so callers turn it
	/// into a failure result.
	/// </summary>
	private void ThrowIfDisposed()
	{
		if (disposed)
			throw new ObjectDisposedException(nameof(RetailImportDurableFileSystem));
	}

	/// <summary>
	/// Exceptions that are converted into failure results instead of propagating.
	/// OperationCanceledException is in the set, so cancellation that no earlier filter handles
	/// becomes an I/O failure.
	/// </summary>
	private static bool IsBoundaryException(Exception exception)
	{
		return exception is IOException
			or UnauthorizedAccessException
			or ArgumentException
			or NotSupportedException
			or ObjectDisposedException
			or OverflowException
			or PlatformNotSupportedException
			or System.Security.SecurityException
			or OperationCanceledException;
	}

	/// <summary>
	/// Failure result for Open, carrying the sanitized I/O code.
	/// </summary>
	private static RetailOperationResult<RetailImportDurableFileSystem> FailedFileSystem()
	{
		return RetailOperationResult<RetailImportDurableFileSystem>.Failed(IoFailure());
	}

	private static RetailOperationResult FailedIo()
	{
		return RetailOperationResult.Failed(IoFailure());
	}

	/// <summary>
	/// Failure carrying only the storage-policy error code. The other arguments are null.
	/// </summary>
	private static RetailOperationResult FailedStoragePolicy()
	{
		return RetailOperationResult.Failed(new RetailImportFailure(RetailImportErrorCode.StoragePolicyFailure, null, null, RetailImportDiagnosticCode.None));
	}

	/// <summary>
	/// Failure carrying only the cancellation code. It is used only while nothing has been
	/// published.
	/// </summary>
	private static RetailOperationResult Cancelled()
	{
		return RetailOperationResult.Failed(new RetailImportFailure(RetailImportErrorCode.Cancelled, null, null, RetailImportDiagnosticCode.None));
	}

	/// <summary>
	/// Failure carrying only the sanitized I/O code, with no path or detail attached.
	/// </summary>
	private static RetailImportFailure IoFailure()
	{
		return new RetailImportFailure(RetailImportErrorCode.SanitizedIoFailure, null, null, RetailImportDiagnosticCode.None);
	}
}
