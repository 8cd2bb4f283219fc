/*
 * Holds the outcome of choosing a retail runtime profile, and its internal constructor throws on
 * any combination that breaks the profile rules. The constructor checks the profile and its mount
 * contract first. It then tests every group status with IsAllowedSuccessfulStatus and pairs each
 * Invalid group with exactly one failure that IsAllowedOptionalFailure accepts. Last, it checks
 * the order of the map evidence and whether the maps cover the selected profile. A built instance
 * therefore carries a status for every content group, and its maps are sorted by canonical UID.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace ZenlaTec.Mods.RA2.Content;

public sealed class RetailProfileValidation
{
	public Ra2RuntimeProfileId SelectedProfile { get; }
	public Ra2RetailMountContract MountContract { get; }
	public ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> Groups { get; }
	public ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure> GroupFailures { get; }
	public ImmutableArray<RetailMapProfileEvidence> Maps { get; }

	internal RetailProfileValidation(
		Ra2RuntimeProfileId selectedProfile,
		Ra2RetailMountContract mountContract,
		ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> groups,
		ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure> groupFailures,
		ImmutableArray<RetailMapProfileEvidence> maps)
	{
		if (!Enum.IsDefined(typeof(Ra2RuntimeProfileId), selectedProfile))
			throw new ArgumentOutOfRangeException(nameof(selectedProfile));
		if (mountContract is null || mountContract.Profile != selectedProfile)
			throw new ArgumentException("The mount contract does not match the selected profile.", nameof(mountContract));
		var expectedGroups = Enum.GetValues<RetailContentGroup>().OrderBy(group => group).ToArray();
		// The keys must equal every RetailContentGroup value in ascending order, so a missing,
		// extra or reordered group fails, and each status must pass the per-group rules below.
		if (groups is null || groups.Count != expectedGroups.Length ||
			!groups.Keys.SequenceEqual(expectedGroups) ||
			groups.Any(pair => pair.Value is null || !IsAllowedSuccessfulStatus(pair.Key, pair.Value, selectedProfile)))
			throw new ArgumentException("The profile result must contain exactly five groups.", nameof(groups));
		if (groupFailures is null)
			throw new ArgumentNullException(nameof(groupFailures));
		// Because the dictionary is sorted, invalidGroups comes out in key order and the failure
		// map's keys must match it exactly; Base and Maps can never be Invalid, so failures exist
		// only for optional groups.
		var invalidGroups = groups.Where(pair => pair.Value.Validation == RetailGroupValidation.Invalid)
			.Select(pair => pair.Key).ToArray();
		if (!groupFailures.Keys.SequenceEqual(invalidGroups))
			throw new ArgumentException("Invalid optional groups and failures must be one-to-one.", nameof(groupFailures));
		// Each failure must name its own group and repeat the diagnostic stored on that group's
		// status.
		if (groupFailures.Any(pair => pair.Value is null || pair.Value.Group != pair.Key ||
			groups[pair.Key].Diagnostic != pair.Value.Diagnostic ||
			!IsAllowedOptionalFailure(pair.Key, pair.Value)))
			throw new ArgumentException("The optional group failure map is inconsistent.", nameof(groupFailures));
		if (maps.IsDefault || maps.Length > 256)
			throw new ArgumentException("The map evidence array is invalid.", nameof(maps));
		var hasBaseMap = false;
		var hasYuriMap = false;
		RetailMapProfileEvidence last = null;
		foreach (var map in maps)
		{
			// A strictly increasing ordinal order also rules out duplicates: UIDs "a","b" pass,
			// while "b","a" or "a","a" throw.
			if (map is null || last is not null && StringComparer.Ordinal.Compare(last.CanonicalMapUid, map.CanonicalMapUid) >= 0)
				throw new ArgumentException("Map evidence must be canonical, unique, and ordered.", nameof(maps));
			hasBaseMap |= map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Base);
			hasYuriMap |= map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Yuri);
			last = map;
		}
		// At least one Base-compatible map is always needed, so an empty array fails here; the
		// Yuri profile needs a Yuri-compatible map, and under Base an Unavailable Yuri group is
		// allowed only when no map is Yuri-compatible.
		if (!hasBaseMap || selectedProfile == Ra2RuntimeProfileId.Yuri && !hasYuriMap ||
			selectedProfile == Ra2RuntimeProfileId.Base && hasYuriMap &&
			groups[RetailContentGroup.Yuri].Validation == RetailGroupValidation.Unavailable)
			throw new ArgumentException("Map evidence does not match the selected profile.", nameof(maps));

		SelectedProfile = selectedProfile;
		MountContract = mountContract;
		Groups = groups;
		GroupFailures = groupFailures;
		Maps = ImmutableArray.CreateRange(maps);
	}

	private static bool IsAllowedSuccessfulStatus(
		RetailContentGroup group, RetailGroupStatus status, Ra2RuntimeProfileId selectedProfile)
	{
		// Recognized is never accepted, and a diagnostic other than None is allowed only on an
		// Invalid status.
		if (status.Recognition == RetailEditionRecognition.Recognized ||
			status.Validation != RetailGroupValidation.Invalid && status.Diagnostic != RetailImportDiagnosticCode.None)
			return false;
		if (group == RetailContentGroup.Base || group == RetailContentGroup.Maps)
			return status.Validation == RetailGroupValidation.Ready &&
				status.Recognition == RetailEditionRecognition.CompatibleUnrecognized &&
				status.Diagnostic == RetailImportDiagnosticCode.None;
		// Music groups may be Ready, Missing or Invalid, and because of the first check only the
		// Invalid case may carry a diagnostic.
		if (group == RetailContentGroup.Ra2Music || group == RetailContentGroup.YuriMusic)
			return status.Recognition == RetailEditionRecognition.NotApplicable &&
				status.Validation is RetailGroupValidation.Ready or RetailGroupValidation.Missing or RetailGroupValidation.Invalid;
		if (group != RetailContentGroup.Yuri)
			return false;
		if (selectedProfile == Ra2RuntimeProfileId.Yuri)
			return status.Validation == RetailGroupValidation.Ready &&
				status.Recognition == RetailEditionRecognition.CompatibleUnrecognized &&
				status.Diagnostic == RetailImportDiagnosticCode.None;
		// Under the Base profile the Yuri group cannot be Ready: it must be Missing, Invalid, or
		// Unavailable with compatible but unrecognized content.
		return status.Validation switch
		{
			RetailGroupValidation.Missing =>
				status.Recognition == RetailEditionRecognition.NotApplicable &&
				status.Diagnostic == RetailImportDiagnosticCode.None,
			RetailGroupValidation.Invalid => status.Recognition == RetailEditionRecognition.NotApplicable,
			RetailGroupValidation.Unavailable =>
				status.Recognition == RetailEditionRecognition.CompatibleUnrecognized &&
				status.Diagnostic == RetailImportDiagnosticCode.None,
			_ => false,
		};
	}

	private static bool IsAllowedOptionalFailure(RetailContentGroup group, RetailImportFailure failure)
	{
		// Corrupt-archive failures are accepted only for the archive basenames tied to each
		// optional group, and never for Base or Maps.
		if (failure.Code == RetailImportErrorCode.CorruptArchive &&
			failure.Diagnostic is RetailImportDiagnosticCode.MalformedEnvelope or RetailImportDiagnosticCode.ArithmeticOverflow)
			return group switch
			{
				RetailContentGroup.Ra2Music => failure.SafeBasename == "theme.mix",
				RetailContentGroup.Yuri => failure.SafeBasename is "ra2md.mix" or "langmd.mix",
				RetailContentGroup.YuriMusic => failure.SafeBasename == "thememd.mix",
				_ => false,
			};
		// Yuri alone also accepts a partial install that lacks ra2md.mix or langmd.mix, and
		// invalid audio in langmd.mix with one of four diagnostics; every other failure is
		// rejected.
		if (group == RetailContentGroup.Yuri && failure.Code == RetailImportErrorCode.PartialYuri &&
			failure.Diagnostic == RetailImportDiagnosticCode.MissingRequiredArchive)
			return failure.SafeBasename is "ra2md.mix" or "langmd.mix";
		return group == RetailContentGroup.Yuri && failure.Code == RetailImportErrorCode.InvalidAudio &&
			failure.SafeBasename == "langmd.mix" &&
			failure.Diagnostic is RetailImportDiagnosticCode.MalformedEnvelope or RetailImportDiagnosticCode.ArithmeticOverflow
				or RetailImportDiagnosticCode.LengthMismatch or RetailImportDiagnosticCode.MissingRequiredArchive;
	}
}
