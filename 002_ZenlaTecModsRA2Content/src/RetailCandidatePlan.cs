/*
 * Turns a batch of source entries into an ordered, limit-checked plan of recognised retail files.
 * Create merges entries that share a source ID, walks the unique entries in ID order, and
 * classifies each basename through TryClassify, which checks a fixed archive table and then a set
 * of map extensions. Create reports expected problems as failed RetailOperationResult values
 * instead of throwing. The plan and candidate constructors are internal and check the same rules
 * again, throwing on any mismatch, so no plan can hold an unclassified or inconsistent candidate.
 * Plan equality compares candidates element by element.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using ZenlaTec.Mods.RA2.Diagnostics;

namespace ZenlaTec.Mods.RA2.Content;

/// <summary>
/// One accepted source, holding its canonical basename and group as derived from the source ID's
/// own path.
/// </summary>
public sealed record RetailPlannedCandidate
{
    public RetailSourceId SourceId { get; }
    public string SafeBasename { get; }
    public RetailSourceKind Kind { get; }
    public RetailContentGroup Group { get; }
    public long? Length { get; }

    internal RetailPlannedCandidate(
        RetailSourceId sourceId,
        string safeBasename,
        RetailSourceKind kind,
        RetailContentGroup group,
        long? length)
    {
        // A default RetailSourceId carries a null CanonicalRelativePath, so this check rejects it.
        if (sourceId.CanonicalRelativePath is null)
            throw new System.ArgumentException("A default source ID is not valid.", nameof(sourceId));
        RetailSafeBasename.Validate(safeBasename, nameof(safeBasename));
        // A null length means unknown and passes, because a lifted comparison with null is false.
        if (length < 0)
            throw new System.ArgumentOutOfRangeException(nameof(length));
        if (!System.Enum.IsDefined(typeof(RetailSourceKind), kind))
            throw new System.ArgumentOutOfRangeException(nameof(kind));
        if (!System.Enum.IsDefined(typeof(RetailContentGroup), group))
            throw new System.ArgumentOutOfRangeException(nameof(group));
        // The basename and group cannot be chosen freely: they must equal what classifying the
        // source path's own basename produces.
        ValidateClassification(sourceId, safeBasename, group);
        SourceId = sourceId;
        SafeBasename = safeBasename;
        Kind = kind;
        Group = group;
        Length = length;
    }

    /// <summary>
    /// The plan constructor calls this for every candidate, so candidates built any other way still
    /// face the classification rule.
    /// </summary>
    internal void Validate() =>
        ValidateClassification(SourceId, SafeBasename, Group);

    private static void ValidateClassification(
        RetailSourceId sourceId,
        string safeBasename,
        RetailContentGroup group)
    {
        var canonicalBasename = RetailCanonicalPath.Basename(sourceId.CanonicalRelativePath);
        // Example: a path ending in "RA2MD.MIX" classifies as "ra2md.mix" in the Yuri group, so
        // the safe basename must be exactly "ra2md.mix" (ordinal comparison) and the group must be
        // Yuri.
        if (!RetailCandidatePlan.TryClassify(canonicalBasename, out var expectedBasename, out var expectedGroup)
            || !System.StringComparer.Ordinal.Equals(expectedBasename, safeBasename)
            || expectedGroup != group)
        {
            throw new System.ArgumentException(
                "Candidate metadata must match its stable source classification.",
                nameof(safeBasename));
        }
    }
}

public sealed record RetailCandidatePlan
{
    /// <summary>
    /// Lookup ignores case, but TryClassify returns the stored lowercase key as the canonical
    /// basename.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, RetailContentGroup> ArchiveGroups =
        new Dictionary<string, RetailContentGroup>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["ra2.mix"] = RetailContentGroup.Base,
            ["language.mix"] = RetailContentGroup.Base,
            ["theme.mix"] = RetailContentGroup.Ra2Music,
            ["ra2md.mix"] = RetailContentGroup.Yuri,
            ["langmd.mix"] = RetailContentGroup.Yuri,
            ["thememd.mix"] = RetailContentGroup.YuriMusic,
        };
    /// <summary>
    /// Matching uses only the text from the last dot onward, ignoring case; map basenames keep
    /// their original spelling.
    /// </summary>
    private static readonly HashSet<string> MapExtensions = new(System.StringComparer.OrdinalIgnoreCase)
        { ".map", ".mpr", ".yrm", ".oramap" };

    public ImmutableArray<RetailPlannedCandidate> Candidates { get; }
    public long KnownSourceBytes { get; }
    public bool HasUnknownLengthSource { get; }

    internal RetailCandidatePlan(
        ImmutableArray<RetailPlannedCandidate> candidates,
        long knownSourceBytes,
        bool hasUnknownLengthSource)
    {
        if (candidates.IsDefault)
            throw new System.ArgumentException("Candidates cannot be a default immutable array.", nameof(candidates));
        if (candidates.IsEmpty)
            throw new System.ArgumentException("A candidate plan cannot be empty.", nameof(candidates));
        if (knownSourceBytes < 0)
            throw new System.ArgumentOutOfRangeException(nameof(knownSourceBytes));
        // The same 4096 cap is enforced in Create, so a plan that Create builds never reaches this
        // throw.
        if (candidates.Length > 4096)
            throw new System.ArgumentException("Candidate count exceeds the V1 limit.", nameof(candidates));

        var normalized = candidates.ToArray();
        if (normalized.Any(candidate => candidate is null))
            throw new System.ArgumentException("Candidates cannot contain null.", nameof(candidates));
        // Sorting by source ID makes candidate order independent of input order and brings
        // duplicate IDs next to each other for the adjacent check below.
        System.Array.Sort(normalized, (left, right) => left.SourceId.CompareTo(right.SourceId));
        for (var index = 1; index < normalized.Length; index++)
        {
            if (normalized[index - 1].SourceId == normalized[index].SourceId)
                throw new System.ArgumentException("Candidates must have unique stable source IDs.", nameof(candidates));
        }

        long knownTotal = 0;
        var seenUnknown = false;
        foreach (var candidate in normalized)
        {
            candidate.Validate();
            if (candidate.Length is { } length)
            {
                // A length equal to 2147483648 (2 GiB) is still accepted; only larger lengths are
                // rejected.
                if (length > 2147483648L)
                    throw new System.ArgumentException("A candidate exceeds the V1 per-source limit.", nameof(candidates));
                // With at most 4096 candidates of at most 2^31 bytes each, the total stays within
                // 2^43, so this checked add cannot overflow.
                checked { knownTotal += length; }
            }
            else
            {
                seenUnknown = true;
            }
        }
        if (knownTotal > 8589934592L)
            throw new System.ArgumentException("Candidate bytes exceed the V1 aggregate limit.", nameof(candidates));
        // The totals passed in must match what the candidates actually hold, so callers cannot
        // claim a different byte count or unknown-length flag.
        if (knownTotal != knownSourceBytes || seenUnknown != hasUnknownLengthSource)
            throw new System.ArgumentException("Candidate accounting must exactly match the immutable entries.", nameof(candidates));

        Candidates = ImmutableArray.Create(normalized);
        KnownSourceBytes = knownSourceBytes;
        HasUnknownLengthSource = hasUnknownLengthSource;
    }

    /// <summary>
    /// ImmutableArray equality compares array references, so candidates are compared one by one
    /// here to give two plans with equal contents equal value.
    /// </summary>
    public bool Equals(RetailCandidatePlan? other) =>
        other is not null
        && KnownSourceBytes == other.KnownSourceBytes
        && HasUnknownLengthSource == other.HasUnknownLengthSource
        && Candidates.SequenceEqual(other.Candidates);

    /// <summary>
    /// Hashes the same fields that Equals compares, in the same sorted order, so equal plans get
    /// equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        hash.Add(KnownSourceBytes);
        hash.Add(HasUnknownLengthSource);
        foreach (var candidate in Candidates)
            hash.Add(candidate);
        return hash.ToHashCode();
    }

    public static RetailOperationResult<RetailCandidatePlan> Create(ImmutableArray<RetailSourceEntry> entries)
    {
        if (entries.IsDefault)
            throw new System.ArgumentException("Entries cannot be a default immutable array.", nameof(entries));

        // Entries that repeat an ID with identical metadata collapse into the first one seen. Any
        // difference between them is a conflict.
        var unique = new Dictionary<RetailSourceId, RetailSourceEntry>();
        foreach (var entry in entries)
        {
            if (entry is null)
                throw new System.ArgumentException("Entries cannot contain null.", nameof(entries));
            if (unique.TryGetValue(entry.Id, out var previous))
            {
                if (!SameMetadata(previous, entry))
                {
                    // The failure names the later entry's raw basename, because no classification
                    // has happened yet.
                    return Failed(
                        RetailImportErrorCode.DuplicateConflict,
                        null,
                        entry.Basename,
                        RetailImportDiagnosticCode.None);
                }
                continue;
            }
            unique.Add(entry.Id, entry);
        }

        var candidates = new List<RetailPlannedCandidate>();
        long knownBytes = 0;
        var hasUnknownLength = false;
        // Walking the entries in ID order keeps the first reported failure the same for any input
        // order.
        foreach (var entry in unique.Values.OrderBy(item => item.Id))
        {
            // Symbolic links are rejected before classification, even when their names would
            // otherwise match.
            if (entry.IsSymbolicLink)
            {
                return Failed(
                    RetailImportErrorCode.SourcePermissionDenied,
                    null,
                    entry.Basename,
                    RetailImportDiagnosticCode.SecurityScopeDenied);
            }
            if (!TryClassify(entry.Basename, out var canonicalBasename, out var group))
            {
                // Unrecognised files found by scanning a directory are skipped. An unrecognised
                // file from any other source kind ends the whole plan.
                if (entry.Kind == RetailSourceKind.DirectoryDiscoveredFile)
                    continue;
                // Example: "game.exe" gives SourceIsExecutable, while "notes.txt" or a name with
                // no extension gives SourceArchitectureMismatch.
                var code = System.StringComparer.OrdinalIgnoreCase.Equals(Extension(entry.Basename), ".exe")
                    ? RetailImportErrorCode.SourceIsExecutable
                    : RetailImportErrorCode.SourceArchitectureMismatch;
                return Failed(code, null, entry.Basename, RetailImportDiagnosticCode.None);
            }
            // The check runs before adding, so the 4097th classified entry fails.
            if (candidates.Count >= 4096)
            {
                return Failed(
                    RetailImportErrorCode.SourceLimitExceeded,
                    group,
                    canonicalBasename,
                    RetailImportDiagnosticCode.None);
            }
            // A null length fails the pattern and falls through to the unknown-length branch
            // below.
            if (entry.Length is > 2147483648L)
            {
                return Failed(
                    RetailImportErrorCode.SourceLimitExceeded,
                    group,
                    canonicalBasename,
                    RetailImportDiagnosticCode.None);
            }
            if (entry.Length is { } length)
            {
                // The per-entry and count caps already keep the sum small. This guard reports
                // ArithmeticOverflow if an overflow ever occurs anyway.
                try { knownBytes = checked(knownBytes + length); }
                catch (System.OverflowException)
                {
                    return Failed(
                        RetailImportErrorCode.SourceLimitExceeded,
                        group,
                        canonicalBasename,
                        RetailImportDiagnosticCode.ArithmeticOverflow);
                }
                // The limit is checked after each addition, so the failure names the entry whose
                // size pushed the total past 8 GiB.
                if (knownBytes > 8589934592L)
                {
                    return Failed(
                        RetailImportErrorCode.SourceLimitExceeded,
                        group,
                        canonicalBasename,
                        RetailImportDiagnosticCode.None);
                }
            }
            else
            {
                hasUnknownLength = true;
            }
            candidates.Add(new RetailPlannedCandidate(
                entry.Id,
                canonicalBasename,
                entry.Kind,
                group,
                entry.Length));
        }

        // Reached for empty input or when every entry was a skipped directory-discovered file.
        if (candidates.Count == 0)
        {
            return Failed(
                RetailImportErrorCode.EmptySelection,
                null,
                null,
                RetailImportDiagnosticCode.None);
        }

        // The totals come from the same loop that built the candidates, so the constructor's
        // accounting check passes.
        return RetailOperationResult<RetailCandidatePlan>.Success(new RetailCandidatePlan(
            ImmutableArray.CreateRange(candidates),
            knownBytes,
            hasUnknownLength));
    }

    /// <summary>
    /// The basename is compared with case sensitivity, so "RA2.MIX" and "ra2.mix" under the same ID
    /// count as a conflict.
    /// </summary>
    private static bool SameMetadata(RetailSourceEntry left, RetailSourceEntry right) =>
        System.StringComparer.Ordinal.Equals(left.Basename, right.Basename)
        && left.Kind == right.Kind
        && left.Length == right.Length
        && left.IsSymbolicLink == right.IsSymbolicLink;

    internal static bool TryClassify(
        string basename,
        out string? canonicalBasename,
        out RetailContentGroup group)
    {
        if (ArchiveGroups.TryGetValue(basename, out group))
        {
            // Exactly one stored key matches, because no two keys are equal when case is ignored.
            // Example: "Theme.MIX" yields "theme.mix".
            canonicalBasename = ArchiveGroups.Keys.Single(name =>
                System.StringComparer.OrdinalIgnoreCase.Equals(name, basename));
            return true;
        }
        // Archive names are checked first. ".mix" is not a map extension, so an unlisted archive
        // is not classified.
        if (MapExtensions.Contains(Extension(basename)))
        {
            canonicalBasename = basename;
            group = RetailContentGroup.Maps;
            return true;
        }
        canonicalBasename = null;
        // When the method returns false, Base is only a placeholder value; callers must check the
        // return value first.
        group = RetailContentGroup.Base;
        return false;
    }

    private static string Extension(string basename)
    {
        // Example: "a.b.map" gives ".map", "readme." gives ".", and a name with no dot gives an
        // empty string.
        var separator = basename.LastIndexOf('.');
        return separator < 0 ? string.Empty : basename[separator..];
    }

    private static RetailOperationResult<RetailCandidatePlan> Failed(
        RetailImportErrorCode code,
        RetailContentGroup? group,
        string? basename,
        RetailImportDiagnosticCode diagnostic) =>
        RetailOperationResult<RetailCandidatePlan>.Failed(new RetailImportFailure(
            code,
            group,
            basename,
            diagnostic));
}
