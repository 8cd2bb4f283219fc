/*
 * Maps each durable-storage location of the retail import to a V1PathToken, and checks the
 * identifiers and relative paths those locations are built from. Each factory method validates its
 * inputs, builds a slash-separated canonical path, and passes it with its kind, generation id,
 * epoch and nonce to MintToken, the only caller of the private issuer. Consumers read a token's
 * path back only through DurableAdapterResolver. ResolveUnderRoot turns a canonical path into an
 * absolute one beneath a fixed root. The Create*Id helpers produce exactly the text forms that the
 * Validate* helpers accept, so ids minted here pass validation.
 */
using System;
using System.IO;
using System.Text;

namespace ZenlaTec.Mods.RA2.Content
{
	internal static class RetailImportPaths
	{
		const string ProcessLockName = "import.lock";
		const string ActivePointerName = "active.ptr";
		const string PublishJournalName = "publish.journal";
		const string GenerationsDirectoryName = "generations";
		const string QuarantineDirectoryName = "quarantine";
		const string PendingDirectoryName = "pending";
		const string PendingItemsDirectoryName = "items";
		const string ContentDirectoryName = "content";
		const string CatalogName = "catalog.bin";
		const string ReceiptsName = "receipts.bin";
		const string SealName = "seal.bin";
		const string ConsumeMarkerName = "consume.marker";
		const string LegacyMigrationMarkerName = "legacy-migration.marker";

		/// <summary>
		/// Field widths checked below: a Guid formatted with "N" is 32 hex digits, an epoch is
		/// zero-padded to 20 digits, a SHA-256 digest is 64 hex digits and a map UID is 40 hex
		/// digits.
		/// </summary>
		const int GuidTokenLength = 32;
		const int GenerationEpochLength = 20;
		const int Sha256Length = 64;
		const int MapUidLength = 40;
		/// <summary>
		/// Both limits count UTF-8 bytes, not chars: 2049 two-byte characters are 4098 bytes and
		/// fail even though the string is only 2049 chars long.
		/// </summary>
		const int MaximumRelativePathBytes = 4096;
		const int MaximumComponentBytes = 255;
		/// <summary>
		/// No byte-order mark, and invalid input throws, so counting the bytes of a string that
		/// holds an unpaired surrogate raises EncoderFallbackException instead of substituting a
		/// character.
		/// </summary>
		static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

		/// <summary>
		/// Private reference that Issuer.Create and Issuer.Issue compare against, so only this
		/// class can obtain a working issuer and mint tokens.
		/// </summary>
		static readonly object IssuerKey = new object();
		static readonly V1PathToken.Issuer TokenIssuer = V1PathToken.Issuer.Create(IssuerKey);

		internal static DurableAdapterResolver CreateDurableAdapterResolver()
		{
			return new DurableAdapterResolver();
		}

		internal static V1PathToken ProcessLockPath()
		{
			return Fixed(RetailImportV1PathKind.ProcessLock, ProcessLockName);
		}

		internal static V1PathToken ActivePointerPath()
		{
			return Fixed(RetailImportV1PathKind.ActivePointer, ActivePointerName);
		}

		internal static V1PathToken PublishJournalPath()
		{
			return Fixed(RetailImportV1PathKind.PublishJournal, PublishJournalName);
		}

		internal static V1PathToken GenerationsDirectoryPath()
		{
			return Fixed(
				RetailImportV1PathKind.GenerationsDirectory, GenerationsDirectoryName);
		}

		internal static V1PathToken QuarantineDirectoryPath()
		{
			return Fixed(
				RetailImportV1PathKind.QuarantineDirectory, QuarantineDirectoryName);
		}

		/// <summary>
		/// Quarantine tokens carry the nonce but no generation, giving paths such as
		/// quarantine/q-&lt;32 hex digits&gt;; the nonce check runs as an argument, before the path
		/// string is built.
		/// </summary>
		internal static V1PathToken QuarantineEntryPath(Guid nonzeroNonce)
		{
			return MintToken(
				RetailImportV1PathKind.QuarantineEntry,
				null,
				0,
				ValidateQuarantineNonce(nonzeroNonce),
				"quarantine/q-" + nonzeroNonce.ToString("N"));
		}

		internal static V1PathToken PendingDirectoryPath()
		{
			return Fixed(
				RetailImportV1PathKind.PendingDirectory, PendingDirectoryName);
		}

		internal static V1PathToken PendingItemsDirectoryPath()
		{
			return Fixed(RetailImportV1PathKind.PendingItemsDirectory, "pending/items");
		}

		/// <summary>
		/// Generation paths take the id together with the epoch it must encode; if the two disagree
		/// the call throws, so a caller cannot address another epoch's directory.
		/// </summary>
		internal static V1PathToken GenerationDirectoryPath(string generationId, long expectedEpoch)
		{
			return Generation(
				RetailImportV1PathKind.GenerationDirectory,
				generationId,
				expectedEpoch,
				null);
		}

		internal static V1PathToken GenerationContentDirectoryPath(string generationId, long expectedEpoch)
		{
			return Generation(
				RetailImportV1PathKind.GenerationContentDirectory,
				generationId,
				expectedEpoch,
				ContentDirectoryName);
		}

		internal static V1PathToken GenerationCatalogPath(string generationId, long expectedEpoch)
		{
			return Generation(
				RetailImportV1PathKind.GenerationCatalog,
				generationId,
				expectedEpoch,
				CatalogName);
		}

		internal static V1PathToken GenerationReceiptsPath(string generationId, long expectedEpoch)
		{
			return Generation(
				RetailImportV1PathKind.GenerationReceipts,
				generationId,
				expectedEpoch,
				ReceiptsName);
		}

		/// <summary>
		/// Only the six fixed retail archive paths or a map archive are accepted, nested as
		/// generations/&lt;id&gt;/content/&lt;relative path&gt;.
		/// </summary>
		internal static V1PathToken GenerationArtifactPath(
			string generationId,
			long expectedEpoch,
			string canonicalGenerationRelativePath)
		{
			var validatedGenerationId = ValidateGenerationId(
				generationId, expectedEpoch, "generationId");
			var relativePath = ValidateGenerationRelativePath(
				canonicalGenerationRelativePath, "canonicalGenerationRelativePath");
			return MintToken(
				RetailImportV1PathKind.GenerationArtifact,
				validatedGenerationId,
				expectedEpoch,
				Guid.Empty,
				"generations/" + validatedGenerationId + "/content/" + relativePath);
		}

		/// <summary>
		/// Pending item directories sit under pending/items, named by a one-letter prefix and the
		/// nonce in N format: the staging methods use s, the sealed methods p and the tombstone
		/// method t.
		/// </summary>
		internal static V1PathToken PendingStagingDirectoryPath(Guid nonzeroNonce)
		{
			return Pending(RetailImportV1PathKind.PendingStagingDirectory, nonzeroNonce, "s", null);
		}

		internal static V1PathToken PendingStagingContentDirectoryPath(Guid nonzeroNonce)
		{
			return Pending(
				RetailImportV1PathKind.PendingStagingContentDirectory,
				nonzeroNonce,
				"s",
				ContentDirectoryName);
		}

		internal static V1PathToken PendingStagingArtifactPath(
			Guid nonzeroNonce,
			string canonicalStagedRelativePath)
		{
			return PendingArtifact(
				RetailImportV1PathKind.PendingStagingArtifact,
				nonzeroNonce,
				"s",
				canonicalStagedRelativePath);
		}

		internal static V1PathToken PendingStagingSealPath(Guid nonzeroNonce)
		{
			return Pending(RetailImportV1PathKind.PendingStagingSeal, nonzeroNonce, "s", SealName);
		}

		internal static V1PathToken PendingSealedDirectoryPath(Guid nonzeroNonce)
		{
			return Pending(RetailImportV1PathKind.PendingSealedDirectory, nonzeroNonce, "p", null);
		}

		internal static V1PathToken PendingSealedContentDirectoryPath(Guid nonzeroNonce)
		{
			return Pending(
				RetailImportV1PathKind.PendingSealedContentDirectory,
				nonzeroNonce,
				"p",
				ContentDirectoryName);
		}

		internal static V1PathToken PendingSealedArtifactPath(
			Guid nonzeroNonce,
			string canonicalStagedRelativePath)
		{
			return PendingArtifact(
				RetailImportV1PathKind.PendingSealedArtifact,
				nonzeroNonce,
				"p",
				canonicalStagedRelativePath);
		}

		internal static V1PathToken PendingSealPath(Guid nonzeroNonce)
		{
			return Pending(RetailImportV1PathKind.PendingSeal, nonzeroNonce, "p", SealName);
		}

		internal static V1PathToken PendingTombstonePath(Guid nonzeroNonce)
		{
			return Pending(RetailImportV1PathKind.PendingTombstone, nonzeroNonce, "t", null);
		}

		internal static V1PathToken PendingConsumeMarkerPath()
		{
			return Fixed(
				RetailImportV1PathKind.PendingConsumeMarker, "pending/consume.marker");
		}

		internal static V1PathToken PendingLegacyMigrationMarkerPath()
		{
			return Fixed(
				RetailImportV1PathKind.PendingLegacyMigrationMarker,
				"pending/legacy-migration.marker");
		}

		/// <summary>
		/// Fixed locations store a null generation id, epoch 0 and an empty nonce, so
		/// TryGetGenerationIdentity and TryGetPendingIdentity both return false for them.
		/// </summary>
		static V1PathToken Fixed(RetailImportV1PathKind kind, string canonicalRelativePath)
		{
			return MintToken(kind, null, 0, Guid.Empty, canonicalRelativePath);
		}

		/// <summary>
		/// For example, GenerationCatalogPath(id, 7) with a valid id yields
		/// generations/g-00000000000000000007-&lt;32 hex&gt;/catalog.bin; a null child addresses
		/// the generation directory itself.
		/// </summary>
		static V1PathToken Generation(
			RetailImportV1PathKind kind,
			string generationId,
			long expectedEpoch,
			string? child)
		{
			var validatedGenerationId = ValidateGenerationId(generationId, expectedEpoch, "generationId");
			var path = "generations/" + validatedGenerationId;
			if (child != null)
				path += "/" + child;
			return MintToken(kind, validatedGenerationId, expectedEpoch, Guid.Empty, path);
		}

		/// <summary>
		/// The nonce is checked before the path is formed, so no pending token holds an empty
		/// nonce; a null child addresses the item directory itself.
		/// </summary>
		static V1PathToken Pending(
			RetailImportV1PathKind kind,
			Guid nonce,
			string prefix,
			string? child)
		{
			ValidateNonce(nonce, "nonce");
			var path = "pending/items/" + prefix + "-" + nonce.ToString("N");
			if (child != null)
				path += "/" + child;
			return MintToken(kind, null, 0, nonce, path);
		}

		static V1PathToken MintToken(
			RetailImportV1PathKind kind,
			string? generationId,
			long epoch,
			Guid nonce,
			string canonicalRelativePath)
		{
			// Keep the static issuer instance in the importer/durable-storage mapping
			// boundary. Tests exercise RetailImportPaths' reachable surface and inspect
			// names/existence, but they cannot forge a bound resolution token.
			return TokenIssuer.Issue(kind, generationId, epoch, nonce, canonicalRelativePath);
		}


		/// <summary>
		/// The staged path must satisfy both the canonical path rules and the RetailStagingTarget
		/// leaf grammar before it is nested under content/.
		/// </summary>
		static V1PathToken PendingArtifact(
			RetailImportV1PathKind kind,
			Guid nonce,
			string prefix,
			string canonicalStagedRelativePath)
		{
			var relativePath = ValidateStagedRelativePath(
				canonicalStagedRelativePath, "canonicalStagedRelativePath");
			return Pending(kind, nonce, prefix, "content/" + relativePath);
		}

		static void ValidateNonce(Guid nonce, string parameterName)
		{
			if (nonce == Guid.Empty)
				throw new ArgumentException("A nonzero pending nonce is required.", parameterName);
		}

		static Guid ValidateQuarantineNonce(Guid nonce)
		{
			ValidateNonce(nonce, "nonce");
			return nonce;
		}

		internal static string NewGenerationId(long epoch)
		{
			return CreateGenerationId(epoch, Guid.NewGuid());
		}

		internal static string NewCommitId()
		{
			return CreateCommitId(Guid.NewGuid());
		}

		internal static string NewPendingId()
		{
			return CreatePendingId(Guid.NewGuid());
		}

		/// <summary>
		/// Builds g-, the epoch zero-padded to 20 digits, a dash and the 32-digit Guid; epoch 7
		/// gives g-00000000000000000007-&lt;hex&gt;, 55 characters in all, the exact shape
		/// ValidateGenerationId requires.
		/// </summary>
		internal static string CreateGenerationId(long epoch, Guid guid)
		{
			if (epoch < 0)
				throw new ArgumentOutOfRangeException(nameof(epoch));
			return "g-" + epoch.ToString("D20", System.Globalization.CultureInfo.InvariantCulture) +
				"-" + ValidateGuid(guid, nameof(guid));
		}

		internal static string CreateCommitId(Guid guid)
		{
			return "c-" + ValidateGuid(guid, nameof(guid));
		}

		internal static string CreatePendingId(Guid guid)
		{
			return "p-" + ValidateGuid(guid, nameof(guid));
		}

		internal static string ValidateGenerationId(string value, long expectedEpoch, string parameterName)
		{
			if (expectedEpoch < 0)
				throw new ArgumentOutOfRangeException(nameof(expectedEpoch));
			// Validate against the known shape before slicing. Generation names are
			// path identities, so prefixes and prefix-expanded spoofs must not pass.
			if (value == null || value.Length != 2 + GenerationEpochLength + 1 + GuidTokenLength ||
				!value.StartsWith("g-", StringComparison.Ordinal) || value[22] != '-')
				throw InvalidIdentity(parameterName);
			// Characters 2 through 21 hold the epoch; the ASCII-digit check and NumberStyles.None
			// exclude signs and spaces, and a 20-digit value above long.MaxValue fails TryParse.
			// The parsed value must equal expectedEpoch exactly.
			var epoch = value.Substring(2, GenerationEpochLength);
			if (!IsAsciiDigits(epoch) || !long.TryParse(
				epoch,
				System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture,
				out var parsed) || parsed != expectedEpoch)
				throw InvalidIdentity(parameterName);
			// The 32 characters after the dash at index 22 must form a nonzero lowercase hex Guid
			// token.
			ValidateGuidToken(value[23..], parameterName);
			return value;
		}

		internal static string ValidateCommitId(string value, string parameterName)
		{
			return ValidatePrefixedGuid(value, 'c', parameterName);
		}

		internal static string ValidatePendingId(string value, string parameterName)
		{
			return ValidatePrefixedGuid(value, 'p', parameterName);
		}

		/// <summary>
		/// Null is returned as null; any non-null value must be a well-formed pending id.
		/// </summary>
		internal static string? ValidateOptionalPendingId(string? value, string parameterName)
		{
			return value == null ? null : ValidatePendingId(value, parameterName);
		}

		/// <summary>
		/// Uppercase hex digits are rejected, so each digest has only one accepted spelling.
		/// </summary>
		internal static string ValidateSha256(string value, string parameterName)
		{
			return ValidateLowercaseHex(value, Sha256Length, parameterName);
		}

		internal static string ValidateMapUid(string value, string parameterName)
		{
			// This is deliberately lowercase-only: differently cased SHA-1 spellings
			// would otherwise name distinct paths on case-sensitive Linux/macOS while
			// colliding on case-insensitive Windows.
			return ValidateLowercaseHex(value, MapUidLength, parameterName);
		}

		/// <summary>
		/// Accepts a non-empty NFC string of slash-separated components with no leading or trailing
		/// slash, no backslash, NUL, colon, control, line or paragraph separator character, no
		/// empty, . or .. component, at most 4096 UTF-8 bytes overall and 255 per component. For
		/// example, a/b passes while a//b, ./a and C:/a fail.
		/// </summary>
		internal static string ValidateCanonicalRelativePath(string value, string parameterName)
		{
			try
			{
				if (string.IsNullOrEmpty(value) || value[0] == '/' || value[^1] == '/' ||
					value.IndexOfAny(new[] { '\\', '\0', ':' }) >= 0 ||
					!value.IsNormalized(NormalizationForm.FormC) ||
					StrictUtf8.GetByteCount(value) > MaximumRelativePathBytes)
					throw InvalidPath(parameterName);
				foreach (var ch in value)
					if (char.IsControl(ch) || ch == '\u2028' || ch == '\u2029')
						throw InvalidPath(parameterName);
				foreach (var component in value.Split('/'))
					if (component.Length == 0 || component == "." || component == ".." ||
						StrictUtf8.GetByteCount(component) > MaximumComponentBytes)
						throw InvalidPath(parameterName);
				return value;
			}
			catch (EncoderFallbackException)
			{
				throw InvalidPath(parameterName);
			}
			// Rethrow only exceptions minted by this helper. Foreign argument exceptions
			// must not be laundered into caller-controlled path validation failures.
			catch (ArgumentException exception) when (exception.ParamName == null)
			{
				throw InvalidPath(parameterName);
			}
		}

		internal static string ValidateStagedRelativePath(string value, string parameterName)
		{
			var relativePath = ValidateCanonicalRelativePath(value, parameterName);
			// Reuse the cross-platform retail leaf grammar so upper and lowercase SHA-1 spellings
			// can never name two case-distinct files on Linux/macOS and one Windows leaf.
			_ = new RetailStagingTarget(relativePath);
			return relativePath;
		}

		/// <summary>
		/// Accepts only the six fixed retail archive paths or maps/&lt;40 lowercase hex&gt;.oramap,
		/// which is 52 characters long; any other canonical path throws.
		/// </summary>
		internal static string ValidateGenerationRelativePath(string value, string parameterName)
		{
			var relativePath = ValidateCanonicalRelativePath(value, parameterName);
			if (relativePath is "base/language.mix" or "base/ra2.mix" or "ra2-music/theme.mix" or
				"yuri/langmd.mix" or "yuri/ra2md.mix" or "yuri-music/thememd.mix")
				return relativePath;
			if (relativePath.Length == "maps/".Length + MapUidLength + ".oramap".Length &&
				relativePath.StartsWith("maps/", StringComparison.Ordinal) &&
				relativePath.EndsWith(".oramap", StringComparison.Ordinal))
			{
				var mapUid = relativePath.Substring("maps/".Length, MapUidLength);
				try
				{
					ValidateMapUid(mapUid, parameterName);
					return relativePath;
				}
				catch (ArgumentException)
				{
					throw InvalidPath(parameterName);
				}
			}
			throw InvalidPath(parameterName);
		}

		// V1 runtime generations persist this exact project path. Derive it from
		// the retail evidence record so no caller can invent a parallel grammar.
		internal static string ValidateGenerationRelativePath(
			string value,
			RetailContentGroup group,
			string logicalName,
			string parameterName)
		{
			var relativePath = ValidateGenerationRelativePath(value, parameterName);
			// For the Maps group, a malformed logicalName makes MapRelativePath throw its own
			// identity error for mapUid; any other unmatched group or name yields null, which
			// never equals a validated path and so throws.
			var expected = group switch
			{
				RetailContentGroup.Base when logicalName is "language.mix" or "ra2.mix" =>
					"base/" + logicalName,
				RetailContentGroup.Ra2Music when logicalName == "theme.mix" =>
					"ra2-music/theme.mix",
				RetailContentGroup.Yuri when logicalName is "langmd.mix" or "ra2md.mix" =>
					"yuri/" + logicalName,
				RetailContentGroup.YuriMusic when logicalName == "thememd.mix" =>
					"yuri-music/thememd.mix",
				RetailContentGroup.Maps => MapRelativePath(logicalName),
				_ => null,
			};
			if (!StringComparer.Ordinal.Equals(relativePath, expected))
				throw InvalidPath(parameterName);
			return relativePath;
		}

		internal static string MapRelativePath(string mapUid)
		{
			return "maps/" + ValidateMapUid(mapUid, nameof(mapUid)) + ".oramap";
		}

		/// <summary>
		/// Combines a validated canonical path onto a fully qualified root one segment at a time,
		/// normalizes the result with GetFullPath and requires it to still lie strictly inside the
		/// root.
		/// </summary>
		internal static string ResolveUnderRoot(string fixedRoot, string canonicalRelativePath)
		{
			if (string.IsNullOrEmpty(fixedRoot) || !Path.IsPathFullyQualified(fixedRoot))
				throw new ArgumentException("A fixed storage root is required.", nameof(fixedRoot));
			var relativePath = ValidateCanonicalRelativePath(canonicalRelativePath, nameof(canonicalRelativePath));
			try
			{
				var root = Path.GetFullPath(fixedRoot);
				var resolved = root;
				var segments = relativePath.Split('/');
				// Canonical paths are already platform-independent. Let Path.Combine rewrite
				// separators for the current OS; never do a textual slash replacement.
				foreach (var segment in segments)
					resolved = Path.Combine(resolved, segment);
				var finalPath = Path.GetFullPath(resolved);
				var comparison = OperatingSystem.IsWindows()
					? StringComparison.OrdinalIgnoreCase
					: StringComparison.Ordinal;
				// Appending the separator stops a sibling such as /data/root2 from passing as a
				// child of /data/root, and a path equal to the root itself fails; on Windows the
				// prefix test ignores case.
				var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
					? root
					: root + Path.DirectorySeparatorChar;
				if (!finalPath.StartsWith(rootWithSeparator, comparison))
					throw InvalidPath(nameof(canonicalRelativePath));
				return finalPath;
			}
			catch (Exception exception) when (exception is IOException ||
				exception is NotSupportedException || exception is System.Security.SecurityException)
			{
				throw InvalidPath(nameof(canonicalRelativePath));
			}
		}

		/// <summary>
		/// The empty Guid is refused; any other Guid is written as 32 lowercase hex digits with no
		/// dashes.
		/// </summary>
		static string ValidateGuid(Guid value, string parameterName)
		{
			if (value == Guid.Empty)
				throw InvalidIdentity(parameterName);
			return value.ToString("N", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Commit and pending ids are 34 characters: the prefix letter, a dash and a 32-digit Guid
		/// token.
		/// </summary>
		static string ValidatePrefixedGuid(string value, char prefix, string parameterName)
		{
			// The two-character prefix is also part of the identity; accept only
			// exact runtime-minted names rather than arbitrary prefixed hex strings.
			if (value == null || value.Length != 2 + GuidTokenLength || value[0] != prefix || value[1] != '-')
				throw InvalidIdentity(parameterName);
			ValidateGuidToken(value[2..], parameterName);
			return value;
		}

		/// <summary>
		/// Besides length and casing, the token may not be all zeros, which matches the refusal of
		/// Guid.Empty when ids are created.
		/// </summary>
		static void ValidateGuidToken(string value, string parameterName)
		{
			ValidateLowercaseHex(value, GuidTokenLength, parameterName);
			if (value == new string('0', GuidTokenLength))
				throw InvalidIdentity(parameterName);
		}

		static string ValidateLowercaseHex(string value, int length, string parameterName)
		{
			if (value == null || value.Length != length)
				throw InvalidIdentity(parameterName);
			foreach (var ch in value)
				if (!IsLowercaseHex(ch))
					throw InvalidIdentity(parameterName);
			return value;
		}

		static bool IsAsciiDigits(string value)
		{
			foreach (var ch in value)
				if (ch < '0' || ch > '9')
					return false;
			return true;
		}

		static bool IsLowercaseHex(char value)
		{
			return value is >= '0' and <= '9' or >= 'a' and <= 'f';
		}

		static ArgumentException InvalidIdentity(string parameterName)
		{
			return new ArgumentException("The storage identity is not canonical.", parameterName);
		}

		static ArgumentException InvalidPath(string parameterName)
		{
			return new ArgumentException("The path is not a canonical root-relative path.", parameterName);
		}

		/// <summary>
		/// The constructor is private, so Issuer.Issue is the only way to create a token, and only
		/// RetailImportPaths can reach a working issuer.
		/// </summary>
		internal sealed class V1PathToken
		{
			// Capability stores the complete identity, but publicly reports only the
			// logical kind. The adapter below is the sole string-path resolver.
			private readonly string? generationId;
			private readonly long epoch;
			private readonly Guid nonce;
			private readonly string canonicalRelativePath;

			private V1PathToken(
				RetailImportV1PathKind kind,
				string? generationId,
				long epoch,
				Guid nonce,
				string canonicalRelativePath)
			{
				Kind = kind;
				this.generationId = generationId;
				this.epoch = epoch;
				this.nonce = nonce;
				this.canonicalRelativePath = canonicalRelativePath;
			}

			internal RetailImportV1PathKind Kind { get; }

			/// <summary>
			/// Compares every field, with ordinal string comparison, so two tokens minted
			/// separately for the same location match.
			/// </summary>
			internal bool Matches(V1PathToken? other)
			{
				return other != null && Kind == other.Kind && epoch == other.epoch &&
					nonce == other.nonce && StringComparer.Ordinal.Equals(generationId, other.generationId) &&
					StringComparer.Ordinal.Equals(canonicalRelativePath, other.canonicalRelativePath);
			}

			/// <summary>
			/// Returns true only for tokens with a generation id; the others still copy out their
			/// stored null id and epoch 0.
			/// </summary>
			internal bool TryGetGenerationIdentity(out string? value, out long valueEpoch)
			{
				value = generationId;
				valueEpoch = epoch;
				return generationId != null && epoch >= 0;
			}

			/// <summary>
			/// Returns true for any token minted with a nonzero nonce, which covers both pending
			/// and quarantine tokens.
			/// </summary>
			internal bool TryGetPendingIdentity(out Guid valueNonce)
			{
				valueNonce = nonce;
				return nonce != Guid.Empty;
			}

			// Exact-match publish verification also owns resolution through the
			// same nonpublic token boundary.
			internal string ResolveFor(DurableAdapterResolver resolver)
			{
				// The resolver serves only as the required argument; its state is not read, and
				// the stored relative path comes back unchanged.
				if (resolver == null)
					throw new ArgumentNullException(nameof(resolver));
				return canonicalRelativePath;
			}

			internal sealed class Issuer
			{
				readonly object key;

				private Issuer(object key)
				{
					this.key = key;
				}

				/// <summary>
				/// The key is compared by reference, so no other object can produce an issuer.
				/// </summary>
				internal static Issuer Create(object key)
				{
					if (key != RetailImportPaths.IssuerKey)
						throw new InvalidOperationException("Only RetailImportPaths may mint path tokens.");
					return new Issuer(key);
				}

				internal V1PathToken Issue(
					RetailImportV1PathKind kind,
					string? generationId,
					long epoch,
					Guid nonce,
					string canonicalRelativePath)
				{
					if (key != RetailImportPaths.IssuerKey)
						throw new InvalidOperationException("The token issuer is invalid.");
					return new V1PathToken(kind, generationId, epoch, nonce, canonicalRelativePath);
				}
			}
		}

		/// <summary>
		/// Holds no state; Resolve rejects a null token and returns the token's canonical relative
		/// path through ResolveFor.
		/// </summary>
		internal sealed class DurableAdapterResolver
		{
			internal string Resolve(V1PathToken token)
			{
				if (token == null)
					throw new ArgumentNullException(nameof(token));
				return token.ResolveFor(this);
			}
		}
	}
}
