/*
 * Describes the candidate and generation catalogs, their artifacts, readiness results and repair
 * plans, all validated and copied through RetailMetadataValidation so they cannot change after
 * construction. RetailCandidateSourceRootCapability opens a root directory one path component at a
 * time and hands its handle over once to RetailCandidateArtifactSource. That source opens staged
 * files under the root and checks their length and SHA-256 digest before returning a stream.
 * RetailCandidateValidation and RetailRepairValidation pair a catalog with a readiness result and
 * reject pairs that do not match.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ZenlaTec.Mods.RA2.Content
{
	/// <summary>
	/// A staged file that is waiting to be accepted into a catalog.
	/// </summary>
	public sealed class RetailCandidateArtifact
	{
		public string LogicalName { get; }
		public string CanonicalStagedRelativePath { get; }
		public RetailContentGroup Group { get; }
		public long Length { get; }
		public string Sha256 { get; }

		internal RetailCandidateArtifact(
			string logicalName,
			string canonicalStagedRelativePath,
			RetailContentGroup group,
			long length,
			string sha256)
		{
			// The logical name is checked against its group before the length, path or digest.
			RetailMetadataValidation.ValidateArtifactLogicalName(logicalName, group, nameof(logicalName));
			if (length is < 0 or > 2L * 1024L * 1024L * 1024L)
				throw new ArgumentOutOfRangeException(nameof(length));
			LogicalName = logicalName;
			// Uses the staged path validator; RetailCatalogArtifact uses the generation path
			// validator instead.
			CanonicalStagedRelativePath = RetailImportPaths.ValidateStagedRelativePath(
				canonicalStagedRelativePath, nameof(canonicalStagedRelativePath));
			Group = group;
			Length = length;
			Sha256 = RetailImportPaths.ValidateSha256(sha256, nameof(sha256));
		}
	}

	/// <summary>
	/// Owns the root directory taken from a capability. After Dispose, OpenVerifiedRead throws
	/// ObjectDisposedException.
	/// </summary>
	public sealed class RetailCandidateArtifactSource : IDisposable
	{
		internal string SourcePendingId { get; }
		private IosRuntimeRootDirectoryOwner root;

		internal RetailCandidateArtifactSource(string sourcePendingId, RetailCandidateSourceRootCapability rootCapability)
		{
			SourcePendingId = RetailImportPaths.ValidateOptionalPendingId(sourcePendingId, nameof(sourcePendingId));
			if (rootCapability is null)
				throw new ArgumentNullException(nameof(rootCapability));
			// Taking the root moves ownership here, so the capability cannot hand it out again. If
			// the pending id or null check fails first, the root stays with the capability.
			root = rootCapability.TakeRoot();
		}

		// The stream borrows an already retained directory handle.
		public System.IO.Stream OpenVerifiedRead(RetailCandidateArtifact artifact)
		{
			// Reads the field once into a local, so a concurrent Dispose cannot change which
			// handle is used during this call.
			var sourceRoot = root;
			if (sourceRoot is null)
				throw new ObjectDisposedException(nameof(RetailCandidateArtifactSource));
			if (artifact is null)
				throw new ArgumentNullException(nameof(artifact));
			if (!IosRuntimeResourcePath.TrySplit(artifact.CanonicalStagedRelativePath, out var components))
				throw new IOException("The candidate artifact could not be opened safely.");
			// The root must be retained before the file lease is acquired. A failure here raises
			// the same generic IOException as the other open failures.
			if (!sourceRoot.TryRetain())
				throw new IOException("The candidate artifact could not be opened safely.");
			var lease = IosRuntimeResourceRoot.AcquireRegularFileRetained(sourceRoot, artifact.CanonicalStagedRelativePath, components);
			if (!lease.Succeeded)
				throw new IOException("The candidate artifact could not be opened safely.");
			using var retainedLease = lease.Value;
			// The recorded length is checked before the file is hashed.
			if (retainedLease.Length != artifact.Length)
				throw new InvalidDataException("The candidate artifact length changed.");
			Stream verified = null;
			try
			{
				verified = retainedLease.OpenVerifiedRead();
				using var sha = SHA256.Create();
				// The digest is converted to lowercase hex and compared ordinally with the stored
				// digest.
				var actualSha = Convert.ToHexString(sha.ComputeHash(verified)).ToLowerInvariant();
				if (!StringComparer.Ordinal.Equals(actualSha, artifact.Sha256))
					throw new InvalidDataException("The candidate artifact digest changed.");
				// Checks after hashing that the file did not change while it was being read.
				retainedLease.VerifyUnchanged();
				// Rewinds so the caller reads from the first byte that was hashed.
				verified.Position = 0;
				return verified;
			}
			catch
			{
				// On any failure the stream is disposed and the original exception is rethrown.
				verified?.Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			// Exchange makes Dispose idempotent, because a second call sees null and releases
			// nothing.
			Interlocked.Exchange(ref root, null)?.Release();
		}
	}

	/// <summary>
	/// A file that belongs to an active generation. Its path is validated together with its group
	/// and logical name, and the normalized path is the one stored.
	/// </summary>
	public sealed class RetailCatalogArtifact
	{
		public string LogicalName { get; }
		public string CanonicalGenerationRelativePath { get; }
		public RetailContentGroup Group { get; }
		public long Length { get; }
		public string Sha256 { get; }

		internal RetailCatalogArtifact(
			string logicalName,
			string canonicalGenerationRelativePath,
			RetailContentGroup group,
			long length,
			string sha256)
		{
			RetailMetadataValidation.ValidateArtifactLogicalName(logicalName, group, nameof(logicalName));
			if (length is < 0 or > 2L * 1024L * 1024L * 1024L)
				throw new ArgumentOutOfRangeException(nameof(length));
			canonicalGenerationRelativePath = RetailImportPaths.ValidateGenerationRelativePath(
				canonicalGenerationRelativePath, group, logicalName, nameof(canonicalGenerationRelativePath));
			LogicalName = logicalName;
			CanonicalGenerationRelativePath = canonicalGenerationRelativePath;
			Group = group;
			Length = length;
			Sha256 = RetailImportPaths.ValidateSha256(sha256, nameof(sha256));
		}
	}

	/// <summary>
	/// Candidate catalog. The inputs are copied first, and then the cross-checks run on the copies.
	/// </summary>
	public sealed class RetailCandidateCatalog
	{
		public Ra2RuntimeProfileId Profile { get; }
		public Ra2RuntimeContract Contract { get; }
		public ImmutableArray<RetailCandidateArtifact> Artifacts { get; }
		public ImmutableArray<RetailGroupReceipt> Groups { get; }
		public ImmutableArray<RetailMapReceipt> Maps { get; }
		public MapResidentUsage MapResidentUsage { get; }

		internal RetailCandidateCatalog(
			Ra2RuntimeProfileId profile,
			Ra2RuntimeContract contract,
			ImmutableArray<RetailCandidateArtifact> artifacts,
			ImmutableArray<RetailGroupReceipt> groups,
			ImmutableArray<RetailMapReceipt> maps,
			MapResidentUsage mapResidentUsage)
		{
			RetailMetadataValidation.ValidateProfileAndContract(profile, contract);
			Profile = profile;
			Contract = contract;
			Artifacts = RetailMetadataValidation.CopyCandidateArtifacts(artifacts, nameof(artifacts));
			Groups = RetailMetadataValidation.CopyAllGroups(groups, nameof(groups));
			Maps = RetailMetadataValidation.CopyMaps(maps, nameof(maps));
			// Checks the supplied aggregate usage against the copied maps.
			MapResidentUsage = RetailMetadataValidation.ValidateAggregateUsage(Maps, mapResidentUsage, nameof(mapResidentUsage));
			RetailMetadataValidation.ValidateContractMapFormats(Contract, Maps, nameof(maps));
			RetailMetadataValidation.ValidatePersistedProfileProjection(Profile, Groups, Maps, nameof(groups));
			RetailMetadataValidation.ValidateMapGroupEntries(Groups, Maps, nameof(groups));
			RetailMetadataValidation.ValidateArtifactReceiptSet(Artifacts, Groups, nameof(artifacts));
		}
	}

	/// <summary>
	/// Same checks as RetailCandidateCatalog, but the artifacts carry generation paths instead of
	/// staged paths.
	/// </summary>
	public sealed class RetailGenerationCatalog
	{
		public Ra2RuntimeProfileId Profile { get; }
		public Ra2RuntimeContract Contract { get; }
		public ImmutableArray<RetailCatalogArtifact> Artifacts { get; }
		public ImmutableArray<RetailGroupReceipt> Groups { get; }
		public ImmutableArray<RetailMapReceipt> Maps { get; }
		public MapResidentUsage MapResidentUsage { get; }

		internal RetailGenerationCatalog(
			Ra2RuntimeProfileId profile,
			Ra2RuntimeContract contract,
			ImmutableArray<RetailCatalogArtifact> artifacts,
			ImmutableArray<RetailGroupReceipt> groups,
			ImmutableArray<RetailMapReceipt> maps,
			MapResidentUsage mapResidentUsage)
		{
			RetailMetadataValidation.ValidateProfileAndContract(profile, contract);
			Profile = profile;
			Contract = contract;
			Artifacts = RetailMetadataValidation.CopyCatalogArtifacts(artifacts, nameof(artifacts));
			Groups = RetailMetadataValidation.CopyAllGroups(groups, nameof(groups));
			Maps = RetailMetadataValidation.CopyMaps(maps, nameof(maps));
			MapResidentUsage = RetailMetadataValidation.ValidateAggregateUsage(Maps, mapResidentUsage, nameof(mapResidentUsage));
			RetailMetadataValidation.ValidateContractMapFormats(Contract, Maps, nameof(maps));
			RetailMetadataValidation.ValidatePersistedProfileProjection(Profile, Groups, Maps, nameof(groups));
			RetailMetadataValidation.ValidateMapGroupEntries(Groups, Maps, nameof(groups));
			RetailMetadataValidation.ValidateArtifactReceiptSet(Artifacts, Groups, nameof(artifacts));
		}
	}

	/// <summary>
	/// A plan listing the invalid groups and maps to remove from a catalog.
	/// </summary>
	public sealed class RetailCatalogRepairPlan
	{
		public ImmutableArray<RetailContentGroup> RemoveGroups { get; }
		public ImmutableArray<string> RemoveMapLogicalNames { get; }
		public RetailImportFailure Reason { get; }

		private RetailCatalogRepairPlan(
			ImmutableArray<RetailContentGroup> removeGroups,
			ImmutableArray<string> removeMapLogicalNames,
			RetailImportFailure reason)
		{
			// Base and Maps can never be removed as whole groups; only optional groups can.
			RemoveGroups = RetailMetadataValidation.CopyOrderedGroups(removeGroups, nameof(removeGroups), false, false);
			if (RemoveGroups.Any(group => group is RetailContentGroup.Base or RetailContentGroup.Maps))
				throw new ArgumentException("Only optional archive groups may be removed as whole groups.", nameof(removeGroups));
			RemoveMapLogicalNames = RetailMetadataValidation.CopyOrderedMapUids(
				removeMapLogicalNames, nameof(removeMapLogicalNames));
			Reason = reason ?? throw new ArgumentNullException(nameof(reason));
			// A plan with nothing to remove is rejected.
			if (RemoveGroups.Length == 0 && RemoveMapLogicalNames.Length == 0)
				throw new ArgumentException("A repair plan must remove at least one invalid item.");
		}

		internal static RetailCatalogRepairPlan Create(
			ImmutableArray<RetailContentGroup> removeGroups,
			ImmutableArray<string> removeMapLogicalNames,
			RetailImportFailure reason)
			=> new RetailCatalogRepairPlan(removeGroups, removeMapLogicalNames, reason);
	}

	public sealed class RetailReadinessResult
	{
		public ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> Groups { get; }
		public ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure> GroupFailures { get; }
		public int BaseCompatibleMapCount { get; }
		public int YuriCompatibleMapCount { get; }
		public int QuarantinedMapCount { get; }
		public RetailImportFailure Failure { get; }
		/// <summary>
		/// Needs no failure, at least one Base-compatible map, and both the Base and Maps groups in
		/// the Ready state.
		/// </summary>
		public bool BaseReady => Failure is null
			&& BaseCompatibleMapCount > 0
			&& Groups[RetailContentGroup.Base].Validation == RetailGroupValidation.Ready
			&& Groups[RetailContentGroup.Maps].Validation == RetailGroupValidation.Ready;
		/// <summary>
		/// Builds on BaseReady and also needs at least one Yuri-compatible map and a Ready Yuri
		/// group.
		/// </summary>
		public bool YuriReady => BaseReady
			&& YuriCompatibleMapCount > 0
			&& Groups[RetailContentGroup.Yuri].Validation == RetailGroupValidation.Ready;

		private RetailReadinessResult(
			ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> groups,
			ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure> groupFailures,
			int baseCompatibleMapCount,
			int yuriCompatibleMapCount,
			int quarantinedMapCount,
			RetailImportFailure failure)
		{
			// Each count must lie between 0 and 256 inclusive.
			if (baseCompatibleMapCount is < 0 or > 256)
				throw new ArgumentOutOfRangeException(nameof(baseCompatibleMapCount));
			if (yuriCompatibleMapCount is < 0 or > 256)
				throw new ArgumentOutOfRangeException(nameof(yuriCompatibleMapCount));
			if (quarantinedMapCount is < 0 or > 256)
				throw new ArgumentOutOfRangeException(nameof(quarantinedMapCount));
			Groups = RetailMetadataValidation.CopyReadinessGroups(groups, nameof(groups));
			// Failures are checked against the copied groups, not the caller's dictionary.
			GroupFailures = RetailMetadataValidation.CopyGroupFailures(Groups, groupFailures, nameof(groupFailures));
			BaseCompatibleMapCount = baseCompatibleMapCount;
			YuriCompatibleMapCount = yuriCompatibleMapCount;
			QuarantinedMapCount = quarantinedMapCount;
			// Recomputes Base readiness without looking at the failure. For example, with Base and
			// Maps Ready but zero compatible maps, Base is not ready, so a failure is required.
			var baseReady = baseCompatibleMapCount > 0
				&& Groups[RetailContentGroup.Base].Validation == RetailGroupValidation.Ready
				&& Groups[RetailContentGroup.Maps].Validation == RetailGroupValidation.Ready;
			if ((failure is null) != baseReady)
				throw new ArgumentException("A readiness failure must be present exactly when the Base projection is unusable.", nameof(failure));
			Failure = failure;
		}

		internal static RetailReadinessResult Create(
			ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> groups,
			ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure> groupFailures,
			int baseCompatibleMapCount,
			int yuriCompatibleMapCount,
			int quarantinedMapCount,
			RetailImportFailure failure)
			=> new RetailReadinessResult(
				groups, groupFailures, baseCompatibleMapCount, yuriCompatibleMapCount,
				quarantinedMapCount, failure);
	}

	public sealed class RetailCandidateValidation
	{
		public RetailCandidateCatalog Catalog { get; }
		public RetailReadinessResult Readiness { get; }

		/// <summary>
		/// Pairs a candidate catalog with its readiness result and rejects a readiness view that
		/// does not match the catalog.
		/// </summary>
		private RetailCandidateValidation(RetailCandidateCatalog catalog, RetailReadinessResult readiness)
		{
			Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
			Readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
			// The nested validation object is a second public object;  it must not
			// become a way to pair a valid catalog with an unrelated readiness view.
			RetailMetadataValidation.ValidateReadinessMatchesCatalog(
				catalog.Profile, catalog.Groups, catalog.Maps, readiness);
		}

		internal static RetailCandidateValidation Create(
			RetailCandidateCatalog catalog,
			RetailReadinessResult readiness)
			=> new RetailCandidateValidation(catalog, readiness);
	}

	public sealed class RetailRepairValidation
	{
		public RetailGenerationCatalog Catalog { get; }
		public RetailReadinessResult Readiness { get; }

		/// <summary>
		/// Pairs a generation catalog with its readiness result, with the same check that the two
		/// match.
		/// </summary>
		private RetailRepairValidation(RetailGenerationCatalog catalog, RetailReadinessResult readiness)
		{
			Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
			Readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
			// Keep repair state from becoming a second independently-settable
			// opinion about the same active catalog.
			RetailMetadataValidation.ValidateReadinessMatchesCatalog(
				catalog.Profile, catalog.Groups, catalog.Maps, readiness);
		}

		internal static RetailRepairValidation Create(
			RetailGenerationCatalog catalog,
			RetailReadinessResult readiness)
			=> new RetailRepairValidation(catalog, readiness);
	}

	/// <summary>
	/// Opens the root directory once. TakeRoot hands it over a single time, and Dispose releases it
	/// if it was never taken.
	/// </summary>
	internal sealed class RetailCandidateSourceRootCapability : IDisposable
	{
		private IosRuntimeRootDirectoryOwner root;

		internal RetailCandidateSourceRootCapability(string rootPath)
		{
			// The root path must be non-empty and fully qualified.
			if (string.IsNullOrEmpty(rootPath) || !Path.IsPathFullyQualified(rootPath))
				throw new ArgumentException("The candidate root must be an absolute app-owned path.", nameof(rootPath));
			if (!TryOpenRootWithoutFollowingComponents(rootPath, out root))
				throw new ArgumentException("The candidate root could not be opened without following links.", nameof(rootPath));
		}

		internal IosRuntimeRootDirectoryOwner TakeRoot()
		{
			// A second TakeRoot, or a TakeRoot after Dispose, throws.
			return Interlocked.Exchange(ref root, null) ?? throw new InvalidOperationException("The candidate root capability has already been consumed.");
		}

		public void Dispose()
			=> Interlocked.Exchange(ref root, null)?.Release();

		/// <summary>
		/// Starts at the filesystem root and opens each component relative to the previous one,
		/// failing if any step cannot be opened or is not a directory.
		/// </summary>
		private static bool TryOpenRootWithoutFollowingComponents(string rootPath, out IosRuntimeRootDirectoryOwner openedRoot)
		{
			openedRoot = null;
			// -1 means no descriptor is open; finally closes any descriptor still at 0 or above.
			var parent = -1;
			try
			{
				if (!IosRuntimeUnixNative.TryGetCurrentLayout(out var layout))
					return false;
				var fullParent = Path.GetFullPath(rootPath);
				// Empty entries are removed, so "/a//b" yields a and b, while "/" yields none and
				// returns false.
				var components = fullParent.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
				if (components.Length == 0)
					return false;
				parent = IosRuntimeUnixNative.Open(Path.DirectorySeparatorChar.ToString(), layout.DirectoryFlags, 0);
				if (parent < 0 || !IosRuntimeUnixNative.TryReadIdentity(parent, layout, out var identity) || !identity.IsDirectory)
					return false;
				foreach (var component in components)
				{
					var child = IosRuntimeUnixNative.OpenAt(parent, component, layout.DirectoryFlags, 0);
					if (child < 0 || !IosRuntimeUnixNative.TryReadIdentity(child, layout, out identity) || !identity.IsDirectory)
					{
						if (child >= 0) IosRuntimeUnixNative.Close(child);
						return false;
					}
					// Closes the parent only after the child has opened, so at most two
					// descriptors are open at once.
					IosRuntimeUnixNative.Close(parent);
					parent = child;
				}
				openedRoot = new IosRuntimeRootDirectoryOwner(parent, layout, identity);
				// Ownership of the descriptor has moved to openedRoot, so finally must not close
				// it.
				parent = -1;
				return true;
			}
			catch (Exception caught) when (IosRuntimeResourceRoot.IsBoundaryException(caught))
			{
				// Boundary exceptions become false; any other exception propagates, and finally
				// still closes the open descriptor.
				return false;
			}
			finally
			{
				if (parent >= 0)
					IosRuntimeUnixNative.Close(parent);
			}
		}
	}
}
