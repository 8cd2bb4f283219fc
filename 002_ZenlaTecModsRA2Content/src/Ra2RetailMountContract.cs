/*
 * Builds the ordered list of root archive names that one runtime profile mounts, from a validated
 * archive graph. Both internal entry points run the single Create path. It first polls the
 * checkpoint. For Yuri it then requires the Yuri group, and for both profiles it then requires the
 * Base group. Each music group adds its theme archive only when Ready and is otherwise left out. A
 * required group that is not Ready ends the build with a failure rather than a partial list.
 */
using System;
using System.Collections.Immutable;

namespace ZenlaTec.Mods.RA2.Content;

/// <summary>
/// The root archives a profile mounts, in mount order, built only from groups the archive graph
/// validated as Ready. Yuri mounts its own archives before the base ones.
/// </summary>
public sealed class Ra2RetailMountContract
{
	public Ra2RuntimeProfileId Profile { get; }
	public ImmutableArray<string> RootArchives { get; }

	Ra2RetailMountContract(Ra2RuntimeProfileId profile, ImmutableArray<string> rootArchives)
	{
		Profile = profile;
		RootArchives = rootArchives;
	}

	internal static RetailOperationResult<Ra2RetailMountContract> CreateCheckedBase(
		RetailArchiveGraphResult archives, Func<RetailImportFailure?> checkpoint) =>
		Create(archives, checkpoint, Ra2RuntimeProfileId.Base);

	internal static RetailOperationResult<Ra2RetailMountContract> CreateCheckedYuriAfterBase(
		RetailArchiveGraphResult archives, Func<RetailImportFailure?> checkpoint) =>
		Create(archives, checkpoint, Ra2RuntimeProfileId.Yuri);

	static RetailOperationResult<Ra2RetailMountContract> Create(RetailArchiveGraphResult archives,
		Func<RetailImportFailure?> checkpoint, Ra2RuntimeProfileId profile)
	{
		if (archives is null)
			throw new ArgumentNullException(nameof(archives));
		// The checkpoint is polled once, before any group is read; a non-null failure, such as an
		// interruption, is returned unchanged.
		if (checkpoint() is { } interrupted)
			return RetailOperationResult<Ra2RetailMountContract>.Failed(interrupted);
		var roots = ImmutableArray.CreateBuilder<string>();
		// With both music groups Ready, Yuri gives ra2md.mix, langmd.mix, thememd.mix, ra2.mix,
		// language.mix, theme.mix. The Base profile skips this block, so the Yuri group's state
		// never affects it.
		if (profile == Ra2RuntimeProfileId.Yuri)
		{
			if (NotReady(archives, RetailContentGroup.Yuri, RetailImportErrorCode.PartialYuri, "ra2md.mix") is { } yuriFailure)
				return RetailOperationResult<Ra2RetailMountContract>.Failed(yuriFailure);
			roots.Add("ra2md.mix");
			roots.Add("langmd.mix");
			if (IsReady(archives, RetailContentGroup.YuriMusic))
				roots.Add("thememd.mix");
		}

		if (NotReady(archives, RetailContentGroup.Base, RetailImportErrorCode.IncompleteBase, "ra2.mix") is { } baseFailure)
			return RetailOperationResult<Ra2RetailMountContract>.Failed(baseFailure);
		roots.Add("ra2.mix");
		roots.Add("language.mix");
		if (IsReady(archives, RetailContentGroup.Ra2Music))
			roots.Add("theme.mix");
		return RetailOperationResult<Ra2RetailMountContract>.Success(new(profile, roots.ToImmutable()));
	}

	/// <summary>
	/// A group absent from the graph's dictionary counts as not Ready.
	/// </summary>
	static bool IsReady(RetailArchiveGraphResult archives, RetailContentGroup group) =>
		archives.Groups.TryGetValue(group, out var status) && status.Validation == RetailGroupValidation.Ready;

	/// <summary>A group that is not Ready gives its own recorded failure, or a missing-archive failure.</summary>
	static RetailImportFailure? NotReady(RetailArchiveGraphResult archives, RetailContentGroup group,
		RetailImportErrorCode missingCode, string missingArchive)
	{
		if (IsReady(archives, group))
			return null;
		// A failure the graph already recorded for the group is preferred over a generic
		// missing-archive failure naming the required archive.
		return archives.GroupFailures.TryGetValue(group, out var failure)
			? failure
			: new RetailImportFailure(missingCode, group, missingArchive, RetailImportDiagnosticCode.MissingRequiredArchive);
	}
}
