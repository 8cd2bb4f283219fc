/*
 * Converts five retail-import documents to and from a binary form: an active generation pointer, a
 * publish journal, a generation catalog, a generation receipt and a pending seal. Each Encode
 * writes fields in a fixed order through PayloadWriter, and EncodeEnvelope wraps the bytes in a
 * header and a SHA-256 trailer. Each Decode goes through DecodeDocument, which checks the
 * envelope, runs a reader delegate that must consume fields in exactly the writer's order, and
 * then demands no leftover bytes. Map metadata is nested as a separate canonical projection that
 * is parsed, re-encoded and compared byte for byte. Format errors thrown by the readers become
 * failed results, while an undefined document kind throws.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZenlaTec.Primitives;

namespace ZenlaTec.Mods.RA2.Content
{
	internal static class RetailImportMetadataCodec
	{
		/// <summary>
		/// Written into every envelope header; DecodeEnvelope reports UpdateRequired for a larger
		/// value and treats a smaller one as malformed.
		/// </summary>
		internal const int SchemaVersion = 1;
		/// <summary>
		/// Caps the envelope payload (128 MiB), and PayloadReader also uses it as the upper bound
		/// for any single string's byte length.
		/// </summary>
		internal const long MaximumPayloadLength = 128L * 1024 * 1024;
		/// <summary>
		/// 4 magic bytes, 1 kind byte, a 4-byte version and an 8-byte payload length give 17 bytes,
		/// so the fields sit at offsets 0, 4, 5 and 9.
		/// </summary>
		internal const int HeaderLength = 4 + 1 + sizeof(int) + sizeof(long);
		/// <summary>
		/// Size of the SHA-256 digest appended after the payload.
		/// </summary>
		internal const int ChecksumLength = 32;

		/// <summary>
		/// Required at offset 0 of every envelope; compared byte for byte in DecodeEnvelope.
		/// </summary>
		static readonly byte[] Magic = [(byte)'N', (byte)'H', (byte)'R', (byte)'I'];
		/// <summary>
		/// No byte-order mark, and invalid input throws instead of being replaced, so malformed
		/// UTF-8 or lone surrogates fail loudly as ArgumentException subclasses that DecodeDocument
		/// catches.
		/// </summary>
		static readonly UTF8Encoding StrictUtf8 = new(false, true);
		/// <summary>
		/// Largest envelope accepted: 17 + 134217728 + 32 = 134217777 bytes, which still fits in an
		/// int.
		/// </summary>
		const int MaximumEnvelopeLength = HeaderLength + (128 * 1024 * 1024) + ChecksumLength;

		/// <summary>
		/// Builds header, payload and checksum in one array; the digest covers the header too, so a
		/// changed kind, version or length also fails verification.
		/// </summary>
		internal static byte[] EncodeEnvelope(
			RetailImportDocumentKind kind,
			ReadOnlySpan<byte> payload)
		{
			// The kind is stored as one byte, so only declared enum values are accepted.
			if (!Enum.IsDefined(kind))
				throw new ArgumentOutOfRangeException(nameof(kind));
			if (payload.Length > MaximumPayloadLength)
				throw new ArgumentOutOfRangeException(nameof(payload));
			// Example: a 10-byte payload yields 17 + 10 + 32 = 59 bytes.
			var encoded = new byte[HeaderLength + payload.Length + ChecksumLength];
			Magic.CopyTo(encoded, 0);
			encoded[4] = (byte)kind;
			WriteInt32(encoded, 5, SchemaVersion);
			// The length is stored as 64 bits even though a span length is an int; DecodeEnvelope
			// reads it back as Int64 and range-checks it.
			WriteInt64(encoded, 9, payload.Length);
			payload.CopyTo(encoded.AsSpan(HeaderLength, payload.Length));
			// Hashes everything before the trailer and writes the digest directly after the
			// payload.
			SHA256.HashData(encoded.AsSpan(0, HeaderLength + payload.Length))
				.CopyTo(encoded, HeaderLength + payload.Length);
			return encoded;
		}

		/// <summary>
		/// Checks run in a fixed order so each kind of damage maps to a specific diagnostic; the
		/// checksum is verified last, once the declared length is known to match the array.
		/// </summary>
		internal static RetailOperationResult<ReadOnlyMemory<byte>> DecodeEnvelope(
			byte[] encoded,
			RetailImportDocumentKind expectedKind)
		{
			if (!Enum.IsDefined(expectedKind))
				throw new ArgumentOutOfRangeException(nameof(expectedKind));
			// Rejects null or arrays too short to hold the header before any fixed offset is read.
			if (encoded is null || encoded.Length < HeaderLength)
				return EnvelopeFailure(RetailImportDiagnosticCode.LengthMismatch);
			if (!encoded.AsSpan(0, Magic.Length).SequenceEqual(Magic))
				return EnvelopeFailure(RetailImportDiagnosticCode.MalformedEnvelope);
			var version = ReadInt32(encoded, 5);
			// Checked before the kind so a document from a newer schema reports UpdateRequired
			// with no diagnostic, even if its other fields would not parse.
			if (version > SchemaVersion)
			{
				return RetailOperationResult<ReadOnlyMemory<byte>>.Failed(Failure(
					RetailImportErrorCode.UpdateRequired,
					RetailImportDiagnosticCode.None));
			}
			// Versions below the current one, including negative values, count as malformed.
			if (version != SchemaVersion)
				return EnvelopeFailure(RetailImportDiagnosticCode.MalformedEnvelope);
			var kind = encoded[4];
			// The kind byte must be a declared value and also match the caller's expected kind, so
			// a valid envelope of another document type is refused.
			if (!Enum.IsDefined((RetailImportDocumentKind)kind) ||
				kind != (byte)expectedKind)
			{
				return EnvelopeFailure(RetailImportDiagnosticCode.MalformedEnvelope);
			}
			var declaredPayloadLength = ReadInt64(encoded, 9);
			// A negative value means the top bit of the stored 64-bit length was set.
			if (declaredPayloadLength < 0)
				return EnvelopeFailure(RetailImportDiagnosticCode.ArithmeticOverflow);
			if (declaredPayloadLength > MaximumPayloadLength ||
				declaredPayloadLength > int.MaxValue)
			{
				return EnvelopeFailure(RetailImportDiagnosticCode.InsufficientCapacity);
			}
			long expectedLength;
			try
			{
				// The addition is checked so an overflow becomes an ArithmeticOverflow diagnostic
				// instead of a wrapped length.
				expectedLength = checked(HeaderLength + declaredPayloadLength + ChecksumLength);
			}
			catch (OverflowException)
			{
				return EnvelopeFailure(RetailImportDiagnosticCode.ArithmeticOverflow);
			}
			// The array must be exactly the declared size: for a payload length of 10 it must be
			// 59 bytes, so trailing or missing bytes are rejected.
			if (expectedLength != encoded.Length || expectedLength > MaximumEnvelopeLength)
				return EnvelopeFailure(RetailImportDiagnosticCode.LengthMismatch);
			var payloadLength = checked((int)declaredPayloadLength);
			var checksumOffset = HeaderLength + payloadLength;
			var recomputed = SHA256.HashData(encoded.AsSpan(0, checksumOffset));
			// FixedTimeEquals takes the same time wherever the first differing byte lies.
			if (!CryptographicOperations.FixedTimeEquals(recomputed,
				encoded.AsSpan(checksumOffset, ChecksumLength)))
			{
				return EnvelopeFailure(RetailImportDiagnosticCode.HashMismatch);
			}
			// The result is a view over the caller's array starting after the header, not a copy.
			return RetailOperationResult<ReadOnlyMemory<byte>>.Success(
				new ReadOnlyMemory<byte>(encoded, HeaderLength, payloadLength));
		}

		/// <summary>
		/// Field order here must match the constructor argument order read in
		/// DecodeActiveGenerationPointer.
		/// </summary>
		internal static byte[] Encode(ActiveGenerationPointer value)
		{
			if (value is null)
				throw new ArgumentNullException(nameof(value));
			// The writer is disposed when the method returns, after ToArray has produced the
			// payload.
			using var writer = new PayloadWriter();
			writer.WriteInt32(value.SchemaVersion);
			writer.WriteRequiredString(value.GenerationId);
			writer.WriteInt64(value.Epoch);
			writer.WriteRequiredString(value.CommitId);
			writer.WriteRequiredString(value.CatalogSha256);
			writer.WriteRequiredString(value.ReceiptsSha256);
			return EncodeEnvelope(RetailImportDocumentKind.ActiveGenerationPointer, writer.ToArray());
		}

		/// <summary>
		/// HasPreviousGeneration is written independently of PreviousGenerationId; the codec keeps
		/// whatever combination it is given.
		/// </summary>
		internal static byte[] Encode(RetailPublishJournal value)
		{
			if (value is null)
				throw new ArgumentNullException(nameof(value));
			using var writer = new PayloadWriter();
			writer.WriteInt32(value.SchemaVersion);
			writer.WriteInt32((int)value.State);
			writer.WriteInt64(value.Epoch);
			writer.WriteBoolean(value.HasPreviousGeneration);
			writer.WriteOptionalString(value.PreviousGenerationId);
			writer.WriteRequiredString(value.ProposedGenerationId);
			writer.WriteRequiredString(value.CommitId);
			writer.WriteOptionalString(value.SourcePendingId);
			// Each collection is a count followed by its items; ReadJournal accepts at most 5
			// groups and 4096 paths, so a journal encoded with more will fail to decode.
			writer.WriteCount(value.AffectedGroups.Length);
			foreach (var group in value.AffectedGroups)
				writer.WriteInt32((int)group);
			writer.WriteCount(value.AffectedRelativePaths.Length);
			foreach (var path in value.AffectedRelativePaths)
				writer.WriteRequiredString(path);
			return EncodeEnvelope(RetailImportDocumentKind.PublishJournal, writer.ToArray());
		}

		/// <summary>
		/// Field order must match ReadGenerationCatalog; contract, groups, maps and usage go
		/// through helpers shared with the receipt.
		/// </summary>
		internal static byte[] Encode(RetailGenerationCatalog value)
		{
			if (value is null)
				throw new ArgumentNullException(nameof(value));
			using var writer = new PayloadWriter();
			writer.WriteInt32((int)value.Profile);
			WriteContract(writer, value.Contract);
			writer.WriteCount(value.Artifacts.Length);
			foreach (var artifact in value.Artifacts)
				WriteCatalogArtifact(writer, artifact);
			WriteGroups(writer, value.Groups);
			WriteMaps(writer, value.Maps);
			WriteUsage(writer, value.MapResidentUsage);
			return EncodeEnvelope(RetailImportDocumentKind.GenerationCatalog, writer.ToArray());
		}

		/// <summary>
		/// Field order must match ReadGenerationReceipt.
		/// </summary>
		internal static byte[] Encode(RetailGenerationReceipt value)
		{
			if (value is null)
				throw new ArgumentNullException(nameof(value));
			using var writer = new PayloadWriter();
			writer.WriteInt64(value.Epoch);
			writer.WriteRequiredString(value.CommitId);
			writer.WriteOptionalString(value.SourcePendingId);
			writer.WriteInt32((int)value.Profile);
			WriteContract(writer, value.Contract);
			writer.WriteRequiredString(value.FilenameCatalogDigest);
			writer.WriteInt32(value.ArchiveValidatorVersion);
			writer.WriteInt32(value.MapValidatorVersion);
			WriteGroups(writer, value.Groups);
			WriteMaps(writer, value.Maps);
			WriteUsage(writer, value.MapResidentUsage);
			return EncodeEnvelope(RetailImportDocumentKind.GenerationReceipt, writer.ToArray());
		}

		/// <summary>
		/// Field order must match ReadPendingSeal, including TotalBytes after the artifact list.
		/// </summary>
		internal static byte[] Encode(RetailPendingSeal value)
		{
			if (value is null)
				throw new ArgumentNullException(nameof(value));
			using var writer = new PayloadWriter();
			writer.WriteInt32(value.SchemaVersion);
			writer.WriteRequiredString(value.PendingId);
			// Only the tick count is stored, so the offset is dropped and decoding rebuilds the
			// value with a zero (UTC) offset.
			writer.WriteInt64(value.SealedAtUtc.Ticks);
			writer.WriteCount(value.Artifacts.Length);
			foreach (var artifact in value.Artifacts)
			{
				writer.WriteInt32(artifact.Ordinal);
				writer.WriteRequiredString(artifact.SafeBasename);
				writer.WriteRequiredString(artifact.CanonicalStagedRelativePath);
				writer.WriteInt32((int)artifact.Group);
				writer.WriteInt64(artifact.Length);
				writer.WriteRequiredString(artifact.Sha256);
			}
			writer.WriteInt64(value.TotalBytes);
			return EncodeEnvelope(RetailImportDocumentKind.PendingSeal, writer.ToArray());
		}

		/// <summary>
		/// C# evaluates constructor arguments left to right, so the reads happen in the order
		/// written by the matching Encode.
		/// </summary>
		internal static RetailOperationResult<ActiveGenerationPointer> DecodeActiveGenerationPointer(byte[] encoded)
		{
			return DecodeDocument(encoded, RetailImportDocumentKind.ActiveGenerationPointer,
				reader => new ActiveGenerationPointer(
					reader.ReadInt32(),
					reader.ReadRequiredString(),
					reader.ReadInt64(),
					reader.ReadRequiredString(),
					reader.ReadRequiredString(),
					reader.ReadRequiredString()),
				RetailImportErrorCode.ReceiptMismatch);
		}

		/// <summary>
		/// A corrupt journal is reported as CorruptJournal, unlike the other documents, which use
		/// ReceiptMismatch.
		/// </summary>
		internal static RetailOperationResult<RetailPublishJournal> DecodeRetailPublishJournal(
			byte[] encoded)
		{
			return DecodeDocument(encoded, RetailImportDocumentKind.PublishJournal,
				ReadJournal, RetailImportErrorCode.CorruptJournal);
		}

		internal static RetailOperationResult<RetailGenerationCatalog> DecodeRetailGenerationCatalog(
			byte[] encoded)
		{
			return DecodeDocument(encoded, RetailImportDocumentKind.GenerationCatalog,
				ReadGenerationCatalog, RetailImportErrorCode.ReceiptMismatch);
		}

		internal static RetailOperationResult<RetailGenerationReceipt> DecodeRetailGenerationReceipt(
			byte[] encoded)
		{
			return DecodeDocument(encoded, RetailImportDocumentKind.GenerationReceipt,
				ReadGenerationReceipt, RetailImportErrorCode.ReceiptMismatch);
		}

		internal static RetailOperationResult<RetailPendingSeal> DecodeRetailPendingSeal(
			byte[] encoded)
		{
			return DecodeDocument(encoded, RetailImportDocumentKind.PendingSeal,
				ReadPendingSeal, RetailImportErrorCode.ReceiptMismatch);
		}

		static RetailPublishJournal ReadJournal(PayloadReader reader)
		{
			var schemaVersion = reader.ReadInt32();
			// Enum casts accept any integer; no range check is made here.
			var state = (RetailPublishState)reader.ReadInt32();
			var epoch = reader.ReadInt64();
			var hasPrevious = reader.ReadBoolean();
			var previous = reader.ReadOptionalString();
			var proposed = reader.ReadRequiredString();
			var commitId = reader.ReadRequiredString();
			var sourcePendingId = reader.ReadOptionalString();
			var groupCount = reader.ReadCount(5);
			// The builder is sized to the exact count and the loop fills it until Count equals
			// Capacity, which MoveToImmutable requires.
			var groups = ImmutableArray.CreateBuilder<RetailContentGroup>(groupCount);
			while (groups.Count < groups.Capacity)
				groups.Add((RetailContentGroup)reader.ReadInt32());
			var pathCount = reader.ReadCount(4096);
			var paths = ImmutableArray.CreateBuilder<string>(pathCount);
			while (paths.Count < paths.Capacity)
				paths.Add(reader.ReadRequiredString());
			return new RetailPublishJournal(schemaVersion, state, epoch, hasPrevious, previous,
				proposed, commitId, sourcePendingId, groups.MoveToImmutable(), paths.MoveToImmutable());
		}

		static RetailPendingSeal ReadPendingSeal(PayloadReader reader)
		{
			var schemaVersion = reader.ReadInt32();
			var pendingId = reader.ReadRequiredString();
			// Out-of-range ticks make DateTimeOffset throw ArgumentOutOfRangeException, which
			// DecodeDocument turns into a failed result.
			var sealedAt = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
			var count = reader.ReadCount(4096);
			var artifacts = ImmutableArray.CreateBuilder<RetailPendingArtifact>(count);
			while (artifacts.Count < artifacts.Capacity)
			{
				artifacts.Add(new RetailPendingArtifact(
					reader.ReadInt32(),
					reader.ReadRequiredString(),
					reader.ReadRequiredString(),
					(RetailContentGroup)reader.ReadInt32(),
					reader.ReadInt64(),
					reader.ReadRequiredString()));
			}
			// TotalBytes is read in the last argument, after all artifacts, matching where Encode
			// writes it.
			return new RetailPendingSeal(schemaVersion, pendingId, sealedAt,
				artifacts.MoveToImmutable(), reader.ReadInt64());
		}

		static RetailGenerationCatalog ReadGenerationCatalog(PayloadReader reader)
		{
			var profile = (Ra2RuntimeProfileId)reader.ReadInt32();
			var contract = ReadContract(reader);
			var artifactCount = reader.ReadCount(4096);
			var artifacts = ImmutableArray.CreateBuilder<RetailCatalogArtifact>(artifactCount);
			while (artifacts.Count < artifacts.Capacity)
				artifacts.Add(ReadCatalogArtifact(reader));
			var groups = ReadGroups(reader);
			var maps = ReadMaps(reader);
			var usage = ReadUsage(reader);
			return new RetailGenerationCatalog(profile, contract,
				artifacts.MoveToImmutable(), groups, maps, usage);
		}

		static RetailGenerationReceipt ReadGenerationReceipt(PayloadReader reader)
		{
			var epoch = reader.ReadInt64();
			var commitId = reader.ReadRequiredString();
			var source = reader.ReadOptionalString();
			var profile = (Ra2RuntimeProfileId)reader.ReadInt32();
			var contract = ReadContract(reader);
			var filenameDigest = reader.ReadRequiredString();
			var archiveVersion = reader.ReadInt32();
			var mapVersion = reader.ReadInt32();
			var groups = ReadGroups(reader);
			var maps = ReadMaps(reader);
			var usage = ReadUsage(reader);
			return new RetailGenerationReceipt(epoch, commitId, source, profile, contract,
				filenameDigest, archiveVersion, mapVersion, groups, maps, usage);
		}

		/// <summary>
		/// Shared by catalog and receipt; ReadContract must read the same four fields in this
		/// order.
		/// </summary>
		static void WriteContract(PayloadWriter writer, Ra2RuntimeContract value)
		{
			writer.WriteInt32((int)value.ProfileId);
			writer.WriteRequiredString(value.ContractDigest);
			writer.WriteRequiredString(value.FilenameCatalogDigest);
			writer.WriteInt32(value.MapFormatVersion);
		}

		static Ra2RuntimeContract ReadContract(PayloadReader reader)
		{
			return new Ra2RuntimeContract((Ra2RuntimeProfileId)reader.ReadInt32(),
				reader.ReadRequiredString(), reader.ReadRequiredString(), reader.ReadInt32());
		}

		static void WriteCatalogArtifact(PayloadWriter writer, RetailCatalogArtifact value)
		{
			writer.WriteRequiredString(value.LogicalName);
			writer.WriteRequiredString(value.CanonicalGenerationRelativePath);
			writer.WriteInt32((int)value.Group);
			writer.WriteInt64(value.Length);
			writer.WriteRequiredString(value.Sha256);
		}

		static RetailCatalogArtifact ReadCatalogArtifact(PayloadReader reader)
		{
			return new RetailCatalogArtifact(reader.ReadRequiredString(),
				reader.ReadRequiredString(), (RetailContentGroup)reader.ReadInt32(),
				reader.ReadInt64(), reader.ReadRequiredString());
		}

		/// <summary>
		/// Per group the layout is group, state, recognition, optional failure, the counted
		/// entries, then ValidatorVersion last.
		/// </summary>
		static void WriteGroups(PayloadWriter writer, ImmutableArray<RetailGroupReceipt> values)
		{
			writer.WriteCount(values.Length);
			foreach (var value in values)
			{
				writer.WriteInt32((int)value.Group);
				writer.WriteInt32((int)value.State);
				writer.WriteInt32((int)value.Recognition);
				WriteFailure(writer, value.Failure);
				writer.WriteCount(value.Entries.Length);
				foreach (var entry in value.Entries)
				{
					writer.WriteRequiredString(entry.CanonicalRelativePath);
					writer.WriteInt64(entry.Length);
					writer.WriteRequiredString(entry.Sha256);
					writer.WriteOptionalString(entry.RecognizedEditionCode);
				}
				writer.WriteInt32(value.ValidatorVersion);
			}
		}

		/// <summary>
		/// At most 5 groups, each with at most 4096 entries.
		/// </summary>
		static ImmutableArray<RetailGroupReceipt> ReadGroups(PayloadReader reader)
		{
			var count = reader.ReadCount(5);
			var values = ImmutableArray.CreateBuilder<RetailGroupReceipt>(count);
			while (values.Count < values.Capacity)
			{
				var group = (RetailContentGroup)reader.ReadInt32();
				var state = (RetailGroupValidation)reader.ReadInt32();
				var recognition = (RetailEditionRecognition)reader.ReadInt32();
				var failure = ReadFailure(reader);
				var entryCount = reader.ReadCount(4096);
				var entries = ImmutableArray.CreateBuilder<RetailReceiptEntry>(entryCount);
				while (entries.Count < entries.Capacity)
				{
					entries.Add(new RetailReceiptEntry(reader.ReadRequiredString(),
						reader.ReadInt64(), reader.ReadRequiredString(),
						reader.ReadOptionalString()));
				}
				// ValidatorVersion is read after the entries, in the final constructor argument.
				values.Add(new RetailGroupReceipt(group, state, recognition, failure,
					entries.MoveToImmutable(), reader.ReadInt32()));
			}
			return values.MoveToImmutable();
		}

		/// <summary>
		/// A presence byte comes first; if present, the nullable group has its own presence byte
		/// before its value.
		/// </summary>
		static void WriteFailure(PayloadWriter writer, RetailImportFailure? value)
		{
			writer.WriteBoolean(value is not null);
			if (value is null)
				return;
			writer.WriteInt32((int)value.Code);
			writer.WriteBoolean(value.Group.HasValue);
			if (value.Group is { } group)
				writer.WriteInt32((int)group);
			writer.WriteOptionalString(value.SafeBasename);
			writer.WriteInt32((int)value.Diagnostic);
		}

		/// <summary>
		/// Mirrors WriteFailure, reading the group only when its presence byte is one.
		/// </summary>
		static RetailImportFailure? ReadFailure(PayloadReader reader)
		{
			if (!reader.ReadBoolean())
				return null;
			var code = (RetailImportErrorCode)reader.ReadInt32();
			RetailContentGroup? group = reader.ReadBoolean()
				? (RetailContentGroup)reader.ReadInt32()
				: null;
			var safeBasename = reader.ReadOptionalString();
			var diagnostic = (RetailImportDiagnosticCode)reader.ReadInt32();
			return new RetailImportFailure(code, group, safeBasename, diagnostic);
		}

		/// <summary>
		/// Two Int64 values then one Int32, read back in the same order by ReadUsage.
		/// </summary>
		static void WriteUsage(PayloadWriter writer, MapResidentUsage value)
		{
			writer.WriteInt64(value.MetadataBytes);
			writer.WriteInt64(value.StringBytes);
			writer.WriteInt32(value.StringEntries);
		}

		static MapResidentUsage ReadUsage(PayloadReader reader)
		{
			return new MapResidentUsage(reader.ReadInt64(), reader.ReadInt64(), reader.ReadInt32());
		}

		/// <summary>
		/// The map metadata is embedded as a length-prefixed canonical projection, and MapFormat is
		/// written again after it so ReadMaps can check that the two agree.
		/// </summary>
		static void WriteMaps(PayloadWriter writer, ImmutableArray<RetailMapReceipt> values)
		{
			writer.WriteCount(values.Length);
			foreach (var value in values)
			{
				writer.WriteRequiredString(value.LogicalName);
				writer.WriteRequiredString(value.SourceSha256);
				writer.WriteRequiredString(value.PackageSha256);
				writer.WriteInt64(value.CompressedBytes);
				writer.WriteRequiredString(value.MapUid);
				writer.WriteInt32((int)value.CompatibleProfiles);
				writer.WriteBytes(RetailMapResidentUsageMeterV1.EncodeCanonical(
					value.Metadata, value.MapFormat));
				writer.WriteInt32(value.EnvelopeVersion);
				writer.WriteInt32(value.ConverterVersion);
				writer.WriteInt32(value.MapFormat);
				writer.WriteInt64(value.RetainedMetadataBytes);
				writer.WriteInt64(value.RetainedStringBytes);
				writer.WriteInt32(value.RetainedStringEntries);
			}
		}

		static ImmutableArray<RetailMapReceipt> ReadMaps(PayloadReader reader)
		{
			// Up to 256 maps, with each metadata projection limited to 64 MiB.
			var count = reader.ReadCount(256);
			var values = ImmutableArray.CreateBuilder<RetailMapReceipt>(count);
			while (values.Count < values.Capacity)
			{
				var logicalName = reader.ReadRequiredString();
				var sourceSha256 = reader.ReadRequiredString();
				var packageSha256 = reader.ReadRequiredString();
				var compressed = reader.ReadInt64();
				var mapUid = reader.ReadRequiredString();
				var compatible = (Ra2MapCompatibleProfiles)reader.ReadInt32();
				var encodedMetadata = reader.ReadBytes(64 * 1024 * 1024);
				var metadata = ReadMapMetadata(encodedMetadata, out var mapFormat);
				var envelopeVersion = reader.ReadInt32();
				var converterVersion = reader.ReadInt32();
				var artifactFormat = reader.ReadInt32();
				// The format stored inside the checksummed projection must equal the separately
				// stored field.
				if (artifactFormat != mapFormat)
					throw new InvalidDataException("The map format disagrees with its authenticated projection.");
				// The last three reads are the retained metadata bytes, retained string bytes and
				// retained string entries.
				values.Add(new RetailMapReceipt(logicalName, sourceSha256, packageSha256,
					compressed, mapUid, compatible, metadata, envelopeVersion,
					converterVersion, artifactFormat, reader.ReadInt64(), reader.ReadInt64(),
					reader.ReadInt32()));
			}
			return values.MoveToImmutable();
		}

		/// <summary>
		/// Parses the nested projection, validates it through CreateValidated, then re-encodes it
		/// and requires identical bytes, so any encoding that parses to the same value but differs
		/// in bytes is rejected.
		/// </summary>
		static ValidatedMapMetadata ReadMapMetadata(byte[] encoded, out int mapFormat)
		{
			var reader = new MapMetadataReader(encoded);
			// Consumes the 5-byte projection header before the fields.
			reader.RequireMagicAndVersion();
			mapFormat = reader.ReadInt32();
			var title = reader.ReadRequiredString();
			var author = reader.ReadRequiredString();
			var categories = reader.ReadStrings(64);
			var theater = reader.ReadRequiredString();
			var gridType = (MapGridType)reader.ReadInt32();
			var mapSize = new int2(reader.ReadInt32(), reader.ReadInt32());
			var bounds = new Rectangle(reader.ReadInt32(), reader.ReadInt32(),
				reader.ReadInt32(), reader.ReadInt32());
			// Bounds: 63 players and 8 spawn cells.
			var playerCount = reader.ReadCount(63);
			var players = ImmutableArray.CreateBuilder<ValidatedMapPlayerMetadata>(playerCount);
			while (players.Count < players.Capacity)
				players.Add(ReadPlayer(reader));
			var spawnCount = reader.ReadCount(8);
			var spawns = ImmutableArray.CreateBuilder<CPos>(spawnCount);
			while (spawns.Count < spawns.Capacity)
				spawns.Add(reader.ReadCell());
			// Trailing bytes are rejected before the values are validated.
			reader.RequireEnd();
			var metadata = ValidatedMapMetadata.CreateValidated(title, author, categories,
				theater, gridType, mapSize, bounds, players.MoveToImmutable(),
				spawns.MoveToImmutable());
			var canonical = RetailMapResidentUsageMeterV1.EncodeCanonical(metadata, mapFormat);
			if (!canonical.AsSpan().SequenceEqual(encoded))
				throw new InvalidDataException("The map metadata projection is not canonical.");
			return metadata;
		}

		/// <summary>
		/// Reads each player field in the order the canonical encoder writes it; any change here
		/// must be mirrored there or the byte comparison in ReadMapMetadata fails.
		/// </summary>
		static ValidatedMapPlayerMetadata ReadPlayer(MapMetadataReader reader)
		{
			var name = reader.ReadRequiredString();
			var palette = reader.ReadOptionalString();
			var bot = reader.ReadOptionalString();
			var startingUnitsClass = reader.ReadOptionalString();
			var allowBots = reader.ReadBoolean();
			var playable = reader.ReadBoolean();
			var required = reader.ReadBoolean();
			var ownsWorld = reader.ReadBoolean();
			var spectating = reader.ReadBoolean();
			var nonCombatant = reader.ReadBoolean();
			var lockFaction = reader.ReadBoolean();
			var faction = reader.ReadOptionalString();
			var lockColor = reader.ReadBoolean();
			// Colour channels are stored as red, green, blue and alpha, then reordered for
			// FromArgb, which takes alpha first.
			var red = reader.ReadByte();
			var green = reader.ReadByte();
			var blue = reader.ReadByte();
			var alpha = reader.ReadByte();
			var homeLocation = reader.ReadCell();
			var lockSpawn = reader.ReadBoolean();
			var spawn = reader.ReadInt32();
			var lockTeam = reader.ReadBoolean();
			var team = reader.ReadInt32();
			var lockHandicap = reader.ReadBoolean();
			var handicap = reader.ReadInt32();
			var allies = reader.ReadStrings(63);
			var enemies = reader.ReadStrings(63);
			return ValidatedMapPlayerMetadata.CreateValidated(name, palette, bot, startingUnitsClass,
				allowBots, playable, required, ownsWorld, spectating,
				nonCombatant, lockFaction, faction, lockColor,
				Color.FromArgb(alpha, red, green, blue), homeLocation, lockSpawn, spawn,
				lockTeam, team, lockHandicap, handicap, allies, enemies);
		}

		/// <summary>
		/// Shared decode path: verify the envelope, run the document reader over the payload,
		/// require full consumption, and convert parse exceptions into failures.
		/// </summary>
		static RetailOperationResult<T> DecodeDocument<T>(
			byte[] encoded,
			RetailImportDocumentKind kind,
			Func<PayloadReader, T> read,
			RetailImportErrorCode corruptCode)
			where T : class
		{
			var envelope = DecodeEnvelope(encoded, kind);
			if (!envelope.Succeeded)
			{
				// UpdateRequired passes through unchanged; other envelope failures keep their
				// diagnostic but take the document's own corrupt code.
				return envelope.Failure!.Code == RetailImportErrorCode.UpdateRequired
					? RetailOperationResult<T>.Failed(envelope.Failure)
					: RetailOperationResult<T>.Failed(Failure(corruptCode,
						envelope.Failure.Diagnostic));
			}
			try
			{
				var reader = new PayloadReader(envelope.Value!);
				var value = read(reader);
				// Ensures the reader consumed the whole payload, so extra bytes after the last
				// field make the document fail.
				reader.RequireEnd();
				return RetailOperationResult<T>.Success(value);
			}
			catch (Exception exception) when (
				exception is ArgumentException or ArithmeticException or EndOfStreamException or InvalidDataException)
			{
				return RetailOperationResult<T>.Failed(Failure(
					corruptCode,
					RetailImportDiagnosticCode.MalformedEnvelope));
			}
		}

		/// <summary>
		/// Always uses ReceiptMismatch; DecodeDocument replaces that code with the
		/// document-specific one.
		/// </summary>
		static RetailOperationResult<ReadOnlyMemory<byte>> EnvelopeFailure(
			RetailImportDiagnosticCode diagnostic)
		{
			return RetailOperationResult<ReadOnlyMemory<byte>>.Failed(Failure(
				RetailImportErrorCode.ReceiptMismatch, diagnostic));
		}

		static RetailImportFailure Failure(
			RetailImportErrorCode code,
			RetailImportDiagnosticCode diagnostic)
		{
			return new RetailImportFailure(code, null, null, diagnostic);
		}

		/// <summary>
		/// Little-endian: 0x01020304 is written as bytes 04 03 02 01.
		/// </summary>
		static void WriteInt32(byte[] destination, int offset, int value)
		{
			var unsigned = unchecked((uint)value);
			destination[offset] = (byte)unsigned;
			destination[offset + 1] = (byte)(unsigned >> 8);
			destination[offset + 2] = (byte)(unsigned >> 16);
			destination[offset + 3] = (byte)(unsigned >> 24);
		}

		/// <summary>
		/// Same little-endian order over eight bytes, lowest byte first.
		/// </summary>
		static void WriteInt64(byte[] destination, int offset, long value)
		{
			var unsigned = unchecked((ulong)value);
			for (var i = 0; i < sizeof(long); i++)
				destination[offset + i] = (byte)(unsigned >> (i * 8));
		}

		/// <summary>
		/// The shift into bit 24 can set the sign bit, so negative values written by WriteInt32
		/// come back unchanged.
		/// </summary>
		static int ReadInt32(byte[] source, int offset)
		{
			return source[offset] |
				(source[offset + 1] << 8) |
				(source[offset + 2] << 16) |
				(source[offset + 3] << 24);
		}

		static long ReadInt64(byte[] source, int offset)
		{
			ulong value = 0;
			for (var i = 0; i < sizeof(long); i++)
				value |= (ulong)source[offset + i] << (i * 8);
			return unchecked((long)value);
		}

		/// <summary>
		/// Accumulates a payload in memory; every write appends at the end, so call order defines
		/// the format.
		/// </summary>
		sealed class PayloadWriter : IDisposable
		{
			readonly MemoryStream stream = new();

			/// <summary>
			/// Only 0 or 1 is written, matching the strict check in both readers.
			/// </summary>
			internal void WriteBoolean(bool value) => stream.WriteByte(value ? (byte)1 : (byte)0);
			internal void WriteCount(int count)
			{
				if (count < 0)
					throw new ArgumentOutOfRangeException(nameof(count));
				WriteInt32(count);
			}

			internal void WriteInt32(int value)
			{
				var buffer = new byte[sizeof(int)];
				RetailImportMetadataCodec.WriteInt32(buffer, 0, value);
				stream.Write(buffer);
			}

			internal void WriteInt64(long value)
			{
				var buffer = new byte[sizeof(long)];
				RetailImportMetadataCodec.WriteInt64(buffer, 0, value);
				stream.Write(buffer);
			}

			internal void WriteBytes(byte[] value)
			{
				if (value is null)
					throw new ArgumentNullException(nameof(value));
				// A byte array is stored as a non-negative count followed by its raw bytes.
				WriteCount(value.Length);
				stream.Write(value);
			}

			/// <summary>
			/// Layout is marker 0 for null, or marker 1 followed by an Int32 byte length and UTF-8
			/// bytes.
			/// </summary>
			internal void WriteOptionalString(string? value)
			{
				if (value is null)
				{
					stream.WriteByte(0);
					return;
				}
				var bytes = StrictUtf8.GetBytes(value);
				// An empty present string is refused because PayloadReader rejects a zero length,
				// so it could never be decoded.
				if (bytes.Length == 0)
					throw new ArgumentException("Present metadata strings cannot be empty.", nameof(value));
				stream.WriteByte(1);
				WriteInt32(bytes.Length);
				stream.Write(bytes);
			}

			internal void WriteRequiredString(string? value)
			{
				if (value is null)
					throw new ArgumentNullException(nameof(value));
				WriteOptionalString(value);
			}

			internal byte[] ToArray() => stream.ToArray();
			public void Dispose() => stream.Dispose();
		}

		/// <summary>
		/// Forward-only cursor over the payload; each read calls Require first, so a short buffer
		/// throws EndOfStreamException rather than reading past the end.
		/// </summary>
		sealed class PayloadReader(ReadOnlyMemory<byte> value)
		{
			int offset;

			internal int ReadInt32()
			{
				Require(sizeof(int));
				var span = value.Span;
				var result = span[offset] |
					(span[offset + 1] << 8) |
					(span[offset + 2] << 16) |
					(span[offset + 3] << 24);
				offset += sizeof(int);
				return result;
			}

			internal bool ReadBoolean()
			{
				Require(1);
				// Any byte other than 0 or 1 is rejected so that each value has exactly one
				// encoding.
				return value.Span[offset++] switch
				{
					0 => false,
					1 => true,
					_ => throw new InvalidDataException("A boolean must be encoded as zero or one."),
				};
			}

			internal int ReadCount(int maximum)
			{
				var count = ReadInt32();
				if (count < 0 || count > maximum)
					throw new InvalidDataException("A collection count is outside its closed bound.");
				return count;
			}

			internal long ReadInt64()
			{
				Require(sizeof(long));
				var span = value.Span;
				ulong result = 0;
				for (var i = 0; i < sizeof(long); i++)
					result |= (ulong)span[offset + i] << (i * 8);
				offset += sizeof(long);
				return unchecked((long)result);
			}

			/// <summary>
			/// Example: bytes 01 03 00 00 00 61 62 63 decode to "abc" and advance the offset by 8.
			/// </summary>
			internal string? ReadOptionalString()
			{
				Require(1);
				var marker = value.Span[offset++];
				if (marker == 0)
					return null;
				if (marker != 1)
					throw new InvalidDataException("A string presence marker is not canonical.");
				var length = ReadInt32();
				// A zero length is rejected to mirror the writer, which never emits one.
				if (length <= 0 || length > MaximumPayloadLength)
					throw new InvalidDataException("A string byte length is outside V1 bounds.");
				Require(length);
				var result = StrictUtf8.GetString(value.Span.Slice(offset, length));
				offset += length;
				return result;
			}

			internal string ReadRequiredString()
			{
				return ReadOptionalString() ??
					throw new InvalidDataException("A required metadata string is absent.");
			}

			internal byte[] ReadBytes(int maximum)
			{
				// The length goes through ReadCount, so negative or over-limit lengths are
				// rejected before any bytes are copied.
				var length = ReadCount(maximum);
				Require(length);
				var result = value.Span.Slice(offset, length).ToArray();
				offset += length;
				return result;
			}

			internal void RequireEnd()
			{
				if (offset != value.Length)
					throw new InvalidDataException("The metadata payload has trailing bytes.");
			}

			/// <summary>
			/// Written as count &gt; Length - offset so that offset + count can never overflow.
			/// </summary>
			void Require(int count)
			{
				if (count < 0 || count > value.Length - offset)
					throw new EndOfStreamException("The metadata payload is truncated.");
			}
		}

		/// <summary>
		/// Separate reader for the nested map projection, with its own 5-byte header and a 64 KiB
		/// cap per string.
		/// </summary>
		sealed class MapMetadataReader(byte[] value)
		{
			/// <summary>
			/// The field shadows the primary constructor parameter and adds a null check.
			/// </summary>
			readonly byte[] value = value ?? throw new ArgumentNullException(nameof(value));
			int offset;

			internal void RequireMagicAndVersion()
			{
				Require(5);
				// The header must be the four ASCII bytes N, H, R, M followed by version 1; the &&
				// chain stops at the first mismatch and throws.
				if (value[offset++] != (byte)'N' || value[offset++] != (byte)'H' ||
					value[offset++] != (byte)'R' || value[offset++] != (byte)'M' ||
					value[offset++] != 1)
				{
					throw new InvalidDataException("The map metadata projection header is invalid.");
				}
			}

			internal byte ReadByte()
			{
				Require(1);
				return value[offset++];
			}

			internal bool ReadBoolean() => ReadByte() switch
			{
				0 => false,
				1 => true,
				_ => throw new InvalidDataException("A map boolean must be zero or one."),
			};

			internal int ReadInt32()
			{
				Require(sizeof(int));
				var result = RetailImportMetadataCodec.ReadInt32(value, offset);
				offset += sizeof(int);
				return result;
			}

			internal int ReadCount(int maximum)
			{
				var count = ReadInt32();
				if (count < 0 || count > maximum)
					throw new InvalidDataException("A map collection count is outside its closed bound.");
				return count;
			}

			internal string? ReadOptionalString()
			{
				var marker = ReadByte();
				if (marker == 0)
					return null;
				if (marker != 1)
					throw new InvalidDataException("A map string presence marker is not canonical.");
				// Lengths go through ReadCount, so negative values and lengths over 65536 are
				// rejected before the zero check.
				var length = ReadCount(65536);
				if (length == 0)
					throw new InvalidDataException("A present map string cannot be empty.");
				Require(length);
				var result = StrictUtf8.GetString(value, offset, length);
				offset += length;
				return result;
			}

			internal string ReadRequiredString()
			{
				return ReadOptionalString() ??
					throw new InvalidDataException("A required map string is absent.");
			}

			/// <summary>
			/// Reads a count, then that many required strings into an exactly sized builder.
			/// </summary>
			internal ImmutableArray<string> ReadStrings(int maximum)
			{
				var count = ReadCount(maximum);
				var values = ImmutableArray.CreateBuilder<string>(count);
				while (values.Count < values.Capacity)
					values.Add(ReadRequiredString());
				return values.MoveToImmutable();
			}

			/// <summary>
			/// Builds a CPos and reads its components back, rejecting any x, y or layer that does
			/// not survive that round trip unchanged.
			/// </summary>
			internal CPos ReadCell()
			{
				var x = ReadInt32();
				var y = ReadInt32();
				var layer = ReadByte();
				var cell = new CPos(x, y, layer);
				if (cell.X != x || cell.Y != y || cell.Layer != layer)
					throw new InvalidDataException("A map cell cannot be represented canonically.");
				return cell;
			}

			internal void RequireEnd()
			{
				if (offset != value.Length)
					throw new InvalidDataException("The map metadata projection has trailing bytes.");
			}

			/// <summary>
			/// Same overflow-free bounds check as in PayloadReader.
			/// </summary>
			void Require(int count)
			{
				if (count < 0 || count > value.Length - offset)
					throw new EndOfStreamException("The map metadata projection is truncated.");
			}
		}
	}
}
