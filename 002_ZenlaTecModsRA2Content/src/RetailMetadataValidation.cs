/*
 * Static checks for persisted retail-import metadata. Most methods copy an immutable array or
 * sorted dictionary while enforcing ordinal ordering, uniqueness, size limits and closed state
 * matrices, and throw ArgumentException with the caller's parameter name on the first violation.
 * The cross-check methods assume earlier copies already ran: ValidatePersistedProfileProjection
 * and ValidateMapGroupEntries read group receipts by fixed index, which only CopyAllGroups
 * guarantees. The Validate*Receipt methods compare a journal, pointer or catalog with a generation
 * receipt. They report a mismatch as a failed RetailOperationResult instead of throwing, and throw
 * only on null arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;

namespace ZenlaTec.Mods.RA2.Content;

internal static class RetailMetadataValidation
{
	/// <summary>
	/// A path validator returns the canonical form of the value or throws. CopyOrderedPaths orders
	/// and stores that returned form, not the raw input.
	/// </summary>
	internal delegate string PathValidator(string? value, string parameterName);

	/// <summary>
	/// Only schema version 1 is accepted. Any other value throws ArgumentOutOfRangeException.
	/// </summary>
	internal static void ValidateSchemaVersion(int schemaVersion, string parameterName)
	{
		if (schemaVersion != 1)
			throw new ArgumentOutOfRangeException(parameterName);
	}

	/// <summary>
	/// Reads the epoch out of the ID itself. The ID must be 55 characters: "g-", then 20 digits at
	/// indexes 2 to 21, then '-' at index 22. NumberStyles.None admits digits only, and a 20-digit
	/// run fits a long only with a leading zero, so "00000000000000000042" yields epoch 42. The
	/// rest of the check is left to RetailImportPaths.ValidateGenerationId with that epoch.
	/// </summary>
	internal static string ValidateGenerationIdWithoutKnownEpoch(string? value, string parameterName)
	{
		if (value == null || value.Length != 55 || !value.StartsWith("g-", StringComparison.Ordinal) ||
			value[22] != '-' || !long.TryParse(value.AsSpan(2, 20), NumberStyles.None, CultureInfo.InvariantCulture, out var epoch))
			throw new ArgumentException("The generation ID is not canonical.", parameterName);
		return RetailImportPaths.ValidateGenerationId(value, epoch, parameterName);
	}

	/// <summary>
	/// A default array is always rejected. An empty one is rejected only when requireNonempty is
	/// set. With requireAll, the length must equal the enum's value count, and after the loop the
	/// contents must equal the enum's values in order.
	/// </summary>
	internal static ImmutableArray<RetailContentGroup> CopyOrderedGroups(ImmutableArray<RetailContentGroup> values,
		string parameterName, bool requireNonempty, bool requireAll)
	{
		if (values.IsDefault || requireNonempty && values.IsEmpty)
			throw new ArgumentException("The group collection is uninitialized or empty.", parameterName);
		if (requireAll && values.Length != Enum.GetValues<RetailContentGroup>().Length)
			throw new ArgumentException("The group collection must contain exactly five groups.", parameterName);

		// The builder's capacity equals the input length, and every loop pass either adds or
		// throws. That keeps MoveToImmutable valid, because it requires Count to equal Capacity.
		var copy = ImmutableArray.CreateBuilder<RetailContentGroup>(values.Length);
		RetailContentGroup? previous = null;
		foreach (var group in values)
		{
			// Each value must be defined and strictly greater than the one before, so both
			// duplicates and descending order throw. For example, [Base, Yuri] passes, while
			// [Yuri, Base] or [Base, Base] throws.
			if (!Enum.IsDefined(group) || previous.HasValue && previous.Value >= group)
				throw new ArgumentException("Groups must be enum-ordered and unique.", parameterName);
			copy.Add(group);
			previous = group;
		}

		if (requireAll && !copy.SequenceEqual(Enum.GetValues<RetailContentGroup>()))
			throw new ArgumentException("The group collection must contain the closed five-key set.", parameterName);
		return copy.MoveToImmutable();
	}

	/// <summary>
	/// Ordering is checked on each validator's result, so two inputs that canonicalize to the same
	/// string count as duplicates. Compare returning zero or more means not strictly ascending.
	/// </summary>
	internal static ImmutableArray<string> CopyOrderedPaths(ImmutableArray<string> values, string parameterName,
		PathValidator validator, bool requireNonempty)
	{
		if (values.IsDefault || requireNonempty && values.IsEmpty)
			throw new ArgumentException("The path collection is uninitialized or empty.", parameterName);

		var copy = ImmutableArray.CreateBuilder<string>(values.Length);
		string? previous = null;
		foreach (var value in values)
		{
			var path = validator(value, parameterName);
			if (previous != null && StringComparer.Ordinal.Compare(previous, path) >= 0)
				throw new ArgumentException("Paths must be ordinal-ordered and unique.", parameterName);
			copy.Add(path);
			previous = path;
		}

		return copy.MoveToImmutable();
	}

	/// <summary>
	/// The same strict ordinal-ascending copy as CopyOrderedPaths, but with the map UID validator
	/// and with empty input allowed.
	/// </summary>
	internal static ImmutableArray<string> CopyOrderedMapUids(ImmutableArray<string> values, string parameterName)
	{
		if (values.IsDefault)
			throw new ArgumentException("The map UID collection is uninitialized.", parameterName);

		var copy = ImmutableArray.CreateBuilder<string>(values.Length);
		string? previous = null;
		foreach (var value in values)
		{
			var uid = RetailImportPaths.ValidateMapUid(value, parameterName);
			if (previous != null && StringComparer.Ordinal.Compare(previous, uid) >= 0)
				throw new ArgumentException("Map UIDs must be ordinal-ordered and unique.", parameterName);
			copy.Add(uid);
			previous = uid;
		}

		return copy.MoveToImmutable();
	}

	/// <summary>
	/// Entries are checked only for null and for strictly ascending CanonicalRelativePath. Their
	/// other fields are not examined here.
	/// </summary>
	internal static ImmutableArray<RetailReceiptEntry> CopyReceiptEntries(ImmutableArray<RetailReceiptEntry> entries,
		string parameterName)
	{
		if (entries.IsDefault)
			throw new ArgumentException("The receipt entry collection is uninitialized.", parameterName);

		var copy = ImmutableArray.CreateBuilder<RetailReceiptEntry>(entries.Length);
		string? previous = null;
		foreach (var entry in entries)
		{
			if (entry == null || previous != null && StringComparer.Ordinal.Compare(previous, entry.CanonicalRelativePath) >= 0)
				throw new ArgumentException("Receipt entries must be ordinal-ordered and unique.", parameterName);
			copy.Add(entry);
			previous = entry.CanonicalRelativePath;
		}

		return copy.MoveToImmutable();
	}

	/// <summary>
	/// The failure's nullable Group must equal the group, so a failure without a group is rejected.
	/// The switch is the whole allowed matrix. CorruptArchive is allowed for Ra2Music, Yuri and
	/// YuriMusic with named archives. PartialYuri and InvalidAudio are allowed only for Yuri. Base
	/// and Maps never match. For example, CorruptArchive on Ra2Music with "theme.mix" and
	/// ArithmeticOverflow passes, while the same failure on Base throws.
	/// </summary>
	internal static void ValidateGroupFailure(RetailContentGroup group, RetailImportFailure failure, string parameterName)
	{
		if (failure == null || failure.Group != group)
			throw new ArgumentException("An invalid group must carry its exact group failure.", parameterName);

		var valid = failure.Code switch
		{
			RetailImportErrorCode.CorruptArchive => failure.Diagnostic is RetailImportDiagnosticCode.MalformedEnvelope or RetailImportDiagnosticCode.ArithmeticOverflow
				&& group switch
				{
					RetailContentGroup.Ra2Music => failure.SafeBasename == "theme.mix",
					RetailContentGroup.Yuri => failure.SafeBasename is "langmd.mix" or "ra2md.mix",
					RetailContentGroup.YuriMusic => failure.SafeBasename == "thememd.mix",
					_ => false
				},
			RetailImportErrorCode.PartialYuri => group == RetailContentGroup.Yuri
				&& failure.Diagnostic == RetailImportDiagnosticCode.MissingRequiredArchive
				&& failure.SafeBasename is "langmd.mix" or "ra2md.mix",
			RetailImportErrorCode.InvalidAudio => group == RetailContentGroup.Yuri && failure.SafeBasename == "langmd.mix"
				&& failure.Diagnostic is RetailImportDiagnosticCode.MalformedEnvelope
					or RetailImportDiagnosticCode.AudioMetadataInvalid
					or RetailImportDiagnosticCode.AudioPayloadInvalid
					or RetailImportDiagnosticCode.MissingRequiredArchive,
			_ => false
		};
		if (!valid)
			throw new ArgumentException("The group failure is outside the stable persisted failure matrix.", parameterName);
	}

	/// <summary>
	/// Closed table of state and recognition pairs per group. NotApplicable goes with Missing or
	/// Invalid. CompatibleUnrecognized goes with Ready or Unavailable, except the music groups,
	/// which are always NotApplicable. Invalid is allowed only for Ra2Music, YuriMusic and Yuri,
	/// the same groups ValidateGroupFailure can accept. Unavailable is allowed only for Yuri and
	/// Maps.
	/// </summary>
	internal static void ValidateGroupState(RetailContentGroup group, RetailGroupValidation state, RetailEditionRecognition recognition,
		string parameterName)
	{
		var valid = group switch
		{
			RetailContentGroup.Base => state switch
			{
				RetailGroupValidation.Missing => recognition == RetailEditionRecognition.NotApplicable,
				RetailGroupValidation.Ready => recognition == RetailEditionRecognition.CompatibleUnrecognized,
				_ => false
			},
			RetailContentGroup.Ra2Music or RetailContentGroup.YuriMusic => state is RetailGroupValidation.Missing or RetailGroupValidation.Ready or RetailGroupValidation.Invalid &&
				recognition == RetailEditionRecognition.NotApplicable,
			RetailContentGroup.Yuri => state switch
			{
				RetailGroupValidation.Missing or RetailGroupValidation.Invalid => recognition == RetailEditionRecognition.NotApplicable,
				RetailGroupValidation.Ready or RetailGroupValidation.Unavailable => recognition == RetailEditionRecognition.CompatibleUnrecognized,
				_ => false
			},
			RetailContentGroup.Maps => state switch
			{
				RetailGroupValidation.Missing or RetailGroupValidation.Unavailable => recognition == RetailEditionRecognition.NotApplicable,
				RetailGroupValidation.Ready => recognition == RetailEditionRecognition.CompatibleUnrecognized,
				_ => false
			},
			_ => false
		};
		if (!valid)
			throw new ArgumentException("The group state is outside the closed persisted status matrix.", parameterName);
	}

	/// <summary>
	/// Map artifacts are named by map UID. Every other group needs a safe basename that
	/// RetailCandidatePlan.TryClassify places in the same group, with a canonical form ordinally
	/// equal to the input, so a spelling that only classifies after canonicalization is rejected.
	/// </summary>
	internal static void ValidateArtifactLogicalName(string? logicalName, RetailContentGroup group, string parameterName)
	{
		if (!Enum.IsDefined(group))
			throw new ArgumentOutOfRangeException(nameof(group));
		if (group == RetailContentGroup.Maps)
		{
			RetailImportPaths.ValidateMapUid(logicalName, parameterName);
			return;
		}

		RetailSafeBasename.Validate(logicalName, parameterName, false);
		if (!RetailCandidatePlan.TryClassify(logicalName!, out var canonical, out var classifiedGroup) ||
			!StringComparer.Ordinal.Equals(canonical, logicalName) || classifiedGroup != group)
			throw new ArgumentException("The artifact logical name does not match its group.", parameterName);
	}

	/// <summary>
	/// Validates the name first, so a bad name throws with parameter name "logicalName". The
	/// prefixes here are the same namespaces ValidateAffectedPathProjection maps back. For example,
	/// Yuri with "ra2md.mix" gives "yuri/ra2md.mix".
	/// </summary>
	internal static string GenerationRelativePath(string? logicalName, RetailContentGroup group)
	{
		ValidateArtifactLogicalName(logicalName, group, nameof(logicalName));
		return group switch
		{
			RetailContentGroup.Base => "base/" + logicalName,
			RetailContentGroup.Ra2Music => "ra2-music/" + logicalName,
			RetailContentGroup.Yuri => "yuri/" + logicalName,
			RetailContentGroup.YuriMusic => "yuri-music/" + logicalName,
			RetailContentGroup.Maps => RetailImportPaths.MapRelativePath(logicalName!),
			_ => throw new ArgumentOutOfRangeException(nameof(group))
		};
	}

	/// <summary>
	/// Expects each path to contain a slash, and maps the segment before the first one to its
	/// group. Only the direction from path to group is checked: an affected group with no affected
	/// path is accepted.
	/// </summary>
	internal static void ValidateAffectedPathProjection(ImmutableArray<RetailContentGroup> affectedGroups,
		ImmutableArray<string> affectedRelativePaths, string parameterName)
	{
		foreach (var path in affectedRelativePaths)
		{
			var prefix = path[..path.IndexOf('/')];
			var group = prefix switch
			{
				"base" => RetailContentGroup.Base,
				"ra2-music" => RetailContentGroup.Ra2Music,
				"yuri" => RetailContentGroup.Yuri,
				"yuri-music" => RetailContentGroup.YuriMusic,
				"maps" => RetailContentGroup.Maps,
				_ => throw new ArgumentException("The affected path is outside the closed generation namespaces.", parameterName)
			};
			if (!affectedGroups.Contains(group))
				throw new ArgumentException("Every affected path namespace must be included in the affected groups.", parameterName);
		}
	}

	internal static void ValidateReceiptEntryPath(string? canonicalRelativePath, RetailContentGroup group, string parameterName)
	{
		// Exactly one slash, not at index 0, is required. "maps/x/y" and "/x" both throw here.
		var slash = canonicalRelativePath!.IndexOf('/');
		if (slash <= 0 || canonicalRelativePath.IndexOf('/', slash + 1) >= 0)
			throw new ArgumentException("A receipt entry must use one closed generation namespace.", parameterName);
		var logicalName = canonicalRelativePath[(slash + 1)..];
		if (group == RetailContentGroup.Maps)
		{
			// Map receipt paths end in ".oramap". Stripping that suffix recovers the UID, so
			// "maps/abc.oramap" yields logical name "abc" for the check below.
			if (!logicalName.EndsWith(".oramap", StringComparison.Ordinal))
				throw new ArgumentException("A map receipt path must use its UID.", parameterName);
			logicalName = logicalName[..^".oramap".Length];
		}
		RetailImportPaths.ValidateGenerationRelativePath(canonicalRelativePath, group, logicalName, parameterName);
	}

	/// <summary>
	/// The profile must be a defined enum value, and the contract must be non-null and declare the
	/// same profile.
	/// </summary>
	internal static void ValidateProfileAndContract(Ra2RuntimeProfileId profile, Ra2RuntimeContract contract)
	{
		if (!Enum.IsDefined(profile))
			throw new ArgumentOutOfRangeException(nameof(profile));
		if (contract == null || contract.ProfileId != profile)
			throw new ArgumentException("The runtime contract does not match the catalog profile.", nameof(contract));
	}

	/// <summary>
	/// Requires exactly one receipt per enum value, each at the index equal to its group's integer
	/// value. Later methods rely on this when they read groups[0] to groups[4] by position.
	/// </summary>
	internal static ImmutableArray<RetailGroupReceipt> CopyAllGroups(ImmutableArray<RetailGroupReceipt> groups,
		string parameterName)
	{
		if (groups.IsDefault || groups.Length != Enum.GetValues<RetailContentGroup>().Length)
			throw new ArgumentException("The receipt must contain exactly five groups.", parameterName);

		var copy = ImmutableArray.CreateBuilder<RetailGroupReceipt>(groups.Length);
		for (var index = 0; index < groups.Length; index++)
		{
			var group = groups[index];
			if (group == null || (int)group.Group != index)
				throw new ArgumentException("Group receipts must contain the closed enum-ordered set.", parameterName);
			copy.Add(group);
		}

		return copy.MoveToImmutable();
	}

	internal static ImmutableArray<RetailMapReceipt> CopyMaps(ImmutableArray<RetailMapReceipt> maps,
		string parameterName)
	{
		// At most 256 maps. The same ceiling covers maps plus quarantined maps in
		// ValidateReadinessMatchesCatalog.
		if (maps.IsDefault || maps.Length > 256)
			throw new ArgumentException("The map receipt collection is outside V1 bounds.", parameterName);

		var copy = ImmutableArray.CreateBuilder<RetailMapReceipt>(maps.Length);
		string? previous = null;
		foreach (var map in maps)
		{
			if (map == null || previous != null && StringComparer.Ordinal.Compare(previous, map.MapUid) >= 0)
				throw new ArgumentException("Map receipts must be UID-ordered and unique.", parameterName);
			copy.Add(map);
			previous = map.MapUid;
		}

		return copy.MoveToImmutable();
	}

	/// <summary>
	/// Up to 4096 artifacts. The null-conditional accessors let a null artifact reach the ordering
	/// check in ValidateArtifacts instead of failing in a lambda. The add callback fills the
	/// builder in the same pass.
	/// </summary>
	internal static ImmutableArray<RetailCandidateArtifact> CopyCandidateArtifacts(
		ImmutableArray<RetailCandidateArtifact> artifacts, string parameterName)
	{
		if (artifacts.IsDefault || artifacts.Length > 4096)
			throw new ArgumentException("The candidate artifact collection is outside V1 bounds.", parameterName);

		var copy = ImmutableArray.CreateBuilder<RetailCandidateArtifact>(artifacts.Length);
		ValidateArtifacts(artifacts, parameterName, artifact => artifact?.Group, artifact => artifact?.LogicalName,
			artifact => artifact?.CanonicalStagedRelativePath, artifact => copy.Add(artifact!));
		return copy.MoveToImmutable();
	}

	/// <summary>
	/// Same as CopyCandidateArtifacts, but uniqueness is checked on the generation-relative path
	/// rather than the staged path.
	/// </summary>
	internal static ImmutableArray<RetailCatalogArtifact> CopyCatalogArtifacts(
		ImmutableArray<RetailCatalogArtifact> artifacts, string parameterName)
	{
		if (artifacts.IsDefault || artifacts.Length > 4096)
			throw new ArgumentException("The catalog artifact collection is outside V1 bounds.", parameterName);

		var copy = ImmutableArray.CreateBuilder<RetailCatalogArtifact>(artifacts.Length);
		ValidateArtifacts(artifacts, parameterName, artifact => artifact?.Group, artifact => artifact?.LogicalName,
			artifact => artifact?.CanonicalGenerationRelativePath, artifact => copy.Add(artifact!));
		return copy.MoveToImmutable();
	}

	/// <summary>
	/// Artifacts sort by group first and then by ordinal logical name within a group. The name
	/// comparison only applies while the group stays the same. For example, (Base, "ra2.mix")
	/// followed by (Yuri, "langmd.mix") passes even though "langmd" sorts first. The names set
	/// actually holds paths, so a repeated path throws across all groups.
	/// </summary>
	private static void ValidateArtifacts<T>(ImmutableArray<T> artifacts, string parameterName,
		Func<T, RetailContentGroup?> group, Func<T, string?> logicalName, Func<T, string?> path, Action<T> add)
		where T : class
	{
		RetailContentGroup? previousGroup = null;
		string? previousName = null;
		var names = new HashSet<string>(StringComparer.Ordinal);
		foreach (var artifact in artifacts)
		{
			var artifactGroup = group(artifact);
			var artifactName = logicalName(artifact);
			var artifactPath = path(artifact);
			// Short-circuiting means a null artifact or a null group throws before its path is
			// added to the set.
			if (artifact == null || artifactGroup == null || previousGroup.HasValue &&
				(previousGroup.Value > artifactGroup.Value || previousGroup.Value == artifactGroup.Value &&
				StringComparer.Ordinal.Compare(previousName, artifactName) >= 0) ||
				!names.Add(artifactPath!))
				throw new ArgumentException("Artifacts must be group/name ordered with unique names and paths.", parameterName);
			add(artifact);
			previousGroup = artifactGroup;
			previousName = artifactName;
		}
	}

	/// <summary>
	/// Sums the per-map retained counters in checked arithmetic, so an overflow throws
	/// OverflowException instead of wrapping. The totals must then equal the usage exactly; an
	/// empty map list requires all three to be zero. Returns the same usage object it received.
	/// </summary>
	internal static MapResidentUsage ValidateAggregateUsage(ImmutableArray<RetailMapReceipt> maps,
		MapResidentUsage usage, string parameterName)
	{
		if (usage == null)
			throw new ArgumentNullException(parameterName);

		long metadata = 0, strings = 0;
		int entries = 0;
		foreach (var map in maps)
		{
			metadata = checked(metadata + map.RetainedMetadataBytes);
			strings = checked(strings + map.RetainedStringBytes);
			entries = checked(entries + map.RetainedStringEntries);
		}

		if (usage.MetadataBytes != metadata || usage.StringBytes != strings || usage.StringEntries != entries)
			throw new ArgumentException("Aggregate map usage does not match its map receipts.", parameterName);
		return usage;
	}

	/// <summary>
	/// Walks every group receipt's entries in order and consumes one artifact per entry, so
	/// artifacts must follow the same group-then-entry order. For example, two Base entries and one
	/// Maps entry need exactly three artifacts, the first two in Base. Running out of artifacts
	/// throws inside the loop, and leftover artifacts throw after it.
	/// </summary>
	internal static void ValidateArtifactReceiptSet<T>(ImmutableArray<T> artifacts, ImmutableArray<RetailGroupReceipt> groups,
		string parameterName)
		where T : class
	{
		var index = 0;
		foreach (var group in groups)
		foreach (var entry in group.Entries)
		{
			if (index >= artifacts.Length)
				throw new ArgumentException("Artifacts and group receipt entries must be one-to-one.", parameterName);
			var artifact = artifacts[index++];
			RetailContentGroup artifactGroup;
			string? artifactName;
			long artifactLength;
			string? artifactHash;
			switch (artifact)
			{
				case RetailCandidateArtifact candidate:
					artifactGroup = candidate.Group;
					artifactName = candidate.LogicalName;
					artifactLength = candidate.Length;
					artifactHash = candidate.Sha256;
					break;
				case RetailCatalogArtifact catalog:
					artifactGroup = catalog.Group;
					artifactName = catalog.LogicalName;
					artifactLength = catalog.Length;
					artifactHash = catalog.Sha256;
					break;
				default:
					throw new ArgumentException("The artifact type is not admitted.", parameterName);
			}
			// The path is rebuilt from the artifact's group and name rather than read from the
			// artifact. The stored path is therefore never trusted on its own for this match.
			var path = GenerationRelativePath(artifactName, artifactGroup);
			if (artifactGroup != group.Group || !StringComparer.Ordinal.Equals(path, entry.CanonicalRelativePath) ||
				artifactLength != entry.Length || !StringComparer.Ordinal.Equals(artifactHash, entry.Sha256))
				throw new ArgumentException("An artifact does not authenticate its group receipt entry.", parameterName);
		}

		if (index != artifacts.Length)
			throw new ArgumentException("Artifacts and group receipt entries must be one-to-one.", parameterName);
	}

	internal static void ValidateContractMapFormats(Ra2RuntimeContract contract, ImmutableArray<RetailMapReceipt> maps,
		string parameterName)
	{
		// Every map's format must equal the contract's version. An empty map list passes.
		if (maps.Any(map => map.MapFormat != contract.MapFormatVersion))
			throw new ArgumentException("Every map format must match the authenticated runtime contract.", parameterName);
	}

	internal static void ValidatePersistedProfileProjection(Ra2RuntimeProfileId profile, ImmutableArray<RetailGroupReceipt> groups,
		ImmutableArray<RetailMapReceipt> maps, string parameterName)
	{
		// These fixed positions depend on the enum order that CopyAllGroups enforces.
		var baseGroup = groups[0];
		var ra2Music = groups[1];
		var yuri = groups[2];
		var yuriMusic = groups[3];
		var mapGroup = groups[4];
		if (!IsRequiredReady(baseGroup) || !IsRequiredReady(mapGroup) || !IsOptionalMusic(ra2Music) ||
			!IsOptionalMusic(yuriMusic) || !IsAllowedYuriProjection(yuri, profile))
			throw new ArgumentException("The persisted groups do not match the authenticated runtime profile.", parameterName);
		// At least one base-compatible map is always required, so an empty map list fails. A Yuri
		// profile also needs a Yuri-compatible map. Under the Base profile, a Yuri-compatible map
		// is rejected when the Yuri group is Unavailable.
		var compatibleBase = maps.Any(map => map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Base));
		var compatibleYuri = maps.Any(map => map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Yuri));
		if (!compatibleBase || profile == Ra2RuntimeProfileId.Yuri && !compatibleYuri ||
			profile == Ra2RuntimeProfileId.Base && compatibleYuri && yuri.State == RetailGroupValidation.Unavailable)
			throw new ArgumentException("The persisted map evidence does not match the authenticated runtime profile.", parameterName);
	}

	/// <summary>
	/// Ready, CompatibleUnrecognized and no failure are all required. Base and Yuri must hold
	/// exactly their two archives, in this ordinal order. Maps only needs at least one entry. Any
	/// other group never counts as required-ready.
	/// </summary>
	private static bool IsRequiredReady(RetailGroupReceipt group)
	{
		if (group.State != RetailGroupValidation.Ready || group.Recognition != RetailEditionRecognition.CompatibleUnrecognized ||
			group.Failure != null)
			return false;
		return group.Group switch
		{
			RetailContentGroup.Base => group.Entries.Select(entry => entry.CanonicalRelativePath).SequenceEqual(new[] { "base/language.mix", "base/ra2.mix" }),
			RetailContentGroup.Yuri => group.Entries.Select(entry => entry.CanonicalRelativePath).SequenceEqual(new[] { "yuri/langmd.mix", "yuri/ra2md.mix" }),
			RetailContentGroup.Maps => !group.Entries.IsEmpty,
			_ => false
		};
	}

	/// <summary>
	/// Mirrors the music rows of ValidateGroupState. The failure is not inspected here.
	/// </summary>
	private static bool IsOptionalMusic(RetailGroupReceipt group)
		=> group.State is RetailGroupValidation.Missing or RetailGroupValidation.Ready or RetailGroupValidation.Invalid
			&& group.Recognition == RetailEditionRecognition.NotApplicable;

	/// <summary>
	/// Under the Yuri profile, the Yuri group must be fully ready. Under any other profile, a Ready
	/// Yuri group is rejected; only Missing, Invalid or Unavailable with its matching recognition
	/// is allowed.
	/// </summary>
	private static bool IsAllowedYuriProjection(RetailGroupReceipt group, Ra2RuntimeProfileId profile)
		=> profile == Ra2RuntimeProfileId.Yuri
			? IsRequiredReady(group)
			: group.State switch
			{
				RetailGroupValidation.Missing or RetailGroupValidation.Invalid => group.Recognition == RetailEditionRecognition.NotApplicable,
				RetailGroupValidation.Unavailable => group.Recognition == RetailEditionRecognition.CompatibleUnrecognized,
				_ => false
			};

	internal static void ValidateMapGroupEntries(ImmutableArray<RetailGroupReceipt> groups,
		ImmutableArray<RetailMapReceipt> maps, string parameterName)
	{
		// Index 4 is the Maps receipt per CopyAllGroups. Entry i is paired with map i by position.
		// Its path must equal the map's UID path, its length the compressed size, and its hash the
		// package hash.
		var entries = groups[4].Entries;
		if (entries.Length != maps.Length)
			throw new ArgumentException("The map group entries and map receipts must be one-to-one.", parameterName);
		for (var index = 0; index < maps.Length; index++)
			if (!StringComparer.Ordinal.Equals(entries[index].CanonicalRelativePath, RetailImportPaths.MapRelativePath(maps[index].MapUid)) ||
				entries[index].Length != maps[index].CompressedBytes || !StringComparer.Ordinal.Equals(entries[index].Sha256, maps[index].PackageSha256))
				throw new ArgumentException("The map group entry does not authenticate its map receipt.", parameterName);
	}

	internal static void ValidateReceiptValidatorVersions(ImmutableArray<RetailGroupReceipt> groups, int archiveValidatorVersion,
		int mapValidatorVersion, string parameterName)
	{
		foreach (var group in groups)
		{
			// The Maps group carries the map validator version. Every other group carries the
			// archive validator version.
			var expected = group.Group == RetailContentGroup.Maps ? mapValidatorVersion : archiveValidatorVersion;
			if (group.ValidatorVersion != expected)
				throw new ArgumentException("The group receipt validator version is inconsistent.", parameterName);
		}
	}

	internal static RetailOperationResult ValidateJournalReceipt(RetailPublishJournal journal, RetailGenerationReceipt receipt)
	{
		if (journal == null) throw new ArgumentNullException(nameof(journal));
		if (receipt == null) throw new ArgumentNullException(nameof(receipt));
		// A mismatch in epoch, commit ID or source pending ID is returned as a ReceiptMismatch
		// failure with the JournalInvalid diagnostic, not thrown.
		if (journal.Epoch != receipt.Epoch || !StringComparer.Ordinal.Equals(journal.CommitId, receipt.CommitId) ||
			!StringComparer.Ordinal.Equals(journal.SourcePendingId, receipt.SourcePendingId))
			return ReceiptMismatch(RetailImportDiagnosticCode.JournalInvalid);
		return RetailOperationResult.Success();
	}

	internal static RetailOperationResult ValidatePointerReceipt(ActiveGenerationPointer pointer, RetailGenerationReceipt receipt)
	{
		if (pointer == null) throw new ArgumentNullException(nameof(pointer));
		if (receipt == null) throw new ArgumentNullException(nameof(receipt));
		// The pointer is matched only on epoch and commit ID, and a mismatch reports
		// PointerMismatch.
		if (pointer.Epoch != receipt.Epoch || !StringComparer.Ordinal.Equals(pointer.CommitId, receipt.CommitId))
			return ReceiptMismatch(RetailImportDiagnosticCode.PointerMismatch);
		return RetailOperationResult.Success();
	}

	internal static RetailOperationResult ValidateCatalogReceipt(RetailGenerationCatalog catalog, RetailGenerationReceipt receipt)
	{
		if (catalog == null) throw new ArgumentNullException(nameof(catalog));
		if (receipt == null) throw new ArgumentNullException(nameof(receipt));
		// Every kind of difference reports the same ProfileMetadataMismatch diagnostic, so the
		// result does not say which field differed. The receipt's own filename digest is checked
		// against the catalog contract's digest as well as through ContractsEqual.
		if (catalog.Profile != receipt.Profile || !ContractsEqual(catalog.Contract, receipt.Contract) ||
			!StringComparer.Ordinal.Equals(receipt.FilenameCatalogDigest, catalog.Contract.FilenameCatalogDigest) ||
			!GroupsEqual(catalog.Groups, receipt.Groups) || !MapsEqual(catalog.Maps, receipt.Maps) ||
			!UsageEqual(catalog.MapResidentUsage, receipt.MapResidentUsage))
			return ReceiptMismatch(RetailImportDiagnosticCode.ProfileMetadataMismatch);
		return RetailOperationResult.Success();
	}

	private static bool ContractsEqual(Ra2RuntimeContract left, Ra2RuntimeContract right)
		=> left.ProfileId == right.ProfileId && StringComparer.Ordinal.Equals(left.ContractDigest, right.ContractDigest) &&
			StringComparer.Ordinal.Equals(left.FilenameCatalogDigest, right.FilenameCatalogDigest) &&
			left.MapFormatVersion == right.MapFormatVersion;

	/// <summary>
	/// Compares position by position, including each entry's RecognizedEditionCode, which no copy
	/// method in this class checks.
	/// </summary>
	private static bool GroupsEqual(ImmutableArray<RetailGroupReceipt> left, ImmutableArray<RetailGroupReceipt> right)
	{
		if (left.Length != right.Length)
			return false;
		for (var groupIndex = 0; groupIndex < left.Length; groupIndex++)
		{
			var a = left[groupIndex];
			var b = right[groupIndex];
			if (a.Group != b.Group || a.State != b.State || a.Recognition != b.Recognition || a.Entries.Length != b.Entries.Length ||
				a.ValidatorVersion != b.ValidatorVersion || !FailuresEqual(a.Failure, b.Failure))
				return false;
			for (var entryIndex = 0; entryIndex < a.Entries.Length; entryIndex++)
			{
				var left0 = a.Entries[entryIndex];
				var right0 = b.Entries[entryIndex];
				if (!StringComparer.Ordinal.Equals(left0.CanonicalRelativePath, right0.CanonicalRelativePath) ||
					left0.Length != right0.Length || !StringComparer.Ordinal.Equals(left0.Sha256, right0.Sha256) ||
					!StringComparer.Ordinal.Equals(left0.RecognizedEditionCode, right0.RecognizedEditionCode))
					return false;
			}
		}

		return true;
	}

	private static bool MapsEqual(ImmutableArray<RetailMapReceipt> left, ImmutableArray<RetailMapReceipt> right)
	{
		if (left.Length != right.Length)
			return false;
		for (var index = 0; index < left.Length; index++)
		{
			var a = left[index];
			var b = right[index];
			if (!StringComparer.Ordinal.Equals(a.LogicalName, b.LogicalName) ||
				!StringComparer.Ordinal.Equals(a.SourceSha256, b.SourceSha256) ||
				!StringComparer.Ordinal.Equals(a.PackageSha256, b.PackageSha256) || a.CompressedBytes != b.CompressedBytes ||
				!StringComparer.Ordinal.Equals(a.MapUid, b.MapUid) || a.CompatibleProfiles != b.CompatibleProfiles ||
				a.EnvelopeVersion != b.EnvelopeVersion || a.ConverterVersion != b.ConverterVersion ||
				a.MapFormat != b.MapFormat || a.RetainedMetadataBytes != b.RetainedMetadataBytes ||
				a.RetainedStringBytes != b.RetainedStringBytes || a.RetainedStringEntries != b.RetainedStringEntries ||
				!RetailMapResidentUsageMeterV1.EncodeCanonical(a.Metadata, a.MapFormat).AsSpan().SequenceEqual(
					RetailMapResidentUsageMeterV1.EncodeCanonical(b.Metadata, b.MapFormat)))
				return false;
		}

		return true;
	}

	/// <summary>
	/// Null equals only null. Group is compared by value and by HasValue, so a missing group never
	/// equals a group whose value equals the enum default.
	/// </summary>
	private static bool FailuresEqual(RetailImportFailure? left, RetailImportFailure? right)
		=> left == null ? right == null : right != null && left.Code == right.Code &&
			left.Group.GetValueOrDefault() == right.Group.GetValueOrDefault() && left.Group.HasValue == right.Group.HasValue &&
			StringComparer.Ordinal.Equals(left.SafeBasename, right.SafeBasename) &&
			left.Diagnostic == right.Diagnostic;

	private static bool UsageEqual(MapResidentUsage left, MapResidentUsage right)
		=> left.MetadataBytes == right.MetadataBytes && left.StringBytes == right.StringBytes && left.StringEntries == right.StringEntries;

	/// <summary>
	/// Builds a failure with the ReceiptMismatch code and the given diagnostic. Both middle
	/// constructor arguments are passed as null.
	/// </summary>
	private static RetailOperationResult ReceiptMismatch(RetailImportDiagnosticCode diagnostic)
		=> RetailOperationResult.Failed(new RetailImportFailure(
			RetailImportErrorCode.ReceiptMismatch, null, null, diagnostic));

	internal static ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> CopyReadinessGroups(
		ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> groups, string parameterName)
	{
		// A non-default key comparer is rejected because it could reorder keys or merge them. The
		// keys must equal the enum's values in order.
		if (groups == null || groups.Count != Enum.GetValues<RetailContentGroup>().Length ||
			!Equals(groups.KeyComparer, Comparer<RetailContentGroup>.Default) || !groups.Keys.SequenceEqual(Enum.GetValues<RetailContentGroup>()))
			throw new ArgumentException("Readiness must contain the closed five-key group set.", parameterName);
		var copy = ImmutableSortedDictionary.CreateBuilder<RetailContentGroup, RetailGroupStatus>();
		foreach (var group in Enum.GetValues<RetailContentGroup>())
		{
			var status = groups[group] ?? throw new ArgumentException("Readiness contains a null group status.", parameterName);
			ValidateGroupState(group, status.Validation, status.Recognition, parameterName);
			// A diagnostic other than None is allowed only on an Invalid status, which keeps it
			// aligned with the failure map that CopyGroupFailures builds.
			if (status.Validation != RetailGroupValidation.Invalid && status.Diagnostic != RetailImportDiagnosticCode.None)
				throw new ArgumentException("Only an invalid group may carry a diagnostic.", parameterName);
			copy.Add(group, status);
		}
		return copy.ToImmutable();
	}

	/// <summary>
	/// Expects groups that CopyReadinessGroups already produced, since they are not null-checked
	/// here. Failure keys must be exactly the Invalid groups in key order. For example, if only
	/// Ra2Music is Invalid, failures must have the single key Ra2Music.
	/// </summary>
	internal static ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure> CopyGroupFailures(
		ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> groups,
		ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure> failures, string parameterName)
	{
		if (failures == null)
			throw new ArgumentNullException(parameterName);
		var invalid = groups.Where(pair => pair.Value.Validation == RetailGroupValidation.Invalid)
			.Select(pair => pair.Key).ToArray();
		if (!Equals(failures.KeyComparer, Comparer<RetailContentGroup>.Default) || !failures.Keys.SequenceEqual(invalid))
			throw new ArgumentException("Invalid group statuses and failures must be one-to-one.", parameterName);
		var copy = ImmutableSortedDictionary.CreateBuilder<RetailContentGroup, RetailImportFailure>();
		foreach (var group in invalid)
		{
			var failure = failures[group];
			ValidateGroupFailure(group, failure, parameterName);
			// The failure's diagnostic must equal the status diagnostic, tying the two
			// dictionaries together.
			if (groups[group].Diagnostic != failure.Diagnostic)
				throw new ArgumentException("The group failure diagnostic does not match its status.", parameterName);
			copy.Add(group, failure);
		}
		return copy.ToImmutable();
	}

	internal static void ValidateReadinessMatchesCatalog(Ra2RuntimeProfileId profile,
		ImmutableArray<RetailGroupReceipt> groups, ImmutableArray<RetailMapReceipt> maps, RetailReadinessResult readiness)
	{
		// Map counts are recomputed from the receipts. A map flagged for both profiles counts
		// toward both totals.
		var baseMaps = maps.Count(map => map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Base));
		var yuriMaps = maps.Count(map => map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Yuri));
		// Readiness must report no failure and a ready base. YuriReady must be true exactly when
		// the profile is Yuri, and catalog maps plus quarantined maps must not exceed 256.
		if (readiness.BaseCompatibleMapCount != baseMaps || readiness.YuriCompatibleMapCount != yuriMaps ||
			maps.Length + readiness.QuarantinedMapCount > 256 ||
			readiness.Failure != null || !readiness.BaseReady ||
			profile == Ra2RuntimeProfileId.Base && readiness.YuriReady || profile == Ra2RuntimeProfileId.Yuri && !readiness.YuriReady)
			throw new ArgumentException("Readiness map counts do not match the catalog.", nameof(readiness));
		foreach (var group in groups)
		{
			var status = readiness.Groups[group.Group];
			// A receipt without a failure must have a None diagnostic and no entry in
			// GroupFailures. A receipt with a failure must have an equal failure there.
			if (status.Validation != group.State || status.Recognition != group.Recognition ||
				status.Diagnostic != (group.Failure?.Diagnostic ?? RetailImportDiagnosticCode.None) ||
				readiness.GroupFailures.TryGetValue(group.Group, out var failure) != (group.Failure != null) ||
				!FailuresEqual(group.Failure, failure))
				throw new ArgumentException("Readiness groups do not match their receipts.", nameof(readiness));
		}
	}
}
