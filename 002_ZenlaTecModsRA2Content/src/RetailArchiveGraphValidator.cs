/*
 * Validates a batch of owned retail MIX archive streams and reports a status for each content
 * group: base, Yuri, the two music groups and maps. It also returns the embedded map sources it
 * finds. ValidateOwned takes ownership of every input, then runs the base pair, theme.mix, the
 * Yuri pair and thememd.mix in that order. Each root is hashed against its descriptor, parsed
 * through a CRC32 MIX loader, and walked recursively by ProcessContainer, which limits nested
 * packages, reads local map names and checks audio idx/bag pairs. A GroupGraphException marks only
 * the current group invalid, while a FatalGraphException, timeout or unhandled envelope or I/O
 * failure turns the whole call into one failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using ZenlaTec.FileSystem;
using ZenlaTec.Mods.Cnc.FileFormats;
using ZenlaTec.Mods.Cnc.FileSystem;

namespace ZenlaTec.Mods.RA2.Content;

public sealed class RetailArchiveGraphValidator
{
    /// <summary>
    /// Nested .mix names allowed directly inside ra2.mix. Matching is ordinal, so a name differing
    /// only in case counts as not allowed and makes the container corrupt.
    /// </summary>
    private static readonly ImmutableHashSet<string> BasePackages = ImmutableHashSet.Create(StringComparer.Ordinal,
        "cache.mix", "cameo.mix", "conquer.mix", "generic.mix", "isogen.mix", "isosnow.mix", "isotemp.mix", "isourb.mix",
        "load.mix", "local.mix", "neutral.mix", "sidec01.mix", "sidec02.mix", "sno.mix", "snow.mix", "tem.mix", "temperat.mix",
        "urb.mix", "urban.mix");
    /// <summary>
    /// Nested .mix names allowed directly inside langmd.mix.
    /// </summary>
    private static readonly ImmutableHashSet<string> LangMdPackages = ImmutableHashSet.Create(
        StringComparer.Ordinal, "audiomd.mix", "cameomd.mix");
    /// <summary>
    /// Nested .mix names allowed directly inside ra2md.mix.
    /// </summary>
    private static readonly ImmutableHashSet<string> Ra2MdPackages = ImmutableHashSet.Create(StringComparer.Ordinal,
        "cachemd.mix", "conqmd.mix", "des.mix", "desert.mix", "genermd.mix", "isodesmd.mix", "isodes.mix", "isogenmd.mix",
        "isolunmd.mix", "isolun.mix", "isosnomd.mix", "isotemmd.mix", "isoubnmd.mix", "isoubn.mix", "isourbmd.mix",
        "loadmd.mix", "localmd.mix", "lun.mix", "lunar.mix", "ntrlmd.mix", "snowmd.mix", "ubn.mix", "urbann.mix");
    /// <summary>
    /// Extensions accepted for names read from a local MIX database. They are compared ordinally
    /// after IsCanonicalMapName has already required a lowercase name.
    /// </summary>
    private static readonly ImmutableHashSet<string> MapSuffixes = ImmutableHashSet.Create(StringComparer.Ordinal,
        ".map", ".mpr", ".yrm", ".oramap");
    internal static PackageEnvelopePolicy IosV1Policy { get; } = new(
        new ZipEnvelopeLimits(64, 1, 8, 64L * 1024 * 1024, 64L * 1024 * 1024,
            96L * 1024 * 1024, 100), new PngReadLimits(4096, 16L * 1024 * 1024,
            64L * 1024 * 1024, 4096, 32L * 1024 * 1024, 100),
        new YamlEnvelopeLimits(8L * 1024 * 1024, 131_072, 64,
            262_144, 65_536), new MixEnvelopeLimits(8, 131_072, 262_144,
            16L * 1024 * 1024, 8L * 1024 * 1024, 256 * 1024, 512L * 1024 * 1024,
            8L * 1024 * 1024 * 1024), new IdxBagEnvelopeLimits(
            4L * 1024 * 1024, 65_536, 16, 384L * 1024 * 1024, 256L * 1024 * 1024));

    private readonly PackageEnvelopePolicy policy;
    private readonly IRetailMonotonicClock clock;
    private readonly RetailFilenameCatalog filenames;
    /// <summary>
    /// One parser is shared by ValidateRoot for top-level streams and by OpenPackage for nested
    /// packages. Its loader resolves entry names through the same catalog that ReadMapOverlay
    /// checks for collisions.
    /// </summary>
    private readonly FileSystem.FileSystem fileSystem;

    public RetailArchiveGraphValidator(PackageEnvelopePolicy policy, IRetailMonotonicClock clock,
        RetailFilenameCatalog filenames)
    {
        this.policy = policy ?? throw new ArgumentNullException(nameof(policy));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.filenames = filenames ?? throw new ArgumentNullException(nameof(filenames));
        fileSystem = new FileSystem.FileSystem("ra2-retail-archive-validator",
            ImmutableDictionary<string, Manifest>.Empty, new MixLoader(PackageHashType.CRC32, filenames));
    }

    /// <summary>
    /// Takes ownership of the batch on every path: the batch is disposed either here or right after
    /// its inputs are detached. Returns Success with per-group statuses even when some groups are
    /// invalid, and Failed only for whole-run problems.
    /// </summary>
    internal RetailOperationResult<RetailArchiveGraphResult> ValidateOwned(RetailArchiveInputBatch ownedInputs,
        RetailValidationDeadline alreadyStartedWholeValidationDeadline, CancellationToken cancellationToken)
    {
        if (ownedInputs is null)
            throw new ArgumentNullException(nameof(ownedInputs));
        // The batch is disposed here because no other path will dispose it when validation does
        // not start.
        if (!alreadyStartedWholeValidationDeadline.MatchesClock(clock))
        {
            ownedInputs.Dispose();
            return Failed(RetailImportErrorCode.ProfileContextFailure, null, null,
                RetailImportDiagnosticCode.ProfileMetadataMismatch);
        }

        // Inputs are detached before the batch is disposed. From here on, roots and owned are what
        // the finally block cleans up.
        var roots = ownedInputs.DetachOwnedInputs();
        ownedInputs.Dispose();
        var owned = new Dictionary<string, OwnedRoot>(StringComparer.Ordinal);
        var maps = new List<ValidatedEmbeddedMapSource>();
        // The Process methods update these through ref parameters, so a timeout or I/O failure can
        // name the group and root in progress. Both stay null if the failure happens before any
        // group starts.
        RetailContentGroup? currentGroup = null;
        string? currentRoot = null;
        try
        {
            // This check sits inside the try so the finally block still disposes the detached
            // roots. ArgumentException is not in the catch list, so it reaches the caller after
            // cleanup.
            if (alreadyStartedWholeValidationDeadline == default)
                throw new ArgumentException("The whole-validation deadline must already be started.",
                    nameof(alreadyStartedWholeValidationDeadline));
            // Roots are keyed by canonical logical name. A duplicate name makes Add throw
            // ArgumentException, which also propagates after cleanup.
            foreach (var root in roots)
                owned.Add(root.Descriptor.CanonicalLogicalName, new OwnedRoot(
                    root.Descriptor, root.DetachOwnedPinnedStream()));
            var deadline = new ArchiveDeadline(clock, alreadyStartedWholeValidationDeadline);
            var context = new PackageReadContext(cancellationToken, deadline,
                policy.Mix.MaximumDepth, policy.Mix.MaximumEntriesAggregate,
                policy.Mix.MaximumAddressedBytes, policy);
            // Each group is added exactly once across the steps below. A second Add for the same
            // group would throw.
            var groups = ImmutableSortedDictionary.CreateBuilder<RetailContentGroup, RetailGroupStatus>();
            var failures = ImmutableSortedDictionary.CreateBuilder<RetailContentGroup, RetailImportFailure>();

            // Order matters for the map list: each step appends maps and, on a group failure,
            // removes only the maps it added itself.
            ProcessBase(owned, context, deadline, maps, groups, failures, ref currentGroup, ref currentRoot);
            ProcessSingleton(RetailContentGroup.Ra2Music, "theme.mix", RetailGroupValidation.Ready, owned,
                context, deadline, maps, groups, failures, ref currentGroup, ref currentRoot);
            ProcessYuri(owned, context, deadline, maps, groups, failures, ref currentGroup, ref currentRoot);
            ProcessSingleton(RetailContentGroup.YuriMusic, "thememd.mix", RetailGroupValidation.Ready, owned,
                context, deadline, maps, groups, failures, ref currentGroup, ref currentRoot);
            // Maps from groups that failed have already been removed, so Ready here means at least
            // one valid group contributed a map.
            groups.Add(RetailContentGroup.Maps, Status(maps.Count == 0 ? RetailGroupValidation.Missing : RetailGroupValidation.Ready));

            var result = new RetailArchiveGraphResult(groups.ToImmutable(), failures.ToImmutable(), maps.ToImmutableArray());
            // The list is cleared so the finally block does not dispose map sources that now
            // belong to the result.
            maps.Clear();
            return RetailOperationResult<RetailArchiveGraphResult>.Success(result);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (TimeoutException) { return Failed(RetailImportErrorCode.ValidationTimedOut, currentGroup, currentRoot, RetailImportDiagnosticCode.DeadlineExceeded); }
        catch (FatalGraphException exception) { return RetailOperationResult<RetailArchiveGraphResult>.Failed(exception.Failure); }
        catch (PackageEnvelopeException exception) when (exception.Failure == PackageEnvelopeFailure.EntryCountExceeded) { return Failed(RetailImportErrorCode.SourceLimitExceeded, currentGroup, currentRoot, RetailImportDiagnosticCode.None); }
        catch (PackageEnvelopeException exception) { return Failed(RetailImportErrorCode.SanitizedIoFailure, currentGroup, currentRoot, exception.Failure == PackageEnvelopeFailure.TimedOut ? RetailImportDiagnosticCode.DeadlineExceeded : RetailImportDiagnosticCode.None); }
        catch (OverflowException) { return Failed(RetailImportErrorCode.SanitizedIoFailure, currentGroup, currentRoot, RetailImportDiagnosticCode.ArithmeticOverflow); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException) { return Failed(RetailImportErrorCode.SanitizedIoFailure, currentGroup, currentRoot, RetailImportDiagnosticCode.None); }
        finally
        {
            // Disposing owned values after ValidateRoot has detached their streams is harmless,
            // because OwnedRoot.Dispose swaps in null and disposes whatever remains.
            RetailOwnershipCleanup.DisposeAll(roots);
            RetailOwnershipCleanup.DisposeAll(owned.Values);
            RetailOwnershipCleanup.DisposeAll(maps);
        }
    }

    /// <summary>
    /// The base group needs both ra2.mix and language.mix. Having neither is Missing; having only
    /// one is Invalid, and the failure names the absent file, so a lone language.mix yields
    /// IncompleteBase for ra2.mix.
    /// </summary>
    private void ProcessBase(Dictionary<string, OwnedRoot> roots, PackageReadContext context,
        ArchiveDeadline deadline, List<ValidatedEmbeddedMapSource> maps,
        ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus>.Builder groups,
        ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure>.Builder failures,
        ref RetailContentGroup? currentGroup, ref string? currentRoot)
    {
        var hasLanguage = roots.ContainsKey("language.mix");
        var hasRa2 = roots.ContainsKey("ra2.mix");
        if (!hasLanguage && !hasRa2)
        {
            groups.Add(RetailContentGroup.Base, Status(RetailGroupValidation.Missing));
            return;
        }
        if (hasLanguage != hasRa2)
        {
            var name = hasLanguage ? "ra2.mix" : "language.mix";
            AddInvalid(RetailContentGroup.Base, RetailImportErrorCode.IncompleteBase, name,
                RetailImportDiagnosticCode.MissingRequiredArchive, groups, failures);
            return;
        }
        // Snapshot of the map count so a group failure can drop exactly the maps this group added.
        var mapCount = maps.Count;
        try
        {
            currentGroup = RetailContentGroup.Base;
            currentRoot = "ra2.mix";
            // ra2.mix is processed before language.mix. Each parsed package is disposed before the
            // next root is opened.
            using (var ra2 = ValidateRoot(roots["ra2.mix"], context, deadline))
            {
                // ValidateRoot has already begun this root's deadline. Select makes it current
                // again and re-checks expiry before the walk.
                deadline.Select("ra2.mix");
                ProcessContainer(ra2.Package, "ra2.mix", context, RetailContentGroup.Base, "ra2.mix", maps);
            }
            currentRoot = "language.mix";
            using (var language = ValidateRoot(roots["language.mix"], context, deadline))
            {
                deadline.Select("language.mix");
                ProcessContainer(language.Package, "language.mix", context, RetailContentGroup.Base, "language.mix", maps);
            }
            groups.Add(RetailContentGroup.Base, Status(RetailGroupValidation.Ready));
        }
        catch (GroupGraphException exception)
        {
            // Maps appended by ra2.mix before language.mix failed are discarded too, so an invalid
            // group contributes no maps.
            DisposeMapsFrom(maps, mapCount);
            AddInvalid(RetailContentGroup.Base, exception.Failure.Code, exception.Failure.SafeBasename,
                exception.Failure.Diagnostic, groups, failures);
        }
        finally
        {
            // Both roots are disposed even if the second was never reached. A root already
            // detached by ValidateRoot has nothing left to dispose.
            roots["language.mix"].Dispose();
            roots["ra2.mix"].Dispose();
        }
    }

    /// <summary>
    /// Mirrors ProcessBase for the ra2md.mix/langmd.mix pair. A lone half is reported as
    /// PartialYuri, naming the missing file.
    /// </summary>
    private void ProcessYuri(Dictionary<string, OwnedRoot> roots, PackageReadContext context,
        ArchiveDeadline deadline, List<ValidatedEmbeddedMapSource> maps,
        ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus>.Builder groups,
        ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure>.Builder failures,
        ref RetailContentGroup? currentGroup, ref string? currentRoot)
    {
        var hasLanguage = roots.ContainsKey("langmd.mix");
        var hasRa2 = roots.ContainsKey("ra2md.mix");
        if (!hasLanguage && !hasRa2)
        {
            groups.Add(RetailContentGroup.Yuri, Status(RetailGroupValidation.Missing));
            return;
        }
        if (hasLanguage != hasRa2)
        {
            var name = hasLanguage ? "ra2md.mix" : "langmd.mix";
            AddInvalid(RetailContentGroup.Yuri, RetailImportErrorCode.PartialYuri, name,
                RetailImportDiagnosticCode.MissingRequiredArchive, groups, failures);
            return;
        }
        var mapCount = maps.Count;
        try
        {
            currentGroup = RetailContentGroup.Yuri;
            currentRoot = "ra2md.mix";
            using (var ra2 = ValidateRoot(roots["ra2md.mix"], context, deadline))
            {
                deadline.Select("ra2md.mix");
                ProcessContainer(ra2.Package, "ra2md.mix", context, RetailContentGroup.Yuri, "ra2md.mix", maps);
            }
            currentRoot = "langmd.mix";
            using (var language = ValidateRoot(roots["langmd.mix"], context, deadline))
            {
                deadline.Select("langmd.mix");
                ProcessContainer(language.Package, "langmd.mix", context, RetailContentGroup.Yuri, "langmd.mix", maps);
            }
            groups.Add(RetailContentGroup.Yuri, Status(RetailGroupValidation.Ready));
        }
        catch (GroupGraphException exception)
        {
            DisposeMapsFrom(maps, mapCount);
            AddInvalid(RetailContentGroup.Yuri, exception.Failure.Code, exception.Failure.SafeBasename,
                exception.Failure.Diagnostic, groups, failures);
        }
        finally
        {
            roots["langmd.mix"].Dispose();
            roots["ra2md.mix"].Dispose();
        }
    }

    /// <summary>
    /// For groups backed by one archive, absence is simply Missing. No Select call is needed
    /// because ValidateRoot's Begin already made this root current.
    /// </summary>
    private void ProcessSingleton(RetailContentGroup group, string rootName,
        RetailGroupValidation validState, Dictionary<string, OwnedRoot> roots,
        PackageReadContext context, ArchiveDeadline deadline, List<ValidatedEmbeddedMapSource> maps,
        ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus>.Builder groups,
        ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure>.Builder failures,
        ref RetailContentGroup? currentGroup, ref string? currentRoot)
    {
        if (!roots.TryGetValue(rootName, out var root))
        {
            groups.Add(group, Status(RetailGroupValidation.Missing));
            return;
        }
        var mapCount = maps.Count;
        try
        {
            currentGroup = group;
            currentRoot = rootName;
            using var validated = ValidateRoot(root, context, deadline);
            ProcessContainer(validated.Package, rootName, context, group, rootName, maps);
            groups.Add(group, Status(validState));
        }
        catch (GroupGraphException exception)
        {
            DisposeMapsFrom(maps, mapCount);
            AddInvalid(group, exception.Failure.Code, exception.Failure.SafeBasename,
                exception.Failure.Diagnostic, groups, failures);
        }
        finally { root.Dispose(); }
    }

    /// <summary>
    /// Hashes the whole root stream against the descriptor, then parses it as a validated MIX
    /// package. Hash and length mismatches are fatal, while parse failures only invalidate the
    /// group.
    /// </summary>
    private RetailArchiveGraphValidator.ValidatedRoot ValidateRoot(OwnedRoot root, PackageReadContext context,
        ArchiveDeadline deadline)
    {
        // Begin starts this root's own time budget on first use, in addition to the whole-run
        // deadline.
        deadline.Begin(root.Descriptor.CanonicalLogicalName);
        // Detach hands the stream to this method exactly once; a second call for the same root
        // throws InvalidOperationException.
        var stream = root.Detach();
        try
        {
            string digest;
            // A short or overlong stream means the source no longer matches what the descriptor
            // recorded, so the whole run fails rather than just this group.
            try { digest = Hash(stream, root.Descriptor.Length, context); }
            catch (Exception exception) when (exception is EndOfStreamException or InvalidDataException)
            {
                throw new FatalGraphException(new RetailImportFailure(RetailImportErrorCode.SourceChanged,
                    root.Descriptor.Group, root.Descriptor.CanonicalLogicalName,
                    RetailImportDiagnosticCode.LengthMismatch));
            }
            // Hash returns lowercase hex, so the descriptor digest must use the same form to
            // match.
            if (!StringComparer.Ordinal.Equals(digest, root.Descriptor.Sha256))
                throw new FatalGraphException(new RetailImportFailure(RetailImportErrorCode.SourceChanged,
                    root.Descriptor.Group, root.Descriptor.CanonicalLogicalName,
                    RetailImportDiagnosticCode.HashMismatch));
            // The stream is rewound so the parser sees it from the start after hashing consumed
            // it.
            stream.Position = 0;
            IReadOnlyPackage? parsed = null;
            try
            {
                var isParsed = fileSystem.TryParsePackage(stream, root.Descriptor.CanonicalLogicalName, context, out parsed);
                if (isParsed)
                    stream = null; // The parser now represents the transferred stream lifetime.
                if (!isParsed || parsed is not IValidatedMixPackage index)
                {
                    parsed?.Dispose();
                    throw GroupFailure(RetailImportErrorCode.CorruptArchive, root.Descriptor.Group,
                        root.Descriptor.CanonicalLogicalName, RetailImportDiagnosticCode.MalformedEnvelope);
                }
                return new ValidatedRoot(index);
            }
            catch (PackageEnvelopeException exception) when (exception.Failure != PackageEnvelopeFailure.EntryCountExceeded)
            {
                throw GroupFailure(RetailImportErrorCode.CorruptArchive, root.Descriptor.Group,
                    root.Descriptor.CanonicalLogicalName, exception.Failure == PackageEnvelopeFailure.TimedOut
                    ? RetailImportDiagnosticCode.DeadlineExceeded : RetailImportDiagnosticCode.MalformedEnvelope);
            }
        }
        finally { RetailOwnershipCleanup.Dispose(stream); }
    }

    /// <summary>
    /// Walks one MIX package and then its nested .mix packages depth first. Failures are reported
    /// against the top-level rootName, not the nested package's name.
    /// </summary>
    private void ProcessContainer(IValidatedMixPackage index, string role, PackageReadContext context,
        RetailContentGroup group, string rootName, List<ValidatedEmbeddedMapSource> maps)
    {
        try
        {
            // Roles without their own set get an empty one, so theme.mix, thememd.mix and every
            // nested package below the first level may hold no further .mix entries.
            var allowedPackages = role switch
            {
                "ra2.mix" => BasePackages,
                "language.mix" => ImmutableHashSet.Create(StringComparer.Ordinal, "audio.mix", "cameo.mix"),
                "langmd.mix" => LangMdPackages,
                "ra2md.mix" => Ra2MdPackages,
                _ => ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal)
            };
            // Entries whose name the catalog could not resolve have a null canonical name and are
            // skipped by the name checks and the recursion.
            var entries = index.Entries.Where(entry => entry.CanonicalName is not null).ToArray();
            foreach (var entry in entries)
            {
                var name = entry.CanonicalName!;
                // The local database is read separately by ReadMapOverlay and is allowed under any
                // role.
                if (name == "local mix database.dat") continue;
                // The audio index and bag may appear only inside an audio package. Anywhere else
                // they make the container corrupt.
                if (name is "audio.idx" or "audio.bag")
                {
                    if (role is not ("audio.mix" or "audiomd.mix"))
                        throw Corrupt(group, rootName);
                    continue;
                }
                if (name.EndsWith(".mix", StringComparison.Ordinal) && !allowedPackages.Contains(name))
                    throw Corrupt(group, rootName);
            }
            // Maps are read before recursing and added in ordinal name order, so the resulting
            // list order does not depend on hash order.
            var mapNames = ReadMapOverlay(index, context);
            foreach (var value in mapNames.OrderBy(pair => pair.Value, StringComparer.Ordinal))
                maps.Add(CreateMap(index, value.Key, value.Value, context, group, rootName));
            // language.mix must contain audio.mix; langmd.mix is not checked the same way.
            if (role == "language.mix" && !Contains(index, "audio.mix"))
                throw GroupFailure(RetailImportErrorCode.MissingNestedBasePackage, group, "language.mix",
                    RetailImportDiagnosticCode.MissingRequiredArchive);
            // Audio packages are walked last and the rest in ordinal order, so a given archive is
            // always walked in the same sequence.
            foreach (var entry in entries.Where(entry => entry.CanonicalName!.EndsWith(".mix", StringComparison.Ordinal))
                .OrderBy(entry => entry.CanonicalName is "audio.mix" or "audiomd.mix" ? 1 : 0)
                .ThenBy(entry => entry.CanonicalName, StringComparer.Ordinal))
            {
                var name = entry.CanonicalName!;
                IReadOnlyPackage? parsed = null;
                try
                {
                    parsed = index.OpenPackage(name, fileSystem);
                    if (parsed is not IValidatedMixPackage)
                    {
                        parsed?.Dispose();
                        throw Corrupt(group, rootName);
                    }
                }
                catch (PackageEnvelopeException exception) when (exception.Failure != PackageEnvelopeFailure.EntryCountExceeded)
                {
                    throw GroupFailure(RetailImportErrorCode.CorruptArchive, group, rootName,
                        exception.Failure == PackageEnvelopeFailure.TimedOut
                        ? RetailImportDiagnosticCode.DeadlineExceeded : RetailImportDiagnosticCode.MalformedEnvelope);
                }
                // The child package is disposed after both its recursive walk and its audio check
                // have finished.
                using (parsed)
                {
                    var child = (IValidatedMixPackage)parsed!;
                    ProcessContainer(child, name, context, group, rootName, maps);
                    if (name is "audio.mix" or "audiomd.mix")
                        ValidateAudio(child, context, group, rootName);
                }
            }
        }
        catch (InvalidDataException) { throw Corrupt(group, rootName); }
        catch (EndOfStreamException) { throw Corrupt(group, rootName); }
        catch (OverflowException) { throw GroupFailure(RetailImportErrorCode.CorruptArchive, group, rootName,
            RetailImportDiagnosticCode.ArithmeticOverflow); }
        catch (PackageEnvelopeException exception) when (exception.Failure != PackageEnvelopeFailure.EntryCountExceeded)
        { throw GroupFailure(RetailImportErrorCode.CorruptArchive, group, rootName, exception.Failure == PackageEnvelopeFailure.TimedOut
            ? RetailImportDiagnosticCode.DeadlineExceeded : RetailImportDiagnosticCode.MalformedEnvelope); }
    }

    /// <summary>
    /// Requires both audio.idx and audio.bag in an audio package and validates them as a pair under
    /// the audio limits.
    /// </summary>
    private void ValidateAudio(IValidatedMixPackage index, PackageReadContext context,
        RetailContentGroup group, string rootName)
    {
        var audioIndex = Find(index, "audio.idx");
        var audioBag = Find(index, "audio.bag");
        if (audioIndex is null || audioBag is null)
            throw GroupFailure(RetailImportErrorCode.InvalidAudio, group,
                group == RetailContentGroup.Base ? "language.mix" : rootName,
                RetailImportDiagnosticCode.MissingRequiredArchive);
        try
        {
            // The validated result is disposed immediately; only whether validation throws matters
            // here.
            using var validated = IdxBagEnvelopeValidator.Validate(
                index.OpenEntrySource(audioIndex.Hash), index.OpenEntrySource(audioBag.Hash),
                policy.Audio, context);
        }
        catch (PackageEnvelopeException exception) when (exception.Failure != PackageEnvelopeFailure.EntryCountExceeded)
        {
            throw GroupFailure(RetailImportErrorCode.InvalidAudio, group,
                group == RetailContentGroup.Base ? "language.mix" : rootName,
                exception.Failure == PackageEnvelopeFailure.TimedOut
                ? RetailImportDiagnosticCode.DeadlineExceeded : RetailImportDiagnosticCode.MalformedEnvelope);
        }
    }

    /// <summary>
    /// Maps each CRC32 hash to a name listed in the package's local MIX database. Every listed name
    /// must be a canonical map name present in the package, otherwise the whole container is
    /// corrupt. With no database, the result is empty.
    /// </summary>
    private Dictionary<uint, string> ReadMapOverlay(IValidatedMixPackage index, PackageReadContext context)
    {
        var database = Find(index, "local mix database.dat");
        var result = new Dictionary<uint, string>();
        if (database is null) return result;
        // The declared entry length is checked before opening, so an oversized database is
        // rejected without being read.
        if (database.Length > policy.Mix.MaximumLocalDatabaseBytes)
            throw new InvalidDataException("The local MIX database exceeds its byte limit.");
        using var source = index.OpenEntrySource(database.Hash);
        using var stream = source.OpenRead();
        var names = XccLocalDatabase.ReadValidated(stream, policy.Mix.MaximumLocalDatabaseBytes,
            policy.Mix.MaximumLocalDatabaseNames, context);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            context.ThrowIfCancelledOrExpired();
            // Each name is rejected if it is not canonical or if it already appeared in this
            // database.
            if (!IsCanonicalMapName(name) || !seen.Add(name))
                throw new InvalidDataException("The local MIX database contains an invalid map name.");
            var hash = PackageEntry.HashFilename(name, PackageHashType.CRC32);
            // A hash the catalog already resolves would clash with a known file, a hash with no
            // entry means the map is absent, and a repeated hash means two names collide on one
            // CRC32.
            if (filenames.TryResolve(hash, PackageHashType.CRC32, out _) ||
                !index.Entries.Any(entry => entry.Hash == hash) || result.ContainsKey(hash))
                throw new InvalidDataException("The local MIX database contains a collision or missing entry.");
            result.Add(hash, name);
        }
        return result;
    }

    /// <summary>
    /// Hashes the map entry over its declared length and wraps the open entry source in the result,
    /// which then holds it.
    /// </summary>
    private static ValidatedEmbeddedMapSource CreateMap(IValidatedMixPackage index, uint hash, string name,
        PackageReadContext context, RetailContentGroup group, string rootName)
    {
        var source = index.OpenEntrySource(hash);
        try
        {
            using var stream = source.OpenRead();
            string digest;
            try { digest = Hash(stream, source.Length, context); }
            catch (Exception exception) when (exception is EndOfStreamException or InvalidDataException)
            {
                throw new FatalGraphException(new RetailImportFailure(RetailImportErrorCode.SourceChanged,
                    group, rootName, RetailImportDiagnosticCode.LengthMismatch));
            }
            return new ValidatedEmbeddedMapSource(name, source.Length, digest, source) { Group = group };
        }
        catch
        {
            RetailOwnershipCleanup.Dispose(source);
            throw;
        }
    }
    /// <summary>
    /// Examples: "tour.mpr" passes; "Tour.map" fails the lowercase check; "maps/a.map" fails on
    /// '/'; "tour" fails because Path.GetExtension returns an empty string. For "a.b.map", only
    /// ".map" is checked.
    /// </summary>
    private static bool IsCanonicalMapName(string name)
    {
        if (string.IsNullOrEmpty(name) || name == "." || name == ".." ||
            !StringComparer.Ordinal.Equals(name, name.ToLowerInvariant()) ||
            name.Any(character => character > 127 || char.IsControl(character) || character is '/' or '\\' or ':'))
            return false;
        return MapSuffixes.Contains(Path.GetExtension(name));
    }

    private static bool Contains(IValidatedMixPackage index, string name) => Find(index, name) is not null;

    /// <summary>
    /// Returns the first entry whose canonical name matches ordinally. Entries with a null name
    /// never match.
    /// </summary>
    private static ValidatedMixEntry? Find(IValidatedMixPackage index, string name) =>
        index.Entries.FirstOrDefault(entry => StringComparer.Ordinal.Equals(entry.CanonicalName, name));

    /// <summary>
    /// Reads exactly expectedLength bytes in chunks of up to 64 KiB, checking cancellation and
    /// expiry before each chunk. For 100,000 bytes it reads 65,536 and then 34,464. One more byte
    /// after that means the stream is too long.
    /// </summary>
    private static string Hash(Stream stream, long expectedLength, PackageReadContext context)
    {
        using var digest = SHA256.Create();
        var buffer = new byte[64 * 1024];
        long total = 0;
        while (total < expectedLength)
        {
            context.ThrowIfCancelledOrExpired();
            // The cast is within range because the minimum never exceeds the buffer length.
            var count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, expectedLength - total));
            if (count == 0) throw new EndOfStreamException("The validated source ended before its declared length.");
            total = checked(total + count);
            digest.TransformBlock(buffer, 0, count, null, 0);
        }
        context.ThrowIfCancelledOrExpired();
        if (stream.ReadByte() != -1) throw new InvalidDataException("The validated source exceeds its declared length.");
        digest.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // Produces 64 lowercase hex characters, the form ValidateRoot compares against the
        // descriptor.
        return BitConverter.ToString(digest.Hash!).Replace("-", string.Empty).ToLowerInvariant();
    }

    private static RetailGroupStatus Status(RetailGroupValidation validation,
        RetailImportDiagnosticCode diagnostic = RetailImportDiagnosticCode.None) =>
        new(validation, RetailEditionRecognition.NotApplicable, diagnostic);

    /// <summary>
    /// Records the group as Invalid in both builders with the same diagnostic. Each group can go
    /// through this only once.
    /// </summary>
    private static void AddInvalid(RetailContentGroup group, RetailImportErrorCode code, string? safeName,
        RetailImportDiagnosticCode diagnostic,
        ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus>.Builder groups,
        ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure>.Builder failures)
    {
        groups.Add(group, Status(RetailGroupValidation.Invalid, diagnostic));
        failures.Add(group, new RetailImportFailure(code, group, safeName, diagnostic));
    }

    private static RetailArchiveGraphValidator.GroupGraphException Corrupt(RetailContentGroup group, string safeName) =>
        GroupFailure(RetailImportErrorCode.CorruptArchive, group, safeName, RetailImportDiagnosticCode.MalformedEnvelope);

    private static RetailArchiveGraphValidator.GroupGraphException GroupFailure(RetailImportErrorCode code,
        RetailContentGroup group, string safeName, RetailImportDiagnosticCode diagnostic) =>
        new(new RetailImportFailure(code, group, safeName, diagnostic));

    private static RetailOperationResult<RetailArchiveGraphResult> Failed(RetailImportErrorCode code,
        RetailContentGroup? group, string? safeName, RetailImportDiagnosticCode diagnostic) =>
        RetailOperationResult<RetailArchiveGraphResult>.Failed(new RetailImportFailure(code, group, safeName, diagnostic));

    /// <summary>
    /// Removes from the end back to index first, so RemoveAt never shifts elements still to be
    /// visited. With 5 maps and first 3, indices 4 and 3 are disposed, leaving 3 maps.
    /// </summary>
    private static void DisposeMapsFrom(List<ValidatedEmbeddedMapSource> maps, int first)
    {
        for (var index = maps.Count - 1; index >= first; index--)
        {
            RetailOwnershipCleanup.Dispose(maps[index]);
            maps.RemoveAt(index);
        }
    }

    /// <summary>
    /// Combines the whole-run deadline with one budget per root. ThrowIfExpired checks the
    /// whole-run deadline first, then the currently selected root.
    /// </summary>
    private sealed class ArchiveDeadline : IPackageReadDeadline
    {
        private readonly IRetailMonotonicClock clock; private readonly RetailValidationDeadline whole;
        private readonly Dictionary<string, RetailValidationDeadline> roots = new(StringComparer.Ordinal); private string? current;
        public ArchiveDeadline(IRetailMonotonicClock clock, RetailValidationDeadline whole) { this.clock = clock; this.whole = whole; }
        /// <summary>
        /// A root begun a second time keeps its original start, so its budget is never reset.
        /// </summary>
        public void Begin(string root) { if (!roots.ContainsKey(root)) roots.Add(root, RetailValidationDeadline.Start(clock, IosImportEnvelopePolicyV1.ArchiveTimeout)); current = root; ThrowIfExpired(); }
        /// <summary>
        /// Select only switches to a root whose budget Begin has already started.
        /// </summary>
        public void Select(string root) { if (!roots.ContainsKey(root)) throw new InvalidOperationException("The archive deadline was not started."); current = root; ThrowIfExpired(); }
        public void ThrowIfExpired() { whole.ThrowIfExpired(clock); if (current is null) throw new InvalidOperationException("No archive deadline is active."); roots[current].ThrowIfExpired(clock); }
    }
    /// <summary>
    /// Holds one root stream until Detach or Dispose. Interlocked.Exchange makes both one-shot:
    /// after either call, a later Dispose does nothing and a later Detach throws.
    /// </summary>
    private sealed class OwnedRoot : IDisposable
    {
        private Stream? stream;
        public RetailArchiveInputDescriptor Descriptor { get; }
        public OwnedRoot(RetailArchiveInputDescriptor descriptor, Stream ownedStream) { Descriptor = descriptor; stream = ownedStream; }
        public Stream Detach() => Interlocked.Exchange(ref stream, null) ?? throw new InvalidOperationException("The root stream ownership was already consumed.");
        public void Dispose() => RetailOwnershipCleanup.Dispose(Interlocked.Exchange(ref stream, null));
    }
    /// <summary>
    /// Ties a parsed root package to a using block so it is disposed once its walk ends.
    /// </summary>
    private sealed class ValidatedRoot : IDisposable
    {
        public IValidatedMixPackage Package { get; }
        public ValidatedRoot(IValidatedMixPackage package) => Package = package;
        public void Dispose() => RetailOwnershipCleanup.Dispose(Package);
    }
    /// <summary>
    /// Caught by the Process methods, which mark only the current group invalid and let later
    /// groups run.
    /// </summary>
    private sealed class GroupGraphException : Exception
    {
        public RetailImportFailure Failure { get; }
        public GroupGraphException(RetailImportFailure failure) => Failure = failure;
    }
    /// <summary>
    /// Not caught by the Process methods or ProcessContainer; it reaches ValidateOwned and fails
    /// the whole operation.
    /// </summary>
    private sealed class FatalGraphException : Exception
    {
        public RetailImportFailure Failure { get; }
        public FatalGraphException(RetailImportFailure failure) => Failure = failure;
    }
}
