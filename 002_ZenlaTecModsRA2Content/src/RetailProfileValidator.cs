/*
 * Chooses the retail runtime profile from an archive graph and map evidence. It polls cancellation
 * and the shared deadline between steps, and inside the mount-contract builders through the
 * Checkpoint callback. It checks that every content group is present, builds the Base mount
 * contract, then removes duplicate maps and sorts the rest. Yuri is selected only when the Yuri
 * group is Ready and some map is Yuri-compatible, and in that case a Yuri contract is built after
 * Base. Group statuses and failures are then rewritten into the shape that RetailProfileValidation
 * demands.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

namespace ZenlaTec.Mods.RA2.Content;

public sealed class RetailProfileValidator
{
	private readonly IRetailMonotonicClock clock;

	public RetailProfileValidator(IRetailMonotonicClock clock)
	{
		this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
	}

	public RetailOperationResult<RetailProfileValidation> Validate(
		RetailArchiveGraphResult archives,
		ImmutableArray<RetailMapProfileEvidence> maps,
		RetailValidationDeadline alreadyStartedWholeValidationDeadline,
		CancellationToken cancellationToken)
	{
		if (archives is null)
			throw new ArgumentNullException(nameof(archives));
		// Uses the same 256-entry cap that the result type enforces, but reports a breach as a
		// failure result instead of throwing.
		if (maps.IsDefault || maps.Length > 256)
			return Failed(RetailImportErrorCode.ProfileContextFailure, diagnostic: RetailImportDiagnosticCode.InvalidMapPackage);
		// A deadline that does not match this validator's clock is rejected before any time is
		// measured against it.
		if (!alreadyStartedWholeValidationDeadline.MatchesClock(clock))
			return Failed(RetailImportErrorCode.ProfileContextFailure,
				diagnostic: RetailImportDiagnosticCode.ProfileMetadataMismatch);
		RetailImportFailure failure = Checkpoint(alreadyStartedWholeValidationDeadline, cancellationToken);
		if (failure is not null)
			return RetailOperationResult<RetailProfileValidation>.Failed(failure);
		foreach (var group in Enum.GetValues<RetailContentGroup>())
		{
			failure = Checkpoint(alreadyStartedWholeValidationDeadline, cancellationToken);
			if (failure is not null)
				return RetailOperationResult<RetailProfileValidation>.Failed(failure);
			if (!archives.Groups.ContainsKey(group))
				return Failed(RetailImportErrorCode.ProfileContextFailure,
					diagnostic: RetailImportDiagnosticCode.ProfileMetadataMismatch);
		}

		var baseResult = Ra2RetailMountContract.CreateCheckedBase(
			archives, () => Checkpoint(alreadyStartedWholeValidationDeadline, cancellationToken));
		if (!baseResult.Succeeded)
			return RetailOperationResult<RetailProfileValidation>.Failed(baseResult.Failure);
		var builder = ImmutableArray.CreateBuilder<RetailMapProfileEvidence>(maps.Length);
		var hashes = new HashSet<string>(StringComparer.Ordinal);
		var hasBaseMap = false;
		var hasYuriMap = false;
		foreach (var map in maps)
		{
			failure = Checkpoint(alreadyStartedWholeValidationDeadline, cancellationToken);
			if (failure is not null)
				return RetailOperationResult<RetailProfileValidation>.Failed(failure);
			// Duplicates are caught here with an ordinal hash set, since the input may arrive in
			// any order; the sort below then gives the strictly increasing order that the result
			// constructor checks.
			if (map is null || !hashes.Add(map.CanonicalMapUid))
				return Failed(RetailImportErrorCode.ProfileContextFailure,
					diagnostic: RetailImportDiagnosticCode.InvalidMapPackage);
			builder.Add(map);
			hasBaseMap |= map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Base);
			hasYuriMap |= map.CompatibleProfiles.HasFlag(Ra2MapCompatibleProfiles.Yuri);
		}

		var canonicalMaps = ImmutableArray.ToImmutableArray(builder.ToImmutable().OrderBy(map => map.CanonicalMapUid, StringComparer.Ordinal));
		failure = Checkpoint(alreadyStartedWholeValidationDeadline, cancellationToken);
		if (failure is not null)
			return RetailOperationResult<RetailProfileValidation>.Failed(failure);
		if (!hasBaseMap)
			return Failed(RetailImportErrorCode.ProfileUnavailable,
				RetailContentGroup.Maps, diagnostic: RetailImportDiagnosticCode.InvalidSpawnLayout);
		// Example: Ready Yuri archives with no Yuri-compatible map give Base, and the Yuri status
		// is then rewritten to Unavailable below.
		var selectedProfile = archives.Groups[RetailContentGroup.Yuri].Validation == RetailGroupValidation.Ready &&
			hasYuriMap ? Ra2RuntimeProfileId.Yuri : Ra2RuntimeProfileId.Base;
		// Under Base the contract already built is reused; under Yuri a separate contract is built
		// after the Base check.
		var profileResult = selectedProfile == Ra2RuntimeProfileId.Base ? baseResult :
			Ra2RetailMountContract.CreateCheckedYuriAfterBase(
				archives, () => Checkpoint(alreadyStartedWholeValidationDeadline, cancellationToken));
		if (!profileResult.Succeeded)
			return RetailOperationResult<RetailProfileValidation>.Failed(profileResult.Failure);
		// Base and Maps are forced to Ready, the only status the result constructor accepts for
		// them; the other groups keep their archive status.
		var statusBuilder = archives.Groups.ToBuilder();
		statusBuilder[RetailContentGroup.Base] = ReadyStatus();
		statusBuilder[RetailContentGroup.Maps] = ReadyStatus();
		if (archives.Groups[RetailContentGroup.Yuri].Validation == RetailGroupValidation.Ready)
			statusBuilder[RetailContentGroup.Yuri] = selectedProfile == Ra2RuntimeProfileId.Yuri
				? ReadyStatus()
				: new RetailGroupStatus(RetailGroupValidation.Unavailable,
					RetailEditionRecognition.CompatibleUnrecognized, RetailImportDiagnosticCode.None);
		var failureBuilder = ImmutableSortedDictionary.CreateBuilder<RetailContentGroup, RetailImportFailure>();
		// Base failures are dropped because Base is now Ready, and the constructor pairs failures
		// only with Invalid groups.
		foreach (var pair in archives.GroupFailures)
			if (pair.Key != RetailContentGroup.Base)
				failureBuilder.Add(pair.Key, pair.Value);
		// The constructor rechecks every invariant and throws, rather than returning a failure, if
		// the statuses or failures of the optional groups break its rules.
		return RetailOperationResult<RetailProfileValidation>.Success(new RetailProfileValidation(
			selectedProfile, profileResult.Value, statusBuilder.ToImmutable(), failureBuilder.ToImmutable(), canonicalMaps));
	}

	private RetailImportFailure Checkpoint(RetailValidationDeadline deadline, CancellationToken cancellationToken)
	{
		// Cancellation is checked before the deadline, so a run that is both cancelled and expired
		// reports Cancelled; a null result means the caller may continue.
		if (cancellationToken.IsCancellationRequested)
			return new RetailImportFailure(RetailImportErrorCode.Cancelled);
		try
		{
			deadline.ThrowIfExpired(clock);
			return null;
		}
		catch (System.TimeoutException)
		{
			return new RetailImportFailure(RetailImportErrorCode.ValidationTimedOut,
				diagnostic: RetailImportDiagnosticCode.DeadlineExceeded);
		}
	}

	private static RetailGroupStatus ReadyStatus() => new(
		RetailGroupValidation.Ready, RetailEditionRecognition.CompatibleUnrecognized,
		RetailImportDiagnosticCode.None);

	private static RetailOperationResult<RetailProfileValidation> Failed(
		RetailImportErrorCode code, RetailContentGroup? group = null, string safeBasename = null,
		RetailImportDiagnosticCode diagnostic = RetailImportDiagnosticCode.None) =>
		RetailOperationResult<RetailProfileValidation>.Failed(
			new RetailImportFailure(code, group, safeBasename, diagnostic));
}
