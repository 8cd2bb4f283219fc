/*
 * Builds RA2 content in memory and on disk for tests. Mix lays out an archive header, one index
 * entry per file and the files' bytes back to back, and its output can itself be an entry, so
 * archives nest. LocalDatabase, Audio and MapText make the entries that go inside.
 * WriteContentFolder writes the root archives into a folder, usually one made by TempFolder, and
 * ValidateArchives then opens each root archive in that folder and passes them all to the archive
 * graph validator.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using ZenlaTec.Mods.Cnc.FileFormats;
using ZenlaTec.Mods.Cnc.FileSystem;
using ZenlaTec.Mods.RA2.Content;

namespace ZenlaTec.Tests.Ra2Content;

/// <summary>Writes small unencrypted MIX archives and RA2 content folders for the 002 tests.</summary>
static class Ra2ContentFixtures
{
	/// <summary>A new-form MIX header (flags 0), CRC32-named entries in the order given.</summary>
	public static byte[] Mix(params (string Name, byte[] Data)[] entries)
	{
		// The entries' data are joined into one body in the order given, which is also the order
		// of the offsets in the index.
		var body = entries.SelectMany(entry => entry.Data).ToArray();
		// The archive is 10 bytes of header, 12 per index entry, then the body. Two entries of 3
		// and 5 bytes give 10 + 24 + 8 = 42 bytes; with no entries the result is just the 10-byte
		// header.
		var result = new byte[10 + 12 * entries.Length + body.Length];
		// The entry count goes at byte 4 and the body length at byte 6; the first four bytes stay
		// zero.
		BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(4), (ushort)entries.Length);
		BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(6), (uint)body.Length);
		var offset = 0;
		for (var i = 0; i < entries.Length; i++)
		{
			// Each index entry holds the CRC32 name hash, the offset within the body and the
			// length. For entries of 3 and 5 bytes, the offsets are 0 and 3.
			var index = result.AsSpan(10 + 12 * i);
			BinaryPrimitives.WriteUInt32LittleEndian(index, PackageEntry.HashFilename(entries[i].Name, PackageHashType.CRC32));
			BinaryPrimitives.WriteUInt32LittleEndian(index[4..], (uint)offset);
			BinaryPrimitives.WriteUInt32LittleEndian(index[8..], (uint)entries[i].Data.Length);
			offset += entries[i].Data.Length;
		}

		// The body starts right after the last index entry, at byte 34 in the two-entry example.
		body.CopyTo(result, 10 + 12 * entries.Length);
		return result;
	}

	public static byte[] LocalDatabase(params string[] names)
	{
		// Each name is written as ASCII followed by a zero byte, so tour.map takes 9 bytes.
		var text = names.SelectMany(name => Encoding.ASCII.GetBytes(name + "\0")).ToArray();
		// A 48-byte header comes before the names. For tour.map the result is 57 bytes, with 57
		// written at offset 32 and a count of 1 at offset 44.
		var result = new byte[48 + text.Length];
		XccLocalDatabase.Id.CopyTo(result, 0);
		BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(32), result.Length);
		BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(44), names.Length);
		text.CopyTo(result, 48);
		return result;
	}

	/// <summary>audio.mix (or audiomd.mix) holding a one-sound audio.idx and its audio.bag.</summary>
	public static (string, byte[]) Audio(string name)
	{
		// The index is 48 bytes, with fields written at offsets 4, 8, 12 and 32 and the rest left
		// zero; the bag is eight zero bytes.
		var index = new byte[48];
		"GABA"u8.CopyTo(index);
		BinaryPrimitives.WriteInt32LittleEndian(index.AsSpan(4), 2);
		BinaryPrimitives.WriteInt32LittleEndian(index.AsSpan(8), 1);
		"boom"u8.CopyTo(index.AsSpan(12));
		BinaryPrimitives.WriteUInt32LittleEndian(index.AsSpan(32), 8);
		// The returned pair names the inner archive, so it can go straight into Mix as an entry,
		// as language.mix does.
		return (name, Mix(("audio.idx", index), ("audio.bag", new byte[8])));
	}

	public static byte[] MapText(string title) => Encoding.UTF8.GetBytes(
		$"[Basic]\nName={title}\nAuthor=Tests\n[Map]\nSize=0,0,50,50\nLocalSize=2,4,46,40\nTheater=TEMPERATE\n" +
		"[Waypoints]\n0=40040\n1=50045\n");

	/// <summary>ra2.mix and language.mix (and with Yuri, ra2md.mix and langmd.mix), each game with one map.</summary>
	public static void WriteContentFolder(string folder, bool withMaps = true, bool withYuri = false)
	{
		Directory.CreateDirectory(folder);
		// Without maps, ra2.mix holds only an empty cache.mix; with them, it also holds a map and
		// a local database listing that map's name.
		var baseMap = withMaps ? new[] { ("tour.map", MapText("Tour")), ("local mix database.dat", LocalDatabase("tour.map")) } : [];
		File.WriteAllBytes(Path.Combine(folder, "ra2.mix"), Mix([("cache.mix", Mix()), .. baseMap]));
		File.WriteAllBytes(Path.Combine(folder, "language.mix"), Mix(Audio("audio.mix")));
		// Without Yuri, only ra2.mix and language.mix are written.
		if (!withYuri)
			return;
		var yuriMap = withMaps ? new[] { ("psychic.yrm", MapText("Psychic")), ("local mix database.dat", LocalDatabase("psychic.yrm")) } : [];
		File.WriteAllBytes(Path.Combine(folder, "ra2md.mix"), Mix([("cachemd.mix", Mix()), .. yuriMap]));
		File.WriteAllBytes(Path.Combine(folder, "langmd.mix"), Mix(Audio("audiomd.mix")));
	}

	public static string TempFolder()
	{
		// A GUID in N format, 32 hex digits, makes each folder name unique; nothing here deletes
		// the folder.
		var path = Path.Combine(Path.GetTempPath(), "ra2-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(path);
		return path;
	}

	/// <summary>
	/// Gives the SHA-256 digest as 64 lower-case hex characters.
	/// </summary>
	public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

	/// <summary>Hands every root archive in the folder to the archive graph validator, as the import does.</summary>
	public static RetailOperationResult<RetailArchiveGraphResult> ValidateArchives(string folder,
		Func<string, string>? digestOf = null)
	{
		// GetFiles looks only at the folder's top level, so only the root archives in the folder
		// itself are taken.
		var inputs = Directory.GetFiles(folder, "*.mix").Select(path =>
		{
			var name = Path.GetFileName(path);
			RetailCandidatePlan.TryClassify(name, out _, out var group);
			var bytes = File.ReadAllBytes(path);
			// digestOf lets a test give a chosen digest to an archive by name; otherwise the
			// descriptor gets the file's real SHA-256.
			var descriptor = new RetailArchiveInputDescriptor(name, group, bytes.Length, digestOf?.Invoke(name) ?? Sha256(bytes));
			// The file is read once for its size and digest, then opened again as a stream that
			// the input takes ownership of.
			return RetailOwnedArchiveInput.TakeOwnership(descriptor, File.OpenRead(path));
		}).ToImmutableArray();
		var clock = RetailStopwatchClock.Instance;
		// The deadline starts on the same clock that is given to the validator and allows one
		// minute.
		return new RetailArchiveGraphValidator(RetailArchiveGraphValidator.IosV1Policy, clock, RetailFilenameCatalog.V1)
			.ValidateOwned(RetailArchiveInputBatch.TakeOwnership(inputs), RetailValidationDeadline.Start(clock, TimeSpan.FromMinutes(1)), default);
	}
}
