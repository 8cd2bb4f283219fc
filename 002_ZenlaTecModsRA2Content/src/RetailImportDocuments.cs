/*
 * Immutable metadata records for retail imports: the active generation pointer, the publish
 * journal, a pending seal with its staged artifacts, and the runtime contract and map usage
 * figures. Each constructor is internal and checks every argument before the object exists,
 * throwing ArgumentException or ArgumentOutOfRangeException on bad input. Identifiers, digests and
 * paths are checked by RetailImportPaths and RetailMetadataValidation helpers, and the value those
 * helpers return is what gets stored. The seal ties its artifacts together by ordinal and byte
 * total, and the journal ties its affected groups to its affected paths.
 */
using System;
using System.Collections.Immutable;

namespace ZenlaTec.Mods.RA2.Content;

// Stored as one byte in the metadata envelope: keep the order.
public enum RetailImportDocumentKind : byte { ActiveGenerationPointer, PublishJournal, GenerationCatalog, GenerationReceipt, PendingSeal }

public enum RetailPublishState { Prepared, Published }

/// <summary>
/// No values are assigned, so each member takes its position as its number, starting at zero.
/// </summary>
internal enum RetailImportV1PathKind
{
	ProcessLock, ActivePointer, PublishJournal, GenerationsDirectory, QuarantineDirectory, QuarantineEntry,
	PendingDirectory, PendingItemsDirectory, GenerationDirectory, GenerationContentDirectory, GenerationCatalog,
	GenerationReceipts, GenerationArtifact, PendingStagingDirectory, PendingStagingContentDirectory,
	PendingStagingArtifact, PendingStagingSeal, PendingSealedDirectory, PendingSealedContentDirectory,
	PendingSealedArtifact, PendingSeal, PendingTombstone, PendingConsumeMarker, PendingLegacyMigrationMarker
}

/// <summary>The runtime contract an imported generation was validated against.</summary>
public sealed class Ra2RuntimeContract
{
	public Ra2RuntimeProfileId ProfileId { get; }
	public string ContractDigest { get; }
	public string FilenameCatalogDigest { get; }
	public int MapFormatVersion { get; }

	internal Ra2RuntimeContract(Ra2RuntimeProfileId profileId, string contractDigest, string filenameCatalogDigest,
		int mapFormatVersion)
	{
		// The profile is checked before any property is set, so an unknown profile fails without
		// reading the digests.
		if (!RuntimeContractValidation.IsKnownProfile(profileId))
			throw new ArgumentOutOfRangeException(nameof(profileId));
		// Zero and negative map format versions are both rejected; the smallest accepted value is
		// 1.
		if (mapFormatVersion <= 0)
			throw new ArgumentOutOfRangeException(nameof(mapFormatVersion));
		ProfileId = profileId;
		ContractDigest = RetailImportPaths.ValidateSha256(contractDigest, nameof(contractDigest));
		FilenameCatalogDigest = RetailImportPaths.ValidateSha256(filenameCatalogDigest, nameof(filenameCatalogDigest));
		MapFormatVersion = mapFormatVersion;
	}
}

public sealed class MapResidentUsage
{
	public long MetadataBytes { get; }
	public long StringBytes { get; }
	public int StringEntries { get; }

	internal MapResidentUsage(long metadataBytes, long stringBytes, int stringEntries)
	{
		// Zero is accepted for each figure, and a negative value in any one of the three rejects
		// the whole usage.
		if (metadataBytes < 0 || stringBytes < 0 || stringEntries < 0)
			throw new ArgumentOutOfRangeException(nameof(metadataBytes));
		MetadataBytes = metadataBytes;
		StringBytes = stringBytes;
		StringEntries = stringEntries;
	}
}

/// <summary>active.ptr: the published generation and the digests of its catalog and receipts.</summary>
public sealed class ActiveGenerationPointer
{
	public int SchemaVersion { get; }
	public string GenerationId { get; }
	public long Epoch { get; }
	public string CommitId { get; }
	public string CatalogSha256 { get; }
	public string ReceiptsSha256 { get; }

	internal ActiveGenerationPointer(int schemaVersion, string generationId, long epoch, string commitId,
		string catalogSha256, string receiptsSha256)
	{
		RetailMetadataValidation.ValidateSchemaVersion(schemaVersion, nameof(schemaVersion));
		SchemaVersion = schemaVersion;
		// The generation id is validated together with the epoch passed here, so the pointer can
		// only be built when the id and the epoch pass that check as a pair.
		GenerationId = RetailImportPaths.ValidateGenerationId(generationId, epoch, nameof(generationId));
		Epoch = epoch;
		CommitId = RetailImportPaths.ValidateCommitId(commitId, nameof(commitId));
		CatalogSha256 = RetailImportPaths.ValidateSha256(catalogSha256, nameof(catalogSha256));
		ReceiptsSha256 = RetailImportPaths.ValidateSha256(receiptsSha256, nameof(receiptsSha256));
	}
}

/// <summary>publish.journal: the publication in progress, written before the pointer moves.</summary>
public sealed class RetailPublishJournal
{
	public int SchemaVersion { get; }
	public RetailPublishState State { get; }
	public long Epoch { get; }
	public bool HasPreviousGeneration { get; }
	public string? PreviousGenerationId { get; }
	public string ProposedGenerationId { get; }
	public string CommitId { get; }
	public string? SourcePendingId { get; }
	public ImmutableArray<RetailContentGroup> AffectedGroups { get; }
	public ImmutableArray<string> AffectedRelativePaths { get; }

	internal RetailPublishJournal(int schemaVersion, RetailPublishState state, long epoch, bool hasPreviousGeneration,
		string? previousGenerationId, string proposedGenerationId, string commitId, string? sourcePendingId,
		ImmutableArray<RetailContentGroup> affectedGroups, ImmutableArray<string> affectedRelativePaths)
	{
		RetailMetadataValidation.ValidateSchemaVersion(schemaVersion, nameof(schemaVersion));
		if (!Enum.IsDefined(state))
			throw new ArgumentOutOfRangeException(nameof(state));
		// The flag and the id must agree: true needs a non-null id, and false needs null, so
		// (true, null) and (false, "x") both throw.
		if (hasPreviousGeneration != (previousGenerationId is not null))
			throw new ArgumentException("The previous generation flag and id disagree.", nameof(previousGenerationId));
		SchemaVersion = schemaVersion;
		State = state;
		Epoch = epoch;
		HasPreviousGeneration = hasPreviousGeneration;
		// No epoch is passed for the previous id, because the journal's Epoch is checked only
		// against ProposedGenerationId on the next line.
		PreviousGenerationId = previousGenerationId is null ? null
			: RetailMetadataValidation.ValidateGenerationIdWithoutKnownEpoch(previousGenerationId, nameof(previousGenerationId));
		// The proposed id, not the previous one, is the id matched against the journal's epoch.
		ProposedGenerationId = RetailImportPaths.ValidateGenerationId(proposedGenerationId, epoch, nameof(proposedGenerationId));
		CommitId = RetailImportPaths.ValidateCommitId(commitId, nameof(commitId));
		SourcePendingId = RetailImportPaths.ValidateOptionalPendingId(sourcePendingId, nameof(sourcePendingId));
		AffectedGroups = RetailMetadataValidation.CopyOrderedGroups(affectedGroups, nameof(affectedGroups), true, false);
		AffectedRelativePaths = RetailMetadataValidation.CopyOrderedPaths(affectedRelativePaths, nameof(affectedRelativePaths),
			RetailImportPaths.ValidateGenerationRelativePath, false);
		// This check reads the stored AffectedGroups and AffectedRelativePaths, so it has to run
		// after both copies above are assigned.
		RetailMetadataValidation.ValidateAffectedPathProjection(AffectedGroups, AffectedRelativePaths, nameof(affectedRelativePaths));
	}
}

/// <summary>One staged source file named in a pending seal.</summary>
public sealed class RetailPendingArtifact
{
	public int Ordinal { get; }
	public string SafeBasename { get; }
	public string CanonicalStagedRelativePath { get; }
	public RetailContentGroup Group { get; }
	public long Length { get; }
	public string Sha256 { get; }

	internal RetailPendingArtifact(int ordinal, string safeBasename, string canonicalStagedRelativePath,
		RetailContentGroup group, long length, string sha256)
	{
		if (ordinal < 0)
			throw new ArgumentOutOfRangeException(nameof(ordinal));
		if (!Enum.IsDefined(group))
			throw new ArgumentOutOfRangeException(nameof(group));
		// The accepted range is 0 to 2 GiB inclusive, so 2,147,483,648 bytes passes and
		// 2,147,483,649 throws.
		if (length is < 0 or > 2L * 1024 * 1024 * 1024)
			throw new ArgumentOutOfRangeException(nameof(length));
		// The return value of this check is not used; the argument itself is stored below.
		RetailSafeBasename.Validate(safeBasename, nameof(safeBasename));
		Ordinal = ordinal;
		SafeBasename = safeBasename;
		CanonicalStagedRelativePath = RetailImportPaths.ValidateStagedRelativePath(canonicalStagedRelativePath,
			nameof(canonicalStagedRelativePath));
		Group = group;
		Length = length;
		Sha256 = RetailImportPaths.ValidateSha256(sha256, nameof(sha256));
	}
}

/// <summary>seal.bin: a staged import whose files were all copied and hashed.</summary>
public sealed class RetailPendingSeal
{
	public int SchemaVersion { get; }
	public string PendingId { get; }
	public DateTimeOffset SealedAtUtc { get; }
	public ImmutableArray<RetailPendingArtifact> Artifacts { get; }
	public long TotalBytes { get; }

	internal RetailPendingSeal(int schemaVersion, string pendingId, DateTimeOffset sealedAtUtc,
		ImmutableArray<RetailPendingArtifact> artifacts, long totalBytes)
	{
		RetailMetadataValidation.ValidateSchemaVersion(schemaVersion, nameof(schemaVersion));
		// Only a zero offset is accepted, so a time given at +02:00 is rejected even when it names
		// the same instant as a UTC value.
		if (sealedAtUtc.Offset != TimeSpan.Zero)
			throw new ArgumentException("The seal time must be UTC.", nameof(sealedAtUtc));
		// IsDefaultOrEmpty rejects both an uninitialized array and an empty one, so a seal holds
		// between 1 and 4096 artifacts.
		if (artifacts.IsDefaultOrEmpty || artifacts.Length > 4096)
			throw new ArgumentException("A seal names 1 to 4096 artifacts.", nameof(artifacts));
		long total = 0;
		for (var index = 0; index < artifacts.Length; index++)
		{
			// Each artifact's ordinal must equal its index: three artifacts must carry 0, 1 and 2,
			// in that order. The null test comes first so Ordinal is never read from a null entry.
			if (artifacts[index] is null || artifacts[index].Ordinal != index)
				throw new ArgumentException("Seal artifacts must be numbered in order.", nameof(artifacts));
			// The running sum uses checked arithmetic, so an overflow throws OverflowException
			// instead of wrapping to a negative total.
			total = checked(total + artifacts[index].Length);
		}

		// The caller's total must match the computed sum exactly: artifacts of 10 and 20 bytes
		// require totalBytes of 30.
		if (total != totalBytes)
			throw new ArgumentException("The seal total does not match its artifacts.", nameof(totalBytes));
		SchemaVersion = schemaVersion;
		// The pending id is validated only after the artifact and total checks, so a seal with bad
		// artifacts reports that fault first.
		PendingId = RetailImportPaths.ValidatePendingId(pendingId, nameof(pendingId));
		SealedAtUtc = sealedAtUtc;
		Artifacts = artifacts;
		TotalBytes = totalBytes;
	}
}
