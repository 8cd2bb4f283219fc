/*
 * Holds a fixed list of 60 tab-separated retail rows, checks their shape and SHA-256 digest once,
 * and turns the last field of each row into a lookup from filename hash to name. The private
 * constructor validates the rows, extracts and filters the names, builds one index per supported
 * hash type, then verifies the digest. Any failed check throws, so V1 is the only instance, and it
 * exists only if every check passes. TryResolve, also reached through IMixFilenameResolver, is a
 * read-only lookup in the two immutable dictionaries.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using ZenlaTec.Mods.Cnc.FileSystem;

namespace ZenlaTec.Mods.RA2.Content;

public sealed class RetailFilenameCatalog : IMixFilenameResolver
{
    /// <summary>
    /// Version is part of the digest payload, so changing this value alone makes the V1 digest
    /// check fail.
    /// </summary>
    private const int V1Version = 1;
    private const string V1DigestSha256 =
        "1dec73ccb18c0518a48b8e0c3a96ac914508338bae2335bad432bea12d04c440";

    /// <summary>
    /// Keys are hashes from PackageEntry.HashFilename for one hash type and values are the
    /// canonical names, one entry per name, so each dictionary holds 54 entries.
    /// </summary>
    private readonly ImmutableDictionary<uint, string> classicNames;
    private readonly ImmutableDictionary<uint, string> crc32Names;

    public int Version { get; }

    public string DigestSha256 { get; }

    private RetailFilenameCatalog(int version, ImmutableArray<string> rows)
    {
        ValidateRows(rows);

        // Dropping names that start with '.' removes the four map-suffix rows, and Distinct
        // removes the repeated audio.bag and audio.idx leaves: 60 rows minus 4 minus 2 leaves the
        // 54 checked next.
        var names = ImmutableArray.ToImmutableArray(rows.Select(CanonicalName)
            .Where(name => !name.StartsWith(".", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal));
        if (names.Length != 54)
            throw new InvalidOperationException("The retail filename catalog must contain exactly 54 names.");

        classicNames = BuildIndex(names, PackageHashType.Classic);
        crc32Names = BuildIndex(names, PackageHashType.CRC32);
        Version = version;
        // The digest covers all 60 rows, including the map-suffix rows filtered out above, so
        // editing any row changes it even when the name set stays the same.
        DigestSha256 = ComputeDigest(version, rows);
        if (!StringComparer.Ordinal.Equals(DigestSha256, V1DigestSha256))
            throw new InvalidOperationException("The retail filename catalog digest does not match V1.");
    }

    internal bool TryResolve(uint hash, PackageHashType hashType, out string canonicalName)
    {
        // Hash types other than Classic and CRC32 resolve to nothing and return false with a null
        // name.
        switch (hashType)
        {
            case PackageHashType.Classic:
                return classicNames.TryGetValue(hash, out canonicalName);
            case PackageHashType.CRC32:
                return crc32Names.TryGetValue(hash, out canonicalName);
            default:
                canonicalName = null;
                return false;
        }
    }

    bool IMixFilenameResolver.TryResolve(uint hash, PackageHashType hashType, out string canonicalName)
        => TryResolve(hash, hashType, out canonicalName);

    private static ImmutableDictionary<uint, string> BuildIndex(ImmutableArray<string> names, PackageHashType hashType)
    {
        var index = ImmutableDictionary.CreateBuilder<uint, string>();
        foreach (var name in names)
        {
            var hash = PackageEntry.HashFilename(name, hashType);
            // A collision would make two names share one key, so the build throws rather than keep
            // either name.
            if (index.ContainsKey(hash))
                throw new InvalidOperationException("The retail filename catalog contains a hash collision.");
            index.Add(hash, name);
        }

        return index.ToImmutable();
    }

    /// <summary>
    /// Returns the text after the last tab, e.g. "leaf\taudio.mix\taudio.bag" gives "audio.bag"; a
    /// row ending in a tab would yield an empty name and is rejected.
    /// </summary>
    private static string CanonicalName(string row)
    {
        var separator = row.LastIndexOf('\t');
        if (separator < 0 || separator == row.Length - 1)
            throw new InvalidOperationException("The retail filename catalog contains an invalid row.");

        return row[(separator + 1)..];
    }

    private static string ComputeDigest(int version, ImmutableArray<string> rows)
    {
        // The payload is the label, a NUL, the decimal version in invariant culture and a newline,
        // then each row followed by a newline; it is hashed as UTF-8 and rendered as 64 lowercase
        // hex characters with no dashes.
        var payload = "ra2-retail-filename-catalog\0" + version.ToString(CultureInfo.InvariantCulture) + "\n" +
            string.Concat(rows.Select(row => row + "\n"));
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        return System.BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(payload)))
            .Replace("-", string.Empty)
            .ToLowerInvariant();
    }

    private static void ValidateRows(ImmutableArray<string> rows)
    {
        // IsDefault catches an uninitialized array, which is what V1Rows would be if the V1
        // initializer ran before it.
        if (rows.IsDefault || rows.Length != 60)
            throw new InvalidOperationException("The retail filename catalog must contain exactly 60 rows.");

        for (var index = 0; index < rows.Length; index++)
        {
            var row = rows[index];
            // Each row must be ASCII, already lowercase (its ToLowerInvariant form equals itself)
            // and have exactly three fields, i.e. two tabs.
            if (row is null || row.Any(character => character > 127) ||
                !StringComparer.Ordinal.Equals(row, row.ToLowerInvariant()) ||
                row.Count(character => character == '\t') != 2)
            {
                throw new InvalidOperationException("The retail filename catalog contains a non-canonical row.");
            }

            // Strictly increasing ordinal order also rules out duplicate rows, since equal
            // neighbours compare as 0.
            if (index > 0 && StringComparer.Ordinal.Compare(rows[index - 1], row) >= 0)
                throw new InvalidOperationException("The retail filename catalog rows must be unique and ordinal-sorted.");
        }
    }

    /// <summary>
    /// Static initializers run in textual order, so this array is set before V1 below; moving V1
    /// above it would pass the constructor a default array and make type initialization throw.
    /// </summary>
    private static readonly ImmutableArray<string> V1Rows = ImmutableArray.Create(
        "leaf\taudio.mix\taudio.bag",
        "leaf\taudio.mix\taudio.idx",
        "leaf\taudiomd.mix\taudio.bag",
        "leaf\taudiomd.mix\taudio.idx",
        "map-suffix\tlocal-db\t.map",
        "map-suffix\tlocal-db\t.mpr",
        "map-suffix\tlocal-db\t.oramap",
        "map-suffix\tlocal-db\t.yrm",
        "package\tbase-root\tcache.mix",
        "package\tbase-root\tcameo.mix",
        "package\tbase-root\tconquer.mix",
        "package\tbase-root\tgeneric.mix",
        "package\tbase-root\tisogen.mix",
        "package\tbase-root\tisosnow.mix",
        "package\tbase-root\tisotemp.mix",
        "package\tbase-root\tisourb.mix",
        "package\tbase-root\tload.mix",
        "package\tbase-root\tlocal.mix",
        "package\tbase-root\tneutral.mix",
        "package\tbase-root\tsidec01.mix",
        "package\tbase-root\tsidec02.mix",
        "package\tbase-root\tsno.mix",
        "package\tbase-root\tsnow.mix",
        "package\tbase-root\ttem.mix",
        "package\tbase-root\ttemperat.mix",
        "package\tbase-root\turb.mix",
        "package\tbase-root\turban.mix",
        "package\tlangmd.mix\taudiomd.mix",
        "package\tlangmd.mix\tcameomd.mix",
        "package\tlanguage.mix\taudio.mix",
        "package\tra2md.mix\tcachemd.mix",
        "package\tra2md.mix\tconqmd.mix",
        "package\tra2md.mix\tdes.mix",
        "package\tra2md.mix\tdesert.mix",
        "package\tra2md.mix\tgenermd.mix",
        "package\tra2md.mix\tisodes.mix",
        "package\tra2md.mix\tisodesmd.mix",
        "package\tra2md.mix\tisogenmd.mix",
        "package\tra2md.mix\tisolun.mix",
        "package\tra2md.mix\tisolunmd.mix",
        "package\tra2md.mix\tisosnomd.mix",
        "package\tra2md.mix\tisotemmd.mix",
        "package\tra2md.mix\tisoubn.mix",
        "package\tra2md.mix\tisoubnmd.mix",
        "package\tra2md.mix\tisourbmd.mix",
        "package\tra2md.mix\tloadmd.mix",
        "package\tra2md.mix\tlocalmd.mix",
        "package\tra2md.mix\tlun.mix",
        "package\tra2md.mix\tlunar.mix",
        "package\tra2md.mix\tntrlmd.mix",
        "package\tra2md.mix\tsnowmd.mix",
        "package\tra2md.mix\tubn.mix",
        "package\tra2md.mix\turbann.mix",
        "resolver\tany-mix\tlocal mix database.dat",
        "root\tbase\tlanguage.mix",
        "root\tbase\tra2.mix",
        "root\tra2-music\ttheme.mix",
        "root\tyuri\tlangmd.mix",
        "root\tyuri\tra2md.mix",
        "root\tyuri-music\tthememd.mix");

    /// <summary>
    /// Built once during type initialization; a failed check surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    public static RetailFilenameCatalog V1 { get; } = new(V1Version, V1Rows);
}
