using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ZenlaTec.Primitives;

namespace ZenlaTec.Mods.RA2.Content;

internal sealed record RetailValidatedMap(IRa2MapSourceHandle Source, ValidatedMapMetadata Metadata, RetailMapProfileEvidence Evidence);

/// <summary>
/// Gives profile evidence for the maps the archive graph found: each map's own text is read into
/// <see cref="ValidatedMapMetadata"/>, and a map that validates stands for the profile of the group
/// it came from.
/// </summary>
internal static class RetailEmbeddedMapEvidence
{
	internal static ImmutableArray<RetailMapProfileEvidence> Read(RetailArchiveGraphResult archives,
		CancellationToken cancellationToken) =>
		ReadMaps(archives, cancellationToken).Select(map => map.Evidence).ToImmutableArray();

	/// <summary>The maps that validate, with their metadata; the UID is the SHA-1 of the map's bytes.</summary>
	internal static ImmutableArray<RetailValidatedMap> ReadMaps(RetailArchiveGraphResult archives,
		CancellationToken cancellationToken)
	{
		var maps = ImmutableArray.CreateBuilder<RetailValidatedMap>();
		foreach (var map in archives.EmbeddedMaps)
		{
			cancellationToken.ThrowIfCancellationRequested();
			using var stream = map.OpenVerifiedRead();
			var bytes = new MemoryStream();
			stream.CopyTo(bytes);
			bytes.Position = 0;
			if (TryReadMetadata(bytes, map.SafeName) is not { } metadata)
				continue;
			maps.Add(new RetailValidatedMap(map, metadata, RetailMapProfileEvidence.FromValidatedMap(
				Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(bytes.ToArray())).ToLowerInvariant(),
				map.Group is RetailContentGroup.Yuri or RetailContentGroup.YuriMusic
					? Ra2MapCompatibleProfiles.Yuri
					: Ra2MapCompatibleProfiles.Base)));
		}

		return maps.ToImmutable();
	}

	/// <summary>
	/// Reads [Basic] Name and Author, [Map] Size, LocalSize and Theater, and the start waypoints 0-7
	/// (value = row * 1000 + column) of an RA2 map. A map with fewer than two starts, or whose
	/// fields fail validation, gives null. Columns and rows are the diamond cells of a map Size
	/// wide; the map's rectangle has Size.Width columns and 2 * Size.Height rows.
	/// </summary>
	internal static ValidatedMapMetadata? TryReadMetadata(Stream stream, string fallbackTitle)
	{
		try
		{
			using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
			var sections = ReadIni(reader);
			string? Value(string section, string key) =>
				sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : null;
			int[] Numbers(string section, string key) =>
				(Value(section, key) ?? throw new InvalidDataException("A map field is missing."))
					.Split(',').Select(part => int.Parse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture)).ToArray();

			var size = Numbers("Map", "Size");
			var local = Numbers("Map", "LocalSize");
			if (size.Length != 4 || local.Length != 4)
				return null;
			var width = size[2];
			var spawns = ImmutableArray.CreateBuilder<CPos>();
			for (var waypoint = 0; waypoint < 8; waypoint++)
			{
				if (Value("Waypoints", waypoint.ToString(CultureInfo.InvariantCulture)) is not { } encoded)
					continue;
				var number = int.Parse(encoded, NumberStyles.Integer, CultureInfo.InvariantCulture);
				int row = number / 1000, column = number % 1000;
				// Column (X - Y) / 2 = (column - row + width - 1) / 2 and row X + Y = column + row - width - 1.
				spawns.Add(new CPos(column - 1, row - width));
			}

			if (spawns.Count < 2)
				return null;
			var players = Enumerable.Range(0, spawns.Count).Select(index => ValidatedMapPlayerMetadata.CreateValidated(
				"Multi" + index.ToString(CultureInfo.InvariantCulture), null, null, null, true, true, false, false, false,
				false, false, null, false, default(Color), CPos.Zero, false, 0, false, 0, false, 0,
				ImmutableArray<string>.Empty, ImmutableArray<string>.Empty)).ToImmutableArray();
			return ValidatedMapMetadata.CreateValidated(
				Value("Basic", "Name") ?? fallbackTitle,
				Value("Basic", "Author") ?? "Unknown",
				ImmutableArray<string>.Empty,
				Value("Map", "Theater") ?? throw new InvalidDataException("The map has no theater."),
				MapGridType.RectangularIsometric,
				new int2(width, 2 * size[3]),
				new Rectangle(local[0], 2 * local[1], local[2], 2 * local[3]),
				players,
				spawns.ToImmutable());
		}
		catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException
			or InvalidDataException or DecoderFallbackException)
		{
			return null;
		}
	}

	static Dictionary<string, Dictionary<string, string>> ReadIni(StreamReader reader)
	{
		var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string>? current = null;
		while (reader.ReadLine() is { } raw)
		{
			var line = raw.Split(';')[0].Trim();
			if (line.StartsWith('[') && line.EndsWith(']'))
			{
				var name = line[1..^1].Trim();
				if (!sections.TryGetValue(name, out current))
					sections.Add(name, current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
			}
			else if (current is not null && line.IndexOf('=') is var separator and > 0)
				current.TryAdd(line[..separator].Trim(), line[(separator + 1)..].Trim());
		}

		return sections;
	}
}
