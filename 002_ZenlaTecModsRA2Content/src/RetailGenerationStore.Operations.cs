/*
 * Keeps imported content as numbered generations on disk and switches between them by rewriting a
 * single pointer file. Prepare builds a generation from validated archives and maps. It copies
 * each one through a sealed staging area and then through hash-checked reads, and returns a token
 * that keeps the process lock. Publish consumes that token, writes the journal and then the
 * pointer, removes the replaced generation, and reopens the result. OpenActive and Validate check
 * the catalog and receipts against the pointer's hashes and re-hash every artifact to classify the
 * generation. Recover settles an interrupted publication, and ResetConfirmed deletes everything.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ZenlaTec.Mods.RA2.Content;

public enum RetailPublishDisposition { Published, RolledBack, Failed }

/// <summary>
/// Missing means there is no active.ptr. The other values mirror
/// RetailGenerationValidationDisposition, as OpenActiveCore maps them.
/// </summary>
public enum RetailActiveOpenDisposition { Missing, Ready, RepairRequired, Invalid, Inconclusive }

public enum RetailGenerationValidationDisposition { Ready, RepairRequired, Invalid, Inconclusive }

internal enum RetailImportProcessLockAcquireDisposition { Acquired, Busy, Failed }

/// <summary>Hash-checked reads of one generation's artifacts.</summary>
public interface IRetailCatalogArtifactSource : IDisposable
{
	Stream OpenVerifiedRead(RetailCatalogArtifact artifact);
}

/// <summary>A root archive the archive graph validated, by length and SHA-256, and how to read it again.</summary>
internal sealed record RetailValidatedArchive(string LogicalName, RetailContentGroup Group, long Length, string Sha256,
	Func<Stream> OpenRead);

/// <summary>Reads a published generation's content directory through leased descriptors.</summary>
internal sealed class RetailGenerationArtifactSource : IRetailCatalogArtifactSource
{
	/// <summary>
	/// Null once disposed. OpenVerifiedRead reads it volatilely, and Dispose swaps it out so the
	/// owner is released only once.
	/// </summary>
	IosRuntimeRootDirectoryOwner? root;

	internal RetailGenerationArtifactSource(IosRuntimeRootDirectoryOwner root) => this.root = root;

	/// <summary>The stream is rewound and its bytes matched the catalog's length and SHA-256 when it was handed out.</summary>
	public Stream OpenVerifiedRead(RetailCatalogArtifact artifact)
	{
		var owner = Volatile.Read(ref root) ?? throw new ObjectDisposedException(nameof(RetailGenerationArtifactSource));
		if (artifact is null)
			throw new ArgumentNullException(nameof(artifact));
		// The path must split into components and the owner must accept a retain before a lease is
		// requested. Either failure gives IOException.
		if (!IosRuntimeResourcePath.TrySplit(artifact.CanonicalGenerationRelativePath, out var components) || !owner.TryRetain())
			throw new IOException("The generation artifact could not be opened safely.");
		var lease = IosRuntimeResourceRoot.AcquireRegularFileRetained(owner, artifact.CanonicalGenerationRelativePath, components);
		if (!lease.Succeeded)
			throw new IOException("The generation artifact could not be opened safely.");
		using var retained = lease.Value;
		// Length is compared with the catalog before any hashing, so a file whose size changed is
		// rejected without being read.
		if (retained.Length != artifact.Length)
			throw new InvalidDataException("The generation artifact length changed.");
		var stream = retained.OpenVerifiedRead();
		try
		{
			// Hashing reads to the end of the stream, which is why the stream is rewound below.
			// Lowercase hex matches the form the catalog records.
			if (!StringComparer.Ordinal.Equals(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), artifact.Sha256))
				throw new InvalidDataException("The generation artifact digest changed.");
			retained.VerifyUnchanged();
			stream.Position = 0;
			return stream;
		}
		catch
		{
			// Any failure after the stream opens, including a digest mismatch or a failed
			// VerifyUnchanged, disposes the stream before rethrowing. The retained lease is
			// disposed by its using either way.
			stream.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Only the first call sees a non-null root, so Release runs at most once. After that,
	/// OpenVerifiedRead throws ObjectDisposedException.
	/// </summary>
	public void Dispose() => Interlocked.Exchange(ref root, null)?.Release();
}

/// <summary>
/// The durable store of imported generations under one root: active.ptr names the published
/// generation, publish.journal records a publication in progress, generations/g-&lt;epoch&gt;-&lt;guid&gt;/
/// holds each generation's catalog, receipts and content. Every operation holds the import.lock
/// process lock while it runs.
/// </summary>
public sealed class RetailGenerationStore : IDisposable
{
	/// <summary>
	/// Stored in each group receipt and in the receipt document. The Maps group records
	/// MapValidatorVersion, and every other group records this one.
	/// </summary>
	const int ArchiveValidatorVersion = 1;
	const int MapValidatorVersion = 1;
	/// <summary>
	/// The byte cap for every document read here: active.ptr, the catalog, the receipts and the
	/// journal.
	/// </summary>
	const long MaximumDocumentBytes = 128L * 1024 * 1024;

	readonly RetailImportDurableFileSystem fileSystem;
	readonly RetailImportProcessLock processLock;
	/// <summary>
	/// 0 while the store is live and 1 after Dispose. It is swapped with Interlocked so teardown
	/// runs only once.
	/// </summary>
	int disposed;

	RetailGenerationStore(RetailImportDurableFileSystem fileSystem, RetailImportProcessLock processLock)
	{
		this.fileSystem = fileSystem;
		this.processLock = processLock;
	}

	/// <summary>Opens the store at an existing absolute root directory.</summary>
	public static RetailOperationResult<RetailGenerationStore> Open(string root, IRetailStoragePolicy storagePolicy,
		IRetailDirectoryDurability directoryDurability)
	{
		var opened = RetailImportDurableFileSystem.Open(root, storagePolicy, directoryDurability);
		if (!opened.Succeeded)
			return RetailOperationResult<RetailGenerationStore>.Failed(opened.Failure!);
		var processLock = RetailImportProcessLock.Open(opened.Value);
		// If the lock cannot be opened, the already opened file system is disposed so that no
		// handle outlives the failed Open.
		if (!processLock.Succeeded)
		{
			opened.Value.Dispose();
			return RetailOperationResult<RetailGenerationStore>.Failed(processLock.Failure!);
		}

		return RetailOperationResult<RetailGenerationStore>.Success(new RetailGenerationStore(opened.Value, processLock.Value));
	}

	internal void RequireLiveStore()
	{
		if (Volatile.Read(ref disposed) != 0)
			throw new ObjectDisposedException(nameof(RetailGenerationStore));
	}

	/// <summary>A token or session used with another store, or twice.</summary>
	internal static RetailImportFailure CapabilityFailure() =>
		new(RetailImportErrorCode.StoragePolicyFailure, null, null, RetailImportDiagnosticCode.None);

	/// <summary>
	/// Used when acquisition did not succeed and the lock reported no failure of its own.
	/// </summary>
	static RetailImportFailure Busy() =>
		new(RetailImportErrorCode.StoragePolicyFailure, null, null, RetailImportDiagnosticCode.SecurityScopeDenied);

	RetailOperationResult<RetailImportProcessLockLease> Acquire()
	{
		RequireLiveStore();
		// The acquisition result is disposed on return either way. Only when it reports Acquired
		// is the lease taken out of it and returned.
		using var acquired = processLock.TryAcquire();
		return acquired.Disposition == RetailImportProcessLockAcquireDisposition.Acquired
			? RetailOperationResult<RetailImportProcessLockLease>.Success(acquired.TakeLease())
			: RetailOperationResult<RetailImportProcessLockLease>.Failed(acquired.Failure ?? Busy());
	}

	/// <summary>
	/// Stages a validated import as a new, unpublished generation: its archives and maps are copied
	/// into a pending staging item and sealed, then moved into the generation through hash-checked
	/// reads, and its catalog and receipts written. The result keeps the process lock until it is
	/// published or disposed (which removes the staged generation).
	/// </summary>
	internal RetailOperationResult<PreparedRetailGeneration> Prepare(RetailProfileValidation validation,
		Ra2RuntimeContract contract, ImmutableArray<RetailValidatedArchive> archives, ImmutableArray<RetailValidatedMap> maps,
		CancellationToken cancellationToken)
	{
		// Profiles are checked before the lock is taken, so a mismatch never touches the disk.
		if (validation is null || contract is null || contract.ProfileId != validation.SelectedProfile)
			return RetailOperationResult<PreparedRetailGeneration>.Failed(RetailRuntimeContractFailures.ProfileMismatch());
		var leaseResult = Acquire();
		if (!leaseResult.Succeeded)
			return RetailOperationResult<PreparedRetailGeneration>.Failed(leaseResult.Failure!);
		var lease = leaseResult.Value;
		var nonce = Guid.NewGuid();
		string? stagedId = null;
		long epoch = 0;
		try
		{
			// The pointer is captured now and becomes Previous, which Publish compares to spot a
			// pointer that moved in between. A pointer that cannot be read counts as none here.
			var previous = ReadPointer(lease, out _);
			// The epoch is one above every stored generation, so the new directory does not reuse
			// an existing epoch. Overflow throws OverflowException, which the catch below turns
			// into a failure.
			epoch = NextEpoch(lease, previous);
			stagedId = RetailImportPaths.NewGenerationId(epoch);
			var pendingId = RetailImportPaths.CreatePendingId(nonce);
			// Builds the catalog, the receipt and the source list in memory only. Nothing is
			// written until the directories below exist.
			var generation = BuildGeneration(validation, contract, archives, maps, epoch, pendingId);
			// The directories are ensured parent before child. The first one that fails stops
			// Prepare, and the finally block cleans up.
			foreach (var directory in new[] { RetailImportPaths.PendingDirectoryPath(), RetailImportPaths.PendingItemsDirectoryPath(),
				RetailImportPaths.PendingStagingDirectoryPath(nonce), RetailImportPaths.PendingStagingContentDirectoryPath(nonce),
				RetailImportPaths.GenerationsDirectoryPath(), RetailImportPaths.GenerationDirectoryPath(stagedId, epoch),
				RetailImportPaths.GenerationContentDirectoryPath(stagedId, epoch) })
				if (fileSystem.EnsureDirectory(lease, directory, cancellationToken) is { Succeeded: false } failed)
					return Fail(failed.Failure!);

			var sealedArtifacts = ImmutableArray.CreateBuilder<RetailPendingArtifact>();
			var candidates = ImmutableArray.CreateBuilder<RetailCandidateArtifact>();
			// First copy: each source is written into staging with its expected length and
			// SHA-256. The source stream is closed as soon as its copy is written.
			foreach (var (artifact, safeBasename, open) in generation.Sources)
			{
				var stagedPath = artifact.CanonicalGenerationRelativePath;
				using (var source = open())
					if (fileSystem.WriteArtifact(lease, RetailImportPaths.PendingStagingArtifactPath(nonce, stagedPath), source,
						artifact.Length, artifact.Sha256, cancellationToken) is { Succeeded: false } failed)
						return Fail(failed.Failure!);
				// The index is the artifact's position in the seal, and the staged path matches
				// the artifact's generation-relative path.
				sealedArtifacts.Add(new RetailPendingArtifact(sealedArtifacts.Count, safeBasename, stagedPath, artifact.Group,
					artifact.Length, artifact.Sha256));
				candidates.Add(new RetailCandidateArtifact(artifact.LogicalName, stagedPath, artifact.Group, artifact.Length, artifact.Sha256));
			}

			// The seal is written atomically only after every artifact is staged. It records the
			// pending id, the time, the staged artifacts and their total bytes.
			var seal = new RetailPendingSeal(RetailImportMetadataCodec.SchemaVersion, pendingId, DateTimeOffset.UtcNow,
				sealedArtifacts.ToImmutable(), sealedArtifacts.Sum(artifact => artifact.Length));
			if (fileSystem.WriteAtomic(lease, RetailImportPaths.PendingStagingSealPath(nonce), RetailImportMetadataCodec.Encode(seal),
				cancellationToken) is { Succeeded: false } sealFailed)
				return Fail(sealFailed.Failure!);
			// The candidate catalog mirrors the generation catalog but is read from staging. Its
			// readiness comes from the same group and map receipts.
			var candidate = RetailCandidateValidation.Create(new RetailCandidateCatalog(validation.SelectedProfile, contract,
				candidates.ToImmutable(), generation.Catalog.Groups, generation.Catalog.Maps, generation.Catalog.MapResidentUsage),
				Readiness(generation.Catalog.Groups, generation.Catalog.Maps));
			// Second copy: each artifact is read back from the sealed staging copy through
			// verified reads and written into the generation's content directory. The generation
			// therefore never copies straight from the original sources.
			using (var staged = new RetailCandidateArtifactSource(pendingId, new RetailCandidateSourceRootCapability(
				fileSystem.ResolveDirectory(RetailImportPaths.PendingStagingContentDirectoryPath(nonce)))))
				foreach (var artifact in candidate.Catalog.Artifacts)
				{
					using var read = staged.OpenVerifiedRead(artifact);
					if (fileSystem.WriteArtifact(lease, RetailImportPaths.GenerationArtifactPath(stagedId, epoch,
						artifact.CanonicalStagedRelativePath), read, artifact.Length, artifact.Sha256, cancellationToken) is { Succeeded: false } failed)
						return Fail(failed.Failure!);
				}

			// Staging is removed once the generation has its own copies. Removal is best effort
			// and reports nothing.
			RemoveDirectory(lease, RetailImportPaths.PendingStagingDirectoryPath(nonce));
			var catalogBytes = RetailImportMetadataCodec.Encode(generation.Catalog);
			var receiptBytes = RetailImportMetadataCodec.Encode(generation.Receipt);
			foreach (var (document, bytes) in new[] { (RetailImportPaths.GenerationCatalogPath(stagedId, epoch), catalogBytes),
				(RetailImportPaths.GenerationReceiptsPath(stagedId, epoch), receiptBytes) })
				if (fileSystem.WriteAtomic(lease, document, bytes, cancellationToken) is { Succeeded: false } failed)
					return Fail(failed.Failure!);
			// The proposed pointer carries the hashes of the exact catalog and receipt bytes just
			// written. OpenActiveCore compares them before decoding anything.
			var proposed = new ActiveGenerationPointer(RetailImportMetadataCodec.SchemaVersion, stagedId, epoch,
				generation.Receipt.CommitId, Sha256(catalogBytes), Sha256(receiptBytes));
			var data = new PreparedGenerationData(proposed, previous, generation.Catalog, generation.Receipt);
			var prepared = new PreparedRetailGeneration(new PreparedMintToken(this, lease, data));
			// Clearing the local hands the lease to the token, so the finally block neither
			// releases the lock nor removes the staged generation.
			lease = null;
			return RetailOperationResult<PreparedRetailGeneration>.Success(prepared);
		}
		catch (Exception exception) when (exception is ArgumentException or IOException or InvalidDataException or OverflowException)
		{
			// Only the listed exception types become a sanitized I/O failure. The finally block
			// still cleans up.
			return Fail(new RetailImportFailure(RetailImportErrorCode.SanitizedIoFailure));
		}
		finally
		{
			// A non-null lease means Prepare did not succeed. In that case staging and any partial
			// generation are removed and the lock is released.
			if (lease is not null)
			{
				RemoveDirectory(lease, RetailImportPaths.PendingStagingDirectoryPath(nonce));
				if (stagedId is not null)
					RemoveDirectory(lease, RetailImportPaths.GenerationDirectoryPath(stagedId, epoch));
				lease.Dispose();
			}
		}

		static RetailOperationResult<PreparedRetailGeneration> Fail(RetailImportFailure failure) =>
			RetailOperationResult<PreparedRetailGeneration>.Failed(failure);
	}

	sealed record StagedGeneration(RetailGenerationCatalog Catalog, RetailGenerationReceipt Receipt,
		ImmutableArray<(RetailCatalogArtifact Artifact, string SafeBasename, Func<Stream> Open)> Sources);

	static StagedGeneration BuildGeneration(RetailProfileValidation validation, Ra2RuntimeContract contract,
		ImmutableArray<RetailValidatedArchive> archives, ImmutableArray<RetailValidatedMap> maps, long epoch, string pendingId)
	{
		// Keeps only maps whose UID the validation lists, collapses duplicates to the first
		// occurrence, and orders the rest by ordinal UID. For example, UIDs "b", "a", "a" with
		// only "a" validated give one receipt, "a".
		var evidence = validation.Maps.Select(map => map.CanonicalMapUid).ToHashSet(StringComparer.Ordinal);
		var mapReceipts = maps.Where(map => evidence.Contains(map.Evidence.CanonicalMapUid))
			.GroupBy(map => map.Evidence.CanonicalMapUid).Select(same => same.First())
			.OrderBy(map => map.Evidence.CanonicalMapUid, StringComparer.Ordinal)
			.Select(map =>
			{
				var usage = RetailMapResidentUsageMeterV1.Measure(map.Metadata, contract.MapFormatVersion);
				// The map's source SHA-256 and length fill both the source and the package fields.
				// The catalog artifact built from the receipt is therefore sized and hashed as the
				// original map bytes.
				return (Map: map, Receipt: new RetailMapReceipt(map.Evidence.CanonicalMapUid, map.Source.SourceSha256,
					map.Source.SourceSha256, map.Source.Length, map.Evidence.CanonicalMapUid, map.Evidence.CompatibleProfiles,
					map.Metadata, 1, 0, contract.MapFormatVersion, usage.MetadataBytes, usage.StringBytes, usage.StringEntries));
			}).ToImmutableArray();

		var sources = ImmutableArray.CreateBuilder<(RetailCatalogArtifact, string, Func<Stream>)>();
		var groups = ImmutableArray.CreateBuilder<RetailGroupReceipt>();
		// Every group value gets a receipt, including groups that are not Ready. Only Ready groups
		// add artifacts and entries.
		foreach (var group in Enum.GetValues<RetailContentGroup>())
		{
			var status = validation.Groups[group];
			var entries = ImmutableArray.CreateBuilder<RetailReceiptEntry>();
			if (status.Validation == RetailGroupValidation.Ready && group == RetailContentGroup.Maps)
			{
				foreach (var (map, receipt) in mapReceipts)
				{
					var artifact = new RetailCatalogArtifact(receipt.MapUid, RetailImportPaths.MapRelativePath(receipt.MapUid),
						group, receipt.CompressedBytes, receipt.PackageSha256);
					sources.Add((artifact, map.Source.SafeName, map.Source.OpenVerifiedRead));
					entries.Add(new RetailReceiptEntry(artifact.CanonicalGenerationRelativePath, artifact.Length, artifact.Sha256, null));
				}
			}
			else if (status.Validation == RetailGroupValidation.Ready)
			{
				// Archives of this group are taken in ordinal logical-name order, so the artifact
				// order in the catalog is deterministic.
				foreach (var archive in archives.Where(archive => archive.Group == group)
					.OrderBy(archive => archive.LogicalName, StringComparer.Ordinal))
				{
					var artifact = new RetailCatalogArtifact(archive.LogicalName,
						RetailMetadataValidation.GenerationRelativePath(archive.LogicalName, group), group, archive.Length, archive.Sha256);
					sources.Add((artifact, archive.LogicalName, archive.OpenRead));
					entries.Add(new RetailReceiptEntry(artifact.CanonicalGenerationRelativePath, artifact.Length, artifact.Sha256, null));
				}
			}

			// A failure is attached only to an Invalid group, and validation.GroupFailures is then
			// expected to hold that group.
			groups.Add(new RetailGroupReceipt(group, status.Validation, status.Recognition,
				status.Validation == RetailGroupValidation.Invalid ? validation.GroupFailures[group] : null,
				entries.ToImmutable(), group == RetailContentGroup.Maps ? MapValidatorVersion : ArchiveValidatorVersion));
		}

		var receipts = mapReceipts.Select(map => map.Receipt).ToImmutableArray();
		// The catalog and the receipt share one usage total, summed across all kept map receipts.
		var total = new MapResidentUsage(receipts.Sum(map => map.RetainedMetadataBytes), receipts.Sum(map => map.RetainedStringBytes),
			receipts.Sum(map => map.RetainedStringEntries));
		var groupReceipts = groups.ToImmutable();
		var catalog = new RetailGenerationCatalog(validation.SelectedProfile, contract,
			sources.Select(source => source.Item1).ToImmutableArray(), groupReceipts, receipts, total);
		// Each call makes a new commit id, which the proposed pointer also carries.
		var receiptDocument = new RetailGenerationReceipt(epoch, RetailImportPaths.NewCommitId(), pendingId, validation.SelectedProfile,
			contract, RetailFilenameCatalog.V1.DigestSha256, ArchiveValidatorVersion, MapValidatorVersion, groupReceipts, receipts, total);
		return new StagedGeneration(catalog, receiptDocument, sources.ToImmutable());
	}

	/// <summary>
	/// Moves active.ptr to the prepared generation. The journal is written first; a pointer that
	/// moved since the generation was prepared rolls the publication back. The previous generation
	/// is then removed and the new one opened and validated.
	/// </summary>
	public RetailPublishResult Publish(PreparedRetailGeneration prepared, CancellationToken cancellationToken)
	{
		RequireLiveStore();
		if (prepared is null)
			throw new ArgumentNullException(nameof(prepared));
		// The token can be consumed only once, and only by the store and file system that minted
		// it. After that its lease belongs to the session, which releases it when Publish returns
		// on any path.
		var consumed = prepared.TryConsumeFor(this, fileSystem);
		if (!consumed.Succeeded)
			return RetailPublishResult.Failed(consumed.Failure!);
		using var session = consumed.Value;
		var lease = session.Lease;
		var data = session.Data;
		var current = ReadPointer(lease, out _);
		// If active.ptr no longer names the generation seen at Prepare, the staged generation is
		// removed and RolledBack is returned. For example, a generation prepared over g-A finds
		// the pointer on g-B and rolls back.
		if (current?.GenerationId != data.Previous?.GenerationId)
		{
			RemoveDirectory(lease, RetailImportPaths.GenerationDirectoryPath(data.Proposed.GenerationId, data.Proposed.Epoch));
			return RetailPublishResult.RolledBack(new RetailImportFailure(RetailImportErrorCode.SourceChanged, null, null,
				RetailImportDiagnosticCode.PointerMismatch));
		}

		var artifacts = data.Catalog.Artifacts;
		// The journal is written in the Prepared state before the pointer moves, so Recover can
		// find a generation that the pointer never reached. Groups are distinct and sorted, and
		// paths are sorted ordinally.
		var journal = new RetailPublishJournal(RetailImportMetadataCodec.SchemaVersion, RetailPublishState.Prepared, data.Proposed.Epoch,
			data.Previous is not null, data.Previous?.GenerationId, data.Proposed.GenerationId, data.Proposed.CommitId,
			data.Receipt.SourcePendingId, artifacts.Select(artifact => artifact.Group).Distinct().OrderBy(group => group).ToImmutableArray(),
			artifacts.Select(artifact => artifact.CanonicalGenerationRelativePath).OrderBy(path => path, StringComparer.Ordinal).ToImmutableArray());
		var written = fileSystem.WriteAtomic(lease, RetailImportPaths.PublishJournalPath(), RetailImportMetadataCodec.Encode(journal), cancellationToken);
		if (written.Succeeded)
			written = fileSystem.WriteAtomic(lease, RetailImportPaths.ActivePointerPath(), RetailImportMetadataCodec.Encode(data.Proposed), cancellationToken);
		// A failed write counts as rolled back only when the pointer does not name the proposed
		// generation. If the pointer write landed but reported failure, publication carries on.
		if (!written.Succeeded && ReadPointer(lease, out _)?.GenerationId != data.Proposed.GenerationId)
		{
			RemoveDirectory(lease, RetailImportPaths.GenerationDirectoryPath(data.Proposed.GenerationId, data.Proposed.Epoch));
			return RetailPublishResult.RolledBack(written.Failure!);
		}

		// This write is not cancellable and its result is ignored. Recover only acts on journals
		// still in the Prepared state.
		fileSystem.WriteAtomic(lease, RetailImportPaths.PublishJournalPath(), RetailImportMetadataCodec.Encode(new RetailPublishJournal(
			journal.SchemaVersion, RetailPublishState.Published, journal.Epoch, journal.HasPreviousGeneration, journal.PreviousGenerationId,
			journal.ProposedGenerationId, journal.CommitId, journal.SourcePendingId, journal.AffectedGroups, journal.AffectedRelativePaths)),
			CancellationToken.None);
		// The replaced generation is removed only after the pointer has moved to the new one.
		if (data.Previous is { } replaced)
			RemoveDirectory(lease, RetailImportPaths.GenerationDirectoryPath(replaced.GenerationId, replaced.Epoch));

		// The new generation is reopened under the same lease and every artifact is re-hashed. Any
		// outcome other than Ready is reported as Failed, even though the pointer has already
		// moved.
		var opened = OpenActiveCore(lease);
		if (!opened.Succeeded)
			return RetailPublishResult.Failed(opened.Failure!);
		using var open = opened.Value;
		return open.Disposition == RetailActiveOpenDisposition.Ready
			? RetailPublishResult.Published(open.Ready!, open.Readiness!, open.TakeActiveSnapshot())
			: RetailPublishResult.Failed(open.Failure ?? CapabilityFailure());
	}

	/// <summary>
	/// Opens the published generation: Missing when nothing was published; a failure when active.ptr,
	/// the catalog or the receipts cannot be read or disagree; otherwise the snapshot with the outcome
	/// of re-hashing every artifact (Ready, RepairRequired or Invalid).
	/// </summary>
	public RetailOperationResult<RetailActiveOpenResult> OpenActive()
	{
		var leaseResult = Acquire();
		if (!leaseResult.Succeeded)
			return RetailOperationResult<RetailActiveOpenResult>.Failed(leaseResult.Failure!);
		using var lease = leaseResult.Value;
		return OpenActiveCore(lease);
	}

	RetailOperationResult<RetailActiveOpenResult> OpenActiveCore(RetailImportProcessLockLease lease)
	{
		// Unlike Prepare, Publish and Recover, which ignore the out failure, this path reports an
		// unreadable pointer as a failure.
		var pointer = ReadPointer(lease, out var pointerFailure);
		if (pointerFailure is not null)
			return RetailOperationResult<RetailActiveOpenResult>.Failed(pointerFailure);
		if (pointer is null)
			return RetailOperationResult<RetailActiveOpenResult>.Success(RetailActiveOpenResult.Missing());
		var catalogBytes = fileSystem.ReadFile(lease, RetailImportPaths.GenerationCatalogPath(pointer.GenerationId, pointer.Epoch), MaximumDocumentBytes);
		var receiptBytes = fileSystem.ReadFile(lease, RetailImportPaths.GenerationReceiptsPath(pointer.GenerationId, pointer.Epoch), MaximumDocumentBytes);
		// When both documents fail, the catalog's failure is the one reported.
		if (!catalogBytes.Succeeded || !receiptBytes.Succeeded)
			return RetailOperationResult<RetailActiveOpenResult>.Failed((catalogBytes.Failure ?? receiptBytes.Failure)!);
		// Raw bytes are hashed and compared before decoding, so a swapped or altered document is
		// refused without being parsed.
		if (!StringComparer.Ordinal.Equals(Sha256(catalogBytes.Value), pointer.CatalogSha256) ||
			!StringComparer.Ordinal.Equals(Sha256(receiptBytes.Value), pointer.ReceiptsSha256))
			return RetailOperationResult<RetailActiveOpenResult>.Failed(new RetailImportFailure(RetailImportErrorCode.ReceiptMismatch,
				null, null, RetailImportDiagnosticCode.PointerMismatch));
		var catalog = RetailImportMetadataCodec.DecodeRetailGenerationCatalog(catalogBytes.Value);
		var receipt = RetailImportMetadataCodec.DecodeRetailGenerationReceipt(receiptBytes.Value);
		if (!catalog.Succeeded || !receipt.Succeeded)
			return RetailOperationResult<RetailActiveOpenResult>.Failed((catalog.Failure ?? receipt.Failure)!);
		// The pointer-receipt agreement is checked first, then catalog-receipt, and the first
		// failure is returned.
		var agreement = RetailMetadataValidation.ValidatePointerReceipt(pointer, receipt.Value);
		if (agreement.Succeeded)
			agreement = RetailMetadataValidation.ValidateCatalogReceipt(catalog.Value, receipt.Value);
		if (!agreement.Succeeded)
			return RetailOperationResult<RetailActiveOpenResult>.Failed(agreement.Failure!);
		var root = fileSystem.OpenDirectoryRoot(lease, RetailImportPaths.GenerationContentDirectoryPath(pointer.GenerationId, pointer.Epoch));
		if (!root.Succeeded)
			return RetailOperationResult<RetailActiveOpenResult>.Failed(root.Failure!);
		// The snapshot gets its own artifact source rooted at this generation's content directory,
		// and that source holds the opened root.
		var snapshot = RetailActiveGenerationSnapshot.CreateForStore(this, pointer, receipt.Value, catalog.Value,
			new RetailGenerationRootCapability(new RetailGenerationArtifactSource(root.Value)), new RetailGenerationValidationIdentity());
		var validation = Validate(snapshot);
		// The default arm covers Inconclusive.
		return RetailOperationResult<RetailActiveOpenResult>.Success(validation.Disposition switch
		{
			RetailGenerationValidationDisposition.Ready => RetailActiveOpenResult.ReadyResult(
				new RetailReadyGenerationCapability(pointer, receipt.Value, snapshot.ValidationIdentity), validation.Readiness!, snapshot),
			RetailGenerationValidationDisposition.RepairRequired => RetailActiveOpenResult.RepairRequired(validation.Readiness!, validation.Repair!, snapshot),
			RetailGenerationValidationDisposition.Invalid => RetailActiveOpenResult.Invalid(validation.Failure!, snapshot),
			_ => RetailActiveOpenResult.Inconclusive(validation.Failure!, snapshot),
		});
	}

	/// <summary>
	/// Re-reads every artifact of the snapshot against its catalog length and SHA-256. A damaged
	/// required archive (Base, or Yuri under the Yuri profile) makes the generation Invalid; damaged
	/// music groups or maps give a repair plan that removes them, as long as a base-compatible map remains.
	/// </summary>
	public RetailGenerationValidationResult Validate(RetailActiveGenerationSnapshot snapshot)
	{
		RequireLiveStore();
		var catalog = snapshot.Catalog;
		// Sorted sets keep the damage lists ordered and free of duplicates for the repair plan.
		var damagedGroups = new SortedSet<RetailContentGroup>();
		var damagedMaps = new SortedSet<string>(StringComparer.Ordinal);
		foreach (var artifact in catalog.Artifacts)
		{
			try
			{
				// An artifact counts as damaged when the verified open throws one of the caught
				// types. The stream itself is not read further.
				snapshot.OpenVerifiedRead(artifact).Dispose();
			}
			catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
			{
				if (artifact.Group == RetailContentGroup.Maps)
					damagedMaps.Add(artifact.LogicalName);
				else
					damagedGroups.Add(artifact.Group);
			}
		}

		var readiness = Readiness(catalog.Groups, catalog.Maps);
		// A negative value stands for no required group being damaged. With the set sorted, the
		// lowest required group is the one reported.
		var required = damagedGroups.FirstOrDefault(group => group == RetailContentGroup.Base ||
			group == RetailContentGroup.Yuri && catalog.Profile == Ra2RuntimeProfileId.Yuri, (RetailContentGroup)(-1));
		var remainingBaseMaps = catalog.Maps.Count(map => !damagedMaps.Contains(map.MapUid) &&
			map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Base));
		// A damaged Base archive, or Yuri under the Yuri profile, makes the generation Invalid for
		// that group. With no undamaged base-compatible map left it is Invalid for Maps, even if
		// nothing was damaged. A damaged Yuri group under the Base profile, with base maps left,
		// leads to RepairRequired.
		if ((int)required >= 0 || remainingBaseMaps == 0)
		{
			var group = (int)required >= 0 ? required : RetailContentGroup.Maps;
			return RetailGenerationValidationResult.Invalid(snapshot, readiness, new RetailImportFailure(
				RetailImportErrorCode.ReceiptMismatch, group, null, RetailImportDiagnosticCode.HashMismatch));
		}

		if (damagedGroups.Count == 0 && damagedMaps.Count == 0)
			return RetailGenerationValidationResult.Ready(snapshot, readiness);
		return RetailGenerationValidationResult.RepairRequired(snapshot, readiness, RetailCatalogRepairPlan.Create(
			damagedGroups.ToImmutableArray(), damagedMaps.ToImmutableArray(),
			new RetailImportFailure(RetailImportErrorCode.ReceiptMismatch, null, null, RetailImportDiagnosticCode.HashMismatch)));
	}

	internal static RetailReadinessResult Readiness(ImmutableArray<RetailGroupReceipt> groups, ImmutableArray<RetailMapReceipt> maps)
	{
		var statuses = ImmutableSortedDictionary.CreateBuilder<RetailContentGroup, RetailGroupStatus>();
		var failures = ImmutableSortedDictionary.CreateBuilder<RetailContentGroup, RetailImportFailure>();
		foreach (var group in groups)
		{
			// Adding to the sorted builder throws ArgumentException if a group appears twice among
			// the receipts.
			statuses.Add(group.Group, new RetailGroupStatus(group.State, group.Recognition,
				group.Failure?.Diagnostic ?? RetailImportDiagnosticCode.None));
			if (group.Failure is not null)
				failures.Add(group.Group, group.Failure);
		}

		var baseMaps = maps.Count(map => map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Base));
		// Base is ready only with at least one base-compatible map and both the Base and Maps
		// groups Ready. Both groups must be present in the receipts. Otherwise the result carries
		// an IncompleteBase failure naming ra2.mix.
		var baseReady = baseMaps > 0 && statuses[RetailContentGroup.Base].Validation == RetailGroupValidation.Ready &&
			statuses[RetailContentGroup.Maps].Validation == RetailGroupValidation.Ready;
		return RetailReadinessResult.Create(statuses.ToImmutable(), failures.ToImmutable(), baseMaps,
			maps.Count(map => map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Yuri)), 0,
			baseReady ? null : new RetailImportFailure(RetailImportErrorCode.IncompleteBase, RetailContentGroup.Base, "ra2.mix",
				RetailImportDiagnosticCode.MissingRequiredArchive));
	}

	/// <summary>The player's confirmation that everything imported may be deleted.</summary>
	public RetailConfirmedResetAuthorization AuthorizeConfirmedReset()
	{
		RequireLiveStore();
		return new RetailConfirmedResetAuthorization(new ConfirmedResetMintToken(this));
	}

	/// <summary>
	/// Deletes everything under the root: the root is renamed aside, purged and created again empty
	/// (an interrupted reset is finished the next time a store opens). The store is closed afterwards.
	/// </summary>
	public RetailOperationResult ResetConfirmed(RetailConfirmedResetAuthorization authorization, CancellationToken cancellationToken)
	{
		if (authorization is null)
			throw new ArgumentNullException(nameof(authorization));
		var leaseResult = Acquire();
		if (!leaseResult.Succeeded)
			return RetailOperationResult.Failed(leaseResult.Failure!);
		// The authorization is consumed only for this store, its file system and the lease just
		// acquired. On failure that lease is released here, because it was never handed on.
		var session = authorization.TryConsumeFor(this, fileSystem, leaseResult.Value);
		if (!session.Succeeded)
		{
			leaseResult.Value.Dispose();
			return RetailOperationResult.Failed(session.Failure!);
		}

		try
		{
			var quarantined = fileSystem.QuarantineRootForConfirmedReset(session.Value, cancellationToken);
			if (!quarantined.Succeeded)
				return RetailOperationResult.Failed(quarantined.Failure!);
			using (quarantined.Value)
				return fileSystem.PurgeQuarantinedRoot(quarantined.Value, cancellationToken);
		}
		finally
		{
			// Runs on every path, including success. It releases any lease the session still holds
			// and then disposes the whole store.
			session.Value.Dispose();
			Dispose();
		}
	}

	/// <summary>
	/// Settles an interrupted publication: a journal left Prepared whose generation active.ptr does
	/// not name is rolled back by removing that generation.
	/// </summary>
	public RetailOperationResult Recover(CancellationToken cancellationToken)
	{
		var leaseResult = Acquire();
		if (!leaseResult.Succeeded)
			return RetailOperationResult.Failed(leaseResult.Failure!);
		using var session = new RetailRecoverySession(this, leaseResult.Value);
		var lease = session.BorrowLease();
		// No journal means there is nothing to settle.
		using (var inspection = fileSystem.Inspect(lease, RetailImportPaths.PublishJournalPath()))
			if (inspection.Disposition == RetailImportInspectionDisposition.Missing)
				return RetailOperationResult.Success();
		var bytes = fileSystem.ReadFile(lease, RetailImportPaths.PublishJournalPath(), MaximumDocumentBytes);
		if (!bytes.Succeeded)
			return RetailOperationResult.Failed(bytes.Failure!);
		var journal = RetailImportMetadataCodec.DecodeRetailPublishJournal(bytes.Value);
		if (!journal.Succeeded)
			return RetailOperationResult.Failed(journal.Failure!);
		// An unreadable pointer counts as none, so a Prepared journal then leads to its proposed
		// generation being removed.
		var active = ReadPointer(lease, out _);
		// For example, a Prepared journal for g-B with the pointer still on g-A removes g-B. If
		// the pointer names g-B, or the journal is Published, nothing is removed. The journal
		// itself is left as it is.
		if (journal.Value.State == RetailPublishState.Prepared && active?.GenerationId != journal.Value.ProposedGenerationId)
			RemoveDirectory(lease, RetailImportPaths.GenerationDirectoryPath(journal.Value.ProposedGenerationId, journal.Value.Epoch));
		return RetailOperationResult.Success();
	}

	/// <summary>active.ptr decoded; null with no failure when nothing was published.</summary>
	ActiveGenerationPointer? ReadPointer(RetailImportProcessLockLease lease, out RetailImportFailure? failure)
	{
		failure = null;
		using (var inspection = fileSystem.Inspect(lease, RetailImportPaths.ActivePointerPath()))
			if (inspection.Disposition == RetailImportInspectionDisposition.Missing)
				return null;
		var bytes = fileSystem.ReadFile(lease, RetailImportPaths.ActivePointerPath(), MaximumDocumentBytes);
		if (!bytes.Succeeded)
		{
			failure = bytes.Failure;
			return null;
		}

		var pointer = RetailImportMetadataCodec.DecodeActiveGenerationPointer(bytes.Value);
		failure = pointer.Failure;
		return pointer.Succeeded ? pointer.Value : null;
	}

	/// <summary>One more than the highest epoch among the stored generations and the active pointer.</summary>
	long NextEpoch(RetailImportProcessLockLease lease, ActiveGenerationPointer? previous)
	{
		var highest = previous?.Epoch ?? 0;
		var names = fileSystem.ListDirectory(lease, RetailImportPaths.GenerationsDirectoryPath());
		if (names.Succeeded)
			foreach (var name in names.Value)
				if (name.Length == 55 && name.StartsWith("g-", StringComparison.Ordinal) && long.TryParse(name.AsSpan(2, 20), out var epoch))
					highest = Math.Max(highest, epoch);
		// Overflow past long.MaxValue throws OverflowException rather than wrapping.
		return checked(highest + 1);
	}

	/// <summary>Moves a generation or staging directory into quarantine and purges it; a failure leaves it for a later recovery.</summary>
	void RemoveDirectory(RetailImportProcessLockLease lease, RetailImportPaths.V1PathToken directory)
	{
		// Best effort: any step that fails just returns and leaves the directory in place for a
		// later recovery.
		if (!fileSystem.EnsureDirectory(lease, RetailImportPaths.QuarantineDirectoryPath(), CancellationToken.None).Succeeded)
			return;
		var pinned = fileSystem.PinDirectory(lease, directory);
		if (!pinned.Succeeded)
			return;
		var quarantined = fileSystem.Quarantine(lease, pinned.Value, Guid.NewGuid(), RetailImportFaultInjection.None);
		// The pinned directory is disposed before the quarantined copy is purged.
		pinned.Value.Dispose();
		if (quarantined.Succeeded)
			fileSystem.Purge(lease, quarantined.Value, RetailImportFaultInjection.None);
	}

	static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

	public void Dispose()
	{
		if (Interlocked.Exchange(ref disposed, 1) != 0)
			return;
		// The lock is released before the file system it was opened on is disposed.
		processLock.Dispose();
		fileSystem.Dispose();
	}

	internal sealed record PreparedGenerationData(ActiveGenerationPointer Proposed, ActiveGenerationPointer? Previous,
		RetailGenerationCatalog Catalog, RetailGenerationReceipt Receipt);

	/// <summary>The staged generation and the process lease it keeps until it is published or dropped.</summary>
	internal sealed class PreparedMintToken : IDisposable
	{
		readonly RetailGenerationStore store;
		/// <summary>
		/// Non-null until the token is consumed or disposed. Interlocked.Exchange lets only one of
		/// TryConsumeFor and Dispose take it.
		/// </summary>
		RetailImportProcessLockLease? lease;

		internal PreparedGenerationData Data { get; }

		internal PreparedMintToken(RetailGenerationStore store, RetailImportProcessLockLease lease, PreparedGenerationData data)
		{
			this.store = store;
			this.lease = lease;
			Data = data;
		}

		internal RetailOperationResult<PreparedPublicationSession> TryConsumeFor(RetailGenerationStore expectedStore,
			RetailImportDurableFileSystem root)
		{
			// The token is refused for another store, or for a different file system, without its
			// lease being taken.
			if (!ReferenceEquals(store, expectedStore) || !ReferenceEquals(store.fileSystem, root))
				return RetailOperationResult<PreparedPublicationSession>.Failed(CapabilityFailure());
			var taken = Interlocked.Exchange(ref lease, null);
			return taken is null
				? RetailOperationResult<PreparedPublicationSession>.Failed(CapabilityFailure())
				: RetailOperationResult<PreparedPublicationSession>.Success(new PreparedPublicationSession(Data, taken));
		}

		/// <summary>An unpublished generation is removed and its lease released.</summary>
		public void Dispose()
		{
			// Does nothing after a publish has taken the lease. Otherwise it removes the staged
			// generation and then releases the lock, even if removal throws.
			if (Interlocked.Exchange(ref lease, null) is not { } taken)
				return;
			try
			{
				store.RemoveDirectory(taken, RetailImportPaths.GenerationDirectoryPath(Data.Proposed.GenerationId, Data.Proposed.Epoch));
			}
			finally
			{
				taken.Dispose();
			}
		}
	}

	internal sealed class PreparedPublicationSession : IDisposable
	{
		internal PreparedGenerationData Data { get; }
		internal RetailImportProcessLockLease Lease { get; }

		internal PreparedPublicationSession(PreparedGenerationData data, RetailImportProcessLockLease lease)
		{
			Data = data;
			Lease = lease;
		}

		/// <summary>
		/// Releasing the lease frees the process lock that Prepare acquired.
		/// </summary>
		public void Dispose() => Lease.Dispose();
	}

	internal sealed class ConfirmedResetMintToken : IDisposable
	{
		RetailGenerationStore? store;

		internal ConfirmedResetMintToken(RetailGenerationStore store) => this.store = store;

		internal RetailOperationResult<ConfirmedResetSession> TryConsumeFor(RetailGenerationStore expectedStore,
			RetailImportDurableFileSystem expectedRoot, RetailImportProcessLockLease expectedLease)
		{
			// The swap is the last check, so a token offered with the wrong store, root or lease
			// stays usable. Only a successful call, or Dispose, clears it.
			if (!ReferenceEquals(Volatile.Read(ref store), expectedStore) || !ReferenceEquals(expectedStore.fileSystem, expectedRoot) ||
				expectedLease is null || !expectedLease.IsBoundTo(expectedRoot) || Interlocked.Exchange(ref store, null) is null)
				return RetailOperationResult<ConfirmedResetSession>.Failed(CapabilityFailure());
			return RetailOperationResult<ConfirmedResetSession>.Success(new ConfirmedResetSession(expectedRoot, expectedLease));
		}

		public void Dispose() => Interlocked.Exchange(ref store, null);
	}

	/// <summary>Hands the reset's lease to the one file system it was issued for.</summary>
	internal sealed class ConfirmedResetSession : IDisposable
	{
		readonly RetailImportDurableFileSystem root;
		RetailImportProcessLockLease? lease;

		internal ConfirmedResetSession(RetailImportDurableFileSystem root, RetailImportProcessLockLease lease)
		{
			this.root = root;
			this.lease = lease;
		}

		internal RetailOperationResult<RetailImportProcessLockLease> TakeFor(RetailImportDurableFileSystem expectedRoot,
			out RetailImportFaultInjection? faults)
		{
			faults = null;
			// The lease is handed out once, and only to the root the session was made for. faults
			// is set only on success.
			if (!ReferenceEquals(root, expectedRoot) || Interlocked.Exchange(ref lease, null) is not { } taken)
				return RetailOperationResult<RetailImportProcessLockLease>.Failed(CapabilityFailure());
			faults = RetailImportFaultInjection.None;
			return RetailOperationResult<RetailImportProcessLockLease>.Success(taken);
		}

		public void Dispose()
		{
			try
			{
				// Disposes the lease only if TakeFor never took it.
				Interlocked.Exchange(ref lease, null)?.Dispose();
			}
			catch (InvalidOperationException)
			{
				// The lock was already released with the quarantined root.
			}
		}
	}
}
