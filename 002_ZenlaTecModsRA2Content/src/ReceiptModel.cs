/*
 * Measures how much memory a validated map's metadata occupies by encoding it into a fixed
 * little-endian binary layout and counting its distinct strings, then uses that measure to check
 * receipts. RetailMapReceipt re-runs the measurement in its constructor and rejects any retained
 * byte or string counts that differ from it. RetailReceiptEntry and RetailGroupReceipt check
 * ranges, enum values and the agreement between group state, failure and entries before storing
 * anything. Every receipt is read-only once built, so an instance that exists has passed all of
 * these checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace ZenlaTec.Mods.RA2.Content
{
	// Private Schema V1 encoder.  No other assembly or format depends on these bytes.
	internal static class RetailMapResidentUsageMeterV1
	{
		/// <summary>
		/// Written as the last header byte, so changing it changes every encoding and therefore
		/// every MetadataBytes value that receipts are compared against.
		/// </summary>
		internal const int SchemaVersion = 1;

		/// <summary>
		/// MetadataBytes is the length of the canonical encoding. StringBytes and StringEntries
		/// count each distinct non-null string once, across the title, author, categories, tileset
		/// and player strings. For example, Title "A" and Author "A" give one entry of 1 byte.
		/// Spawn points and numeric fields add to MetadataBytes only.
		/// </summary>
		internal static MapResidentUsage Measure(ValidatedMapMetadata metadata, int mapFormat)
		{
			var canonical = EncodeCanonical(metadata, mapFormat);
			// Ordinal comparison, so strings that differ only in case are counted separately.
			var strings = new HashSet<string>(StringComparer.Ordinal);
			long stringBytes = 0;
			var stringEntries = 0;
			ProjectStrings(metadata, value =>
			{
				// Skips null optional player strings, and skips any value already seen, so an ally
				// name repeated across players is counted once.
				if (value is null || !strings.Add(value))
					return;
				// Checked arithmetic throws OverflowException instead of wrapping, and the strict
				// encoder throws on an unpaired surrogate.
				stringBytes = checked(stringBytes + StrictUtf8.GetByteCount(value));
				stringEntries = checked(stringEntries + 1);
			});
			return new MapResidentUsage(canonical.Length, stringBytes, stringEntries);
		}

		/// <summary>
		/// Produces the same bytes for equal input because the field order is fixed. It throws on
		/// null metadata, a non-positive format, a null required string, an empty present string,
		/// an uninitialized array or a null player.
		/// </summary>
		internal static byte[] EncodeCanonical(ValidatedMapMetadata metadata, int mapFormat)
		{
			if (metadata is null)
				throw new ArgumentNullException(nameof(metadata));
			if (mapFormat <= 0)
				throw new ArgumentOutOfRangeException(nameof(mapFormat));

			using var memory = new MemoryStream();
			// leaveOpen is true, so the stream still exists when the writer is disposed; the bytes
			// are taken after Flush, inside the writer's scope.
			using (var writer = new BinaryWriter(memory, StrictUtf8, true))
			{
				// "NHRM" followed by this private physical schema number.
				writer.Write(new byte[] { 0x4E, 0x48, 0x52, 0x4D, SchemaVersion });
				// Every integer goes through WriteUInt32, so the byte order is little-endian on
				// any platform.
				WriteInt32(writer, mapFormat);
				WriteRequiredString(writer, metadata.Title);
				WriteRequiredString(writer, metadata.Author);
				WriteStringArray(writer, metadata.Categories);
				WriteRequiredString(writer, metadata.Tileset);
				WriteInt32(writer, (int)metadata.GridType);
				WriteInt32(writer, metadata.MapSize.X);
				WriteInt32(writer, metadata.MapSize.Y);
				WriteInt32(writer, metadata.Bounds.X);
				WriteInt32(writer, metadata.Bounds.Y);
				WriteInt32(writer, metadata.Bounds.Width);
				WriteInt32(writer, metadata.Bounds.Height);
				// A count comes before each list so a reader knows how many elements follow.
				WriteUInt32(writer, checked((uint)metadata.Players.Length));
				foreach (var player in metadata.Players)
					WritePlayer(writer, player);
				WriteUInt32(writer, checked((uint)metadata.SpawnPoints.Length));
				foreach (var value in metadata.SpawnPoints)
					WriteCell(writer, value);
				writer.Flush();
				return memory.ToArray();
			}
		}

		/// <summary>
		/// Visits the same string fields that the encoding writes, apart from spawn points, which
		/// hold none. The callback can receive null for optional player fields.
		/// </summary>
		static void ProjectStrings(ValidatedMapMetadata metadata, Action<string> add)
		{
			add(metadata.Title);
			add(metadata.Author);
			foreach (var category in metadata.Categories) add(category);
			add(metadata.Tileset);
			foreach (var player in metadata.Players)
			{
				add(player.Name);
				add(player.Palette);
				add(player.Bot);
				add(player.StartingUnitsClass);
				add(player.Faction);
				foreach (var ally in player.Allies) add(ally);
				foreach (var enemy in player.Enemies) add(enemy);
			}
		}

		/// <summary>
		/// Layout: a required name, three optional strings, seven flags, an optional faction, a
		/// lock flag, then the R, G, B and A color channels, each written in the width of its
		/// declared type.
		/// </summary>
		static void WritePlayer(BinaryWriter writer, ValidatedMapPlayerMetadata player)
		{
			// Turns a null player into an ArgumentException rather than a NullReferenceException
			// part way through the encoding.
			if (player is null)
				throw new ArgumentException("The validated player projection contains null.");
			WriteRequiredString(writer, player.Name);
			WriteOptionalString(writer, player.Palette);
			WriteOptionalString(writer, player.Bot);
			WriteOptionalString(writer, player.StartingUnitsClass);
			WriteBoolean(writer, player.AllowBots);
			WriteBoolean(writer, player.Playable);
			WriteBoolean(writer, player.Required);
			WriteBoolean(writer, player.OwnsWorld);
			WriteBoolean(writer, player.Spectating);
			WriteBoolean(writer, player.NonCombatant);
			WriteBoolean(writer, player.LockFaction);
			WriteOptionalString(writer, player.Faction);
			WriteBoolean(writer, player.LockColor);
			writer.Write(player.Color.R);
			writer.Write(player.Color.G);
			writer.Write(player.Color.B);
			writer.Write(player.Color.A);
			WriteCell(writer, player.HomeLocation);
			WriteBoolean(writer, player.LockSpawn);
			WriteInt32(writer, player.Spawn);
			WriteBoolean(writer, player.LockTeam);
			WriteInt32(writer, player.Team);
			WriteBoolean(writer, player.LockHandicap);
			WriteInt32(writer, player.Handicap);
			WriteStringArray(writer, player.Allies);
			WriteStringArray(writer, player.Enemies);
		}

		/// <summary>
		/// X and Y take four little-endian bytes each; Layer is written with the BinaryWriter
		/// overload that matches its type.
		/// </summary>
		static void WriteCell(BinaryWriter writer, CPos value)
		{
			WriteInt32(writer, value.X);
			WriteInt32(writer, value.Y);
			writer.Write(value.Layer);
		}

		static void WriteStringArray(BinaryWriter writer, ImmutableArray<string> values)
		{
			// Reading Length on a default ImmutableArray would fail, so it is rejected up front.
			// An empty array writes only a zero count, and every element must be non-null and
			// non-empty.
			if (values.IsDefault)
				throw new ArgumentException("The string collection is uninitialized.", nameof(values));
			WriteUInt32(writer, checked((uint)values.Length));
			foreach (var value in values)
				WriteRequiredString(writer, value);
		}

		static void WriteRequiredString(BinaryWriter writer, string value)
		{
			if (value is null)
				throw new ArgumentNullException(nameof(value));
			WriteOptionalString(writer, value);
		}

		/// <summary>
		/// A null value writes the single byte 0. Any other value writes 1, a four-byte length and
		/// the UTF-8 bytes, so "Ab" becomes 01 02 00 00 00 41 62.
		/// </summary>
		static void WriteOptionalString(BinaryWriter writer, string value)
		{
			if (value is null)
			{
				writer.Write(default(byte));
				return;
			}
			var bytes = StrictUtf8.GetBytes(value);
			// An empty present string is rejected, so every present string has a length of at
			// least 1.
			if (bytes.Length == 0)
				throw new ArgumentException("Present map strings cannot use an empty sentinel.", nameof(value));
			// A first byte of zero means absent;  one means present.  Length itself is never zero.
			writer.Write((byte)1);
			WriteUInt32(writer, checked((uint)bytes.Length));
			writer.Write(bytes);
		}

		static void WriteBoolean(BinaryWriter writer, bool value)
		{
			writer.Write(value ? (byte)1 : default(byte));
		}

		/// <summary>
		/// Reinterprets the bits unchecked, so -1 becomes 0xFFFFFFFF and is written as FF FF FF FF.
		/// </summary>
		static void WriteInt32(BinaryWriter writer, int value)
		{
			WriteUInt32(writer, unchecked((uint)value));
		}

		/// <summary>
		/// Writes the least significant byte first, so 0x01020304 is written as 04 03 02 01.
		/// </summary>
		static void WriteUInt32(BinaryWriter writer, uint value)
		{
			writer.Write((byte)value);
			writer.Write((byte)(value >> 8));
			writer.Write((byte)(value >> 16));
			writer.Write((byte)(value >> 24));
		}

		/// <summary>
		/// Writes no BOM, and throwOnInvalid is true, so invalid UTF-16 throws instead of being
		/// replaced and the counted bytes always match the written bytes.
		/// </summary>
		static readonly UTF8Encoding StrictUtf8 = new(false, true);
	}

	/// <summary>
	/// Receipt for one imported map. The constructor checks every field, including the usage
	/// figures, before storing any of them.
	/// </summary>
	public sealed class RetailMapReceipt
	{
		public string LogicalName { get; }
		public string SourceSha256 { get; }
		public string PackageSha256 { get; }
		public long CompressedBytes { get; }
		public string MapUid { get; }
		public Ra2MapCompatibleProfiles CompatibleProfiles { get; }
		public ValidatedMapMetadata Metadata { get; }
		public int EnvelopeVersion { get; }
		public int ConverterVersion { get; }
		public int MapFormat { get; }
		public long RetainedMetadataBytes { get; }
		public long RetainedStringBytes { get; }
		public int RetainedStringEntries { get; }

		internal RetailMapReceipt(
			string logicalName,
			string sourceSha256,
			string packageSha256,
			long compressedBytes,
			string mapUid,
			Ra2MapCompatibleProfiles compatibleProfiles,
			ValidatedMapMetadata metadata,
			int envelopeVersion,
			int converterVersion,
			int mapFormat,
			long retainedMetadataBytes,
			long retainedStringBytes,
			int retainedStringEntries)
		{
			// The value returned by the validator replaces mapUid, and the logical name is
			// compared ordinally against that validated value.
			mapUid = RetailImportPaths.ValidateMapUid(mapUid, nameof(mapUid));
			if (!StringComparer.Ordinal.Equals(logicalName, mapUid))
				throw new ArgumentException("A map logical name must equal its canonical UID.", nameof(logicalName));
			// Allows 0 up to 64 MiB (67,108,864 bytes), both inclusive.
			if (compressedBytes is < 0 or > 64L * 1024L * 1024L)
				throw new ArgumentOutOfRangeException(nameof(compressedBytes));
			// At least one flag must be set, and no flag other than Base or Yuri; Base | Yuri
			// passes.
			if (compatibleProfiles == 0 || (compatibleProfiles & ~(Ra2MapCompatibleProfiles.Base | Ra2MapCompatibleProfiles.Yuri)) != 0)
				throw new ArgumentOutOfRangeException(nameof(compatibleProfiles));
			if (metadata is null)
				throw new ArgumentNullException(nameof(metadata));
			if (envelopeVersion <= 0)
				throw new ArgumentOutOfRangeException(nameof(envelopeVersion));
			// A converter version of 0 is accepted, while the envelope version and map format must
			// be positive.
			if (converterVersion < 0)
				throw new ArgumentOutOfRangeException(nameof(converterVersion));
			if (mapFormat <= 0)
				throw new ArgumentOutOfRangeException(nameof(mapFormat));
			// No accessor field may be length-valid while silently disagreeing with
			// the complete canonical metadata projection.  The field is a receipt,
			// never an independent byte account.
			var expectedUsage = RetailMapResidentUsageMeterV1.Measure(metadata, mapFormat);
			if (retainedMetadataBytes != expectedUsage.MetadataBytes
				|| retainedStringBytes != expectedUsage.StringBytes
				|| retainedStringEntries != expectedUsage.StringEntries)
				throw new ArgumentException("The retained map usage does not match the canonical projection.");

			LogicalName = logicalName;
			// Both digests are stored as returned by ValidateSha256.
			SourceSha256 = RetailImportPaths.ValidateSha256(sourceSha256, nameof(sourceSha256));
			PackageSha256 = RetailImportPaths.ValidateSha256(packageSha256, nameof(packageSha256));
			CompressedBytes = compressedBytes;
			MapUid = mapUid;
			CompatibleProfiles = compatibleProfiles;
			Metadata = metadata;
			EnvelopeVersion = envelopeVersion;
			ConverterVersion = converterVersion;
			MapFormat = mapFormat;
			RetainedMetadataBytes = retainedMetadataBytes;
			RetainedStringBytes = retainedStringBytes;
			RetainedStringEntries = retainedStringEntries;
		}
	}

	/// <summary>
	/// Receipt for one file belonging to a group.
	/// </summary>
	public sealed class RetailReceiptEntry
	{
		public string CanonicalRelativePath { get; }
		public long Length { get; }
		public string Sha256 { get; }
		public string RecognizedEditionCode { get; }

		internal RetailReceiptEntry(
			string canonicalRelativePath,
			long length,
			string sha256,
			string recognizedEditionCode)
		{
			// Allows 0 up to 2 GiB (2,147,483,648 bytes), both inclusive.
			if (length is < 0 or > 2L * 1024L * 1024L * 1024L)
				throw new ArgumentOutOfRangeException(nameof(length));
			// Any non-null code is rejected, so RecognizedEditionCode is always null under this
			// schema.
			if (recognizedEditionCode is not null)
			{
				throw new ArgumentException("Schema V1 has no trusted recognized-edition code set.", nameof(recognizedEditionCode));
			}
			CanonicalRelativePath = RetailImportPaths.ValidateGenerationRelativePath(
				canonicalRelativePath, nameof(canonicalRelativePath));
			Length = length;
			Sha256 = RetailImportPaths.ValidateSha256(sha256, nameof(sha256));
			RecognizedEditionCode = null;
		}
	}

	/// <summary>
	/// Receipt for one content group. Entries may be present only when State is Ready, and Failure
	/// only when State is Invalid.
	/// </summary>
	public sealed class RetailGroupReceipt
	{
		public RetailContentGroup Group { get; }
		public RetailGroupValidation State { get; }
		public RetailEditionRecognition Recognition { get; }
		public RetailImportFailure Failure { get; }
		public ImmutableArray<RetailReceiptEntry> Entries { get; }
		public int ValidatorVersion { get; }

		internal RetailGroupReceipt(
			RetailContentGroup group,
			RetailGroupValidation state,
			RetailEditionRecognition recognition,
			RetailImportFailure failure,
			ImmutableArray<RetailReceiptEntry> entries,
			int validatorVersion)
		{
			if (!Enum.IsDefined(typeof(RetailContentGroup), group))
				throw new ArgumentOutOfRangeException(nameof(group));
			if (!Enum.IsDefined(typeof(RetailGroupValidation), state))
				throw new ArgumentOutOfRangeException(nameof(state));
			// Recognized is a defined value but is still rejected.
			if (!Enum.IsDefined(typeof(RetailEditionRecognition), recognition)
				|| recognition == RetailEditionRecognition.Recognized)
				throw new ArgumentOutOfRangeException(nameof(recognition), "Schema V1 does not admit recognized retail editions.");
			if (validatorVersion <= 0)
				throw new ArgumentOutOfRangeException(nameof(validatorVersion));
			// The group, state and recognition combination is checked before the failure and
			// entries.
			RetailMetadataValidation.ValidateGroupState(group, state, recognition, nameof(state));
			// An Invalid state requires a failure that is valid for the group; every other state
			// must carry null.
			if (state == RetailGroupValidation.Invalid)
				RetailMetadataValidation.ValidateGroupFailure(group, failure, nameof(failure));
			else if (failure is not null)
				throw new ArgumentException("Only an invalid group may carry a failure.", nameof(failure));
			// Copies the entries first and then checks each path against the group, so later
			// changes to the caller's array have no effect.
			var copiedEntries = RetailMetadataValidation.CopyReceiptEntries(entries, nameof(entries));
			foreach (var entry in copiedEntries)
				RetailMetadataValidation.ValidateReceiptEntryPath(entry.CanonicalRelativePath, group, nameof(entries));
			// Together with the next check, this means that Ready holds exactly when there is at
			// least one entry.
			if (state == RetailGroupValidation.Ready && copiedEntries.Length == 0)
				throw new ArgumentException("A ready group must carry at least one receipt entry.", nameof(entries));
			if (state != RetailGroupValidation.Ready && copiedEntries.Length != 0)
				throw new ArgumentException("A non-ready group cannot carry active receipt entries.", nameof(entries));
			Group = group;
			State = state;
			Recognition = recognition;
			Failure = failure;
			Entries = copiedEntries;
			ValidatorVersion = validatorVersion;
		}
	}
}
