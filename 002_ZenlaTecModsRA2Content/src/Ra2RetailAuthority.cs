/*
 * Two immutable result types that run every check in their constructors, so any instance that
 * exists has already passed validation. RetailGenerationReceipt first checks scalar ranges and the
 * profile–contract pairing. It then stores the identifiers and catalog digest as returned by the
 * RetailImportPaths validators, and stores groups and maps as returned by
 * RetailMetadataValidation. Cross-checks over those stored values come last.
 * RetailGenerationImportResult accepts only three combinations of flags and payloads (published,
 * pending sealed, or failed), and its factory methods produce each one.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace ZenlaTec.Mods.RA2.Content
{
	/// <summary>Validated immutable metadata for the active or staged verified generation.</summary>
	public sealed class RetailGenerationReceipt
	{
		public long Epoch { get; }
		public string CommitId { get; }
		public string SourcePendingId { get; }
		public Ra2RuntimeProfileId Profile { get; }
		public Ra2RuntimeContract Contract { get; }
		public string FilenameCatalogDigest { get; }
		public int ArchiveValidatorVersion { get; }
		public int MapValidatorVersion { get; }
		public ImmutableArray<RetailGroupReceipt> Groups { get; }
		public ImmutableArray<RetailMapReceipt> Maps { get; }
		public MapResidentUsage MapResidentUsage { get; }

		internal RetailGenerationReceipt(
			long epoch,
			string commitId,
			string sourcePendingId,
			Ra2RuntimeProfileId profile,
			Ra2RuntimeContract contract,
			string filenameCatalogDigest,
			int archiveValidatorVersion,
			int mapValidatorVersion,
			ImmutableArray<RetailGroupReceipt> groups,
			ImmutableArray<RetailMapReceipt> maps,
			MapResidentUsage mapResidentUsage)
		{
			// Epoch zero is accepted, while both validator versions must be at least 1.
			if (epoch < 0)
				throw new ArgumentOutOfRangeException(nameof(epoch));
			if (archiveValidatorVersion <= 0)
				throw new ArgumentOutOfRangeException(nameof(archiveValidatorVersion));
			if (mapValidatorVersion <= 0)
				throw new ArgumentOutOfRangeException(nameof(mapValidatorVersion));
			RetailMetadataValidation.ValidateProfileAndContract(profile, contract);

			Epoch = epoch;
			CommitId = RetailImportPaths.ValidateCommitId(commitId, nameof(commitId));
			SourcePendingId = RetailImportPaths.ValidateOptionalPendingId(sourcePendingId, nameof(sourcePendingId));
			Profile = profile;
			Contract = contract;
			FilenameCatalogDigest = RetailImportPaths.ValidateSha256(filenameCatalogDigest, nameof(filenameCatalogDigest));
			// The digest returned by the validator must equal the contract's digest under an
			// ordinal, case-sensitive comparison, so a receipt cannot pair with a contract for a
			// different filename catalog.
			if (!StringComparer.Ordinal.Equals(FilenameCatalogDigest, contract.FilenameCatalogDigest))
				throw new ArgumentException("The receipt filename catalog does not match its runtime contract.", nameof(filenameCatalogDigest));
			ArchiveValidatorVersion = archiveValidatorVersion;
			MapValidatorVersion = mapValidatorVersion;
			Groups = RetailMetadataValidation.CopyAllGroups(groups, nameof(groups));
			Maps = RetailMetadataValidation.CopyMaps(maps, nameof(maps));
			// Usage is checked against the stored Maps rather than the raw argument, so this must
			// follow the Maps assignment.
			MapResidentUsage = RetailMetadataValidation.ValidateAggregateUsage(Maps, mapResidentUsage, nameof(mapResidentUsage));
			// These cross-checks read the stored properties, so they run only after every
			// assignment. Any of them throwing aborts construction, and no receipt is produced.
			RetailMetadataValidation.ValidateContractMapFormats(Contract, Maps, nameof(maps));
			RetailMetadataValidation.ValidatePersistedProfileProjection(Profile, Groups, Maps, nameof(groups));
			RetailMetadataValidation.ValidateMapGroupEntries(Groups, Maps, nameof(groups));
			RetailMetadataValidation.ValidateReceiptValidatorVersions(Groups, ArchiveValidatorVersion, MapValidatorVersion, nameof(groups));
		}
	}

	/// <summary>Outcome of a no-mutation-before-validation retail generation import attempt.</summary>
	public sealed class RetailGenerationImportResult
	{
		/// <summary>True only when the fresh pending generation was linearized and live authority was rebuilt.</summary>
		public bool Published { get; }

		/// <summary>True when an authenticated pending generation is sealed even if a previous immutable base remains live.</summary>
		public bool PendingSealed { get; }

		/// <summary>Authenticated pending generation, when <see cref="PendingSealed"/> is true.</summary>
		public string PendingId { get; }

		/// <summary>Validated immutable pre-publication readiness when the active base remains published.</summary>
		public RetailReadinessResult ActiveReadiness { get; }

		/// <summary>Ordered rejection evidence when <see cref="Published"/> is false.</summary>
		public RetailImportFailure Failure { get; }

		private RetailGenerationImportResult(
			bool published,
			bool pendingSealed,
			string pendingId,
			RetailReadinessResult activeReadiness,
			RetailImportFailure failure)
		{
			// This holds in every state: a supplied readiness must report BaseReady, even on the
			// sealed path.
			if (activeReadiness != null && !activeReadiness.BaseReady)
				throw new ArgumentException("An active readiness authority must describe a usable authenticated generation.", nameof(activeReadiness));
			// A published result must carry readiness and nothing else: no pending flag, pending
			// id or failure.
			if (published)
			{
				if (pendingSealed || pendingId != null || activeReadiness == null || failure != null)
					throw new ArgumentException("The published import-result tuple is invalid.");
			}
			else if (pendingSealed)
			{
				// On the sealed path only the pending id is checked, and readiness and failure may
				// each be null or present. That is how RetainedPendingFailure pairs a failure with
				// a sealed pending id.
				RetailImportPaths.ValidatePendingId(pendingId, nameof(pendingId));
			}
			else if (pendingId != null || activeReadiness != null || failure == null)
			{
				throw new ArgumentException("The failed import-result tuple is invalid.");
			}

			Published = published;
			PendingSealed = pendingSealed;
			PendingId = pendingId;
			ActiveReadiness = activeReadiness;
			Failure = failure;
		}

		internal static RetailGenerationImportResult PublishedSuccess(RetailReadinessResult activeReadiness)
		{
			return new RetailGenerationImportResult(true, false, null, activeReadiness, null);
		}

		/// <summary>
		/// Failure stays null here, and readiness is optional because a sealed generation may exist
		/// with no active base.
		/// </summary>
		internal static RetailGenerationImportResult SealedForNextLaunch(string pendingId, RetailReadinessResult activeReadiness = null)
		{
			return new RetailGenerationImportResult(false, true, pendingId, activeReadiness, null);
		}

		internal static RetailGenerationImportResult RetainedPendingFailure(
			string pendingId,
			RetailReadinessResult activeReadiness,
			RetailImportFailure failure)
		{
			// This path insists on a non-null failure, which the sealed branch of the constructor
			// would not require on its own.
			return new RetailGenerationImportResult(false, true, pendingId, activeReadiness, failure ?? throw new ArgumentNullException(nameof(failure)));
		}

		internal static RetailGenerationImportResult Failed(RetailImportFailure failure)
		{
			// Both pending id and readiness are null, matching the only tuple the constructor's
			// final branch accepts.
			return new RetailGenerationImportResult(false, false, null, null, failure ?? throw new ArgumentNullException(nameof(failure)));
		}
	}
}
