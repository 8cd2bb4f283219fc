/*
 * Records one file after staging: its source ID, its safe basename, the relative path it was
 * staged to, its length, and its SHA-256 digest. The constructor validates each value and throws
 * on the first one that fails, so every instance holds checked data.
 */
using System.Linq;

namespace ZenlaTec.Mods.RA2.Content;

public sealed record StagedRetailSource
{
    public RetailSourceId SourceId { get; }
    public string SafeBasename { get; }
    public string CanonicalStagedRelativePath { get; }
    public long Length { get; }
    public string Sha256 { get; }

    public StagedRetailSource(
        RetailSourceId sourceId,
        string safeBasename,
        string canonicalStagedRelativePath,
        long length,
        string sha256)
    {
        if (sourceId.CanonicalRelativePath is null)
            throw new System.ArgumentException("A default source ID is not valid.", nameof(sourceId));
        RetailSafeBasename.Validate(safeBasename, nameof(safeBasename));
        // The RetailStagingTarget is discarded. It is built only so that its constructor can
        // reject an invalid staged path.
        _ = new RetailStagingTarget(canonicalStagedRelativePath);
        if (length < 0)
            throw new System.ArgumentOutOfRangeException(nameof(length));
        // Uppercase hex is rejected: 'A' lies outside both the digit range and the 'a' to 'f'
        // range.
        if (sha256 is null || sha256.Length != 64 || sha256.Any(character =>
            (character is < '0' or > '9') && (character is < 'a' or > 'f')))
            throw new System.ArgumentException(
                "SHA-256 must be canonical lowercase hexadecimal.",
                nameof(sha256));
        SourceId = sourceId;
        SafeBasename = safeBasename;
        CanonicalStagedRelativePath = canonicalStagedRelativePath;
        Length = length;
        Sha256 = sha256;
    }
}
