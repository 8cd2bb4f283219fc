/*
 * Computes a SHA-256 fingerprint of the inputs that an RA2 runtime profile depends on.
 * BuildExpected first checks the deadline, then uses TryValidateContext to check that the
 * manifest, inventory and version numbers fit the profile. It then writes those inputs into a
 * memory stream through the Write helpers and hashes the bytes into a lowercase hex digest.
 * Integers are written little-endian, strings as length-prefixed strict UTF-8, and digests as
 * decoded bytes, so equal inputs give equal bytes. Exceptions raised while writing are returned as
 * failed results.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZenlaTec.Mods.RA2.Content;

internal sealed class Ra2RuntimeContractBuilder
{
	private const string ContractMagic = "ZenlaTec.RA2RuntimeContract";
	private const int ContractSchemaVersion = 1;
	/// <summary>
	/// This encoder writes no byte-order mark and throws on invalid surrogates; BuildExpected
	/// catches that throw and reports it as a profile mismatch.
	/// </summary>
	private static readonly UTF8Encoding StrictUtf8 = new(false, true);
	/// <summary>
	/// Each profile's manifest must list exactly these include files, in this order.
	/// </summary>
	private static readonly ImmutableArray<string> BaseFragments =
		ImmutableArray.Create("manifest/common.yaml", "manifest/gameplay-base.yaml",
			"manifest/filesystem-ios-base.yaml");
	private static readonly ImmutableArray<string> YuriFragments =
		ImmutableArray.Create("manifest/common.yaml", "manifest/gameplay-yuri.yaml",
			"manifest/filesystem-ios-yuri.yaml");
	/// <summary>
	/// This is the only culture list a manifest may declare.
	/// </summary>
	private static readonly ImmutableArray<string> ContractCultures =
		ImmutableArray.Create("zh-CN");

	private readonly RuntimeContractInputs inputs;

	internal Ra2RuntimeContractBuilder(RuntimeContractInputs inputs)
	{
		this.inputs = inputs ?? throw new System.ArgumentNullException(nameof(inputs));
	}

	internal RetailOperationResult<Ra2RuntimeContractExpectation> BuildExpected(Ra2RuntimeProfileId profile,
		TrustedManifestSelection selection, Manifest resolvedManifest,
		string filenameCatalogDigest, int mapFormatVersion, int archiveValidatorVersion,
		int mapValidatorVersion, RetailValidationDeadline alreadyStartedDeadline,
		IRetailMonotonicClock clock, CancellationToken cancellationToken)
	{
		// A null clock, or a deadline started on a different clock, is reported as a profile
		// mismatch rather than a timeout.
		if (clock is null || !alreadyStartedDeadline.MatchesClock(clock))
			return ProfileFailure();
		// A non-null checkpoint is a failure and is returned at once. The same check repeats for
		// each row, for each managed image and before hashing, so a long serialization can stop
		// early.
		var checkpoint = RetailRuntimeContractFailures.Checkpoint(alreadyStartedDeadline, clock,
			cancellationToken);
		if (checkpoint is not null)
			return RetailOperationResult<Ra2RuntimeContractExpectation>.Failed(checkpoint);
		if (!TryValidateContext(profile, selection, resolvedManifest, filenameCatalogDigest,
			    mapFormatVersion, archiveValidatorVersion, mapValidatorVersion,
			    out var applicable))
		{
			return ProfileFailure();
		}

		try
		{
			using var stream = new MemoryStream();
			// The order of the writes below is the byte format, so moving, adding or dropping a
			// write changes the digest for identical inputs.
			WriteLengthPrefixed(stream, ContractMagic);
			WriteUInt32(stream, ContractSchemaVersion);
			// Profiles are written as the tags from ProfileTag, not as the enum's own values.
			WriteUInt32(stream, ProfileTag(profile));
			WriteLengthPrefixed(stream, selection.ModId);
			WriteLengthPrefixed(stream, selection.EntryName);
			WriteStrings(stream, resolvedManifest.IncludedFiles);
			WriteStrings(stream, resolvedManifest.RuntimeContractCultures);
			WriteUInt32(stream, inputs.Inventory.SchemaVersion);
			WriteUInt32(stream, inputs.Inventory.DescriptorCount);
			WriteHex(stream, inputs.Inventory.ShapeDigest);
			// The count comes before the rows, so row data cannot run into the fields that follow
			// it.
			WriteUInt32(stream, applicable.Length);
			foreach (var row in applicable)
			{
				checkpoint = RetailRuntimeContractFailures.Checkpoint(alreadyStartedDeadline,
					clock, cancellationToken);
				if (checkpoint is not null)
					return RetailOperationResult<Ra2RuntimeContractExpectation>.Failed(checkpoint);
				// Ordinal is the index in the full inventory, not in the filtered list: if only
				// descriptors 0 and 2 apply, 0 and 2 are written.
				WriteUInt32(stream, row.Ordinal);
				WriteUInt32(stream, (int)row.Descriptor.Purpose);
				WriteUInt32(stream, row.Descriptor.Profiles.Length);
				foreach (var descriptorProfile in row.Descriptor.Profiles)
					WriteUInt32(stream, ProfileTag(descriptorProfile));
				WriteLengthPrefixed(stream, row.Descriptor.LogicalName);
				WriteLengthPrefixed(stream, row.Descriptor.CanonicalBundleRelativePath);
				WriteUInt64(stream, row.Descriptor.Length);
				WriteHex(stream, row.Descriptor.Sha256);
			}
			WriteHex(stream, filenameCatalogDigest);
			WriteUInt32(stream, mapFormatVersion);
			WriteUInt32(stream, archiveValidatorVersion);
			WriteUInt32(stream, mapValidatorVersion);
			WriteUInt32(stream, inputs.BuildIdentity.ManagedImages.Length);
			foreach (var image in inputs.BuildIdentity.ManagedImages)
			{
				checkpoint = RetailRuntimeContractFailures.Checkpoint(alreadyStartedDeadline,
					clock, cancellationToken);
				if (checkpoint is not null)
					return RetailOperationResult<Ra2RuntimeContractExpectation>.Failed(checkpoint);
				WriteLengthPrefixed(stream, image.BundleFilename);
				WriteHex(stream, image.Sha256);
				// The MVID is written as its displayed hex bytes, not as Guid.ToByteArray output.
				WriteGuidDisplayBytes(stream, image.ModuleMvid);
			}

			WriteHex(stream, inputs.BuildIdentity.AotRegistryIdentity);
			checkpoint = RetailRuntimeContractFailures.Checkpoint(alreadyStartedDeadline, clock,
				cancellationToken);
			if (checkpoint is not null)
				return RetailOperationResult<Ra2RuntimeContractExpectation>.Failed(checkpoint);
			// The hash covers the whole buffer; ToHexString returns upper case, so the result is
			// lowered.
			var digest = Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
			var contract = new Ra2RuntimeContract(profile, digest, filenameCatalogDigest,
				mapFormatVersion);
			return RetailOperationResult<Ra2RuntimeContractExpectation>.Success(
				new Ra2RuntimeContractExpectation(inputs, contract, selection,
					resolvedManifest.IncludedFiles, resolvedManifest.RuntimeContractCultures,
					resolvedManifest.RuntimeContractFiles));
		}
		catch (OverflowException)
		{
			// A negative count, length or ordinal reaches this branch through the WriteUInt32 and
			// WriteUInt64 checks.
			return RetailOperationResult<Ra2RuntimeContractExpectation>.Failed(
				RetailRuntimeContractFailures.ArithmeticOverflow());
		}
		catch (Exception)
		{
			// Any other write error, such as non-NFC text, a malformed digest, an empty MVID or an
			// unknown profile tag, becomes a profile mismatch. If a checkpoint fails at this
			// point, that failure is returned instead.
			return RetailOperationResult<Ra2RuntimeContractExpectation>.Failed(
				RetailRuntimeContractFailures.Checkpoint(alreadyStartedDeadline, clock,
					cancellationToken) ?? RetailRuntimeContractFailures.ProfileMismatch());
		}
	}

	/// <summary>
	/// Returns false and leaves applicable at its default unless every check passes. On success,
	/// applicable holds the profile's descriptors in inventory order.
	/// </summary>
	private bool TryValidateContext(Ra2RuntimeProfileId profile, TrustedManifestSelection selection,
		Manifest manifest, string filenameCatalogDigest, int mapFormatVersion,
		int archiveValidatorVersion, int mapValidatorVersion,
		out ImmutableArray<ApplicableDescriptor> applicable)
	{
		applicable = default;
		// The selection must be exactly the profile's own, the manifest's Id and EntryName must
		// match it ordinally, and all three versions must be positive.
		if (!RuntimeContractValidation.IsKnownProfile(profile) ||
		    selection != Ra2RuntimeProfiles.ManifestSelection(profile) || manifest is null ||
		    !string.Equals(manifest.Id, selection.ModId, StringComparison.Ordinal) ||
		    !string.Equals(manifest.EntryName, selection.EntryName, StringComparison.Ordinal) ||
		    !RuntimeContractDescriptorFraming.IsLowerHexSha256(filenameCatalogDigest) ||
		    mapFormatVersion <= 0 || archiveValidatorVersion <= 0 || mapValidatorVersion <= 0)
		{
			return false;
		}

		var includedFiles = profile == Ra2RuntimeProfileId.Base ? BaseFragments : YuriFragments;
		// The sequences are compared in order, so the same fragments in a different order fail.
		if (!manifest.IncludedFiles.SequenceEqual(includedFiles) ||
		    !manifest.RuntimeContractCultures.SequenceEqual(ContractCultures) ||
		    manifest.RuntimeContractFiles.IsDefaultOrEmpty)
		{
			return false;
		}

		var rows = ImmutableArray.CreateBuilder<ApplicableDescriptor>();
		for (var index = 0; index < inputs.Inventory.Descriptors.Length; index++)
		{
			var descriptor = inputs.Inventory.Descriptors[index];
			if (descriptor.Profiles.Contains(profile))
				rows.Add(new ApplicableDescriptor(index, descriptor));
		}
		// Each profile has a fixed row count, so one descriptor more or one fewer for the profile
		// fails.
		var expectedRows = profile == Ra2RuntimeProfileId.Base ? 277 : 284;
		if (rows.Count != expectedRows)
			return false;
		// The contract-purpose names, in inventory order, must match RuntimeContractFiles one for
		// one and in the same order.
		var contractNames = rows.Where(row => row.Descriptor.Purpose ==
				RuntimeContractResourcePurpose.Contract)
			.Select(row => row.Descriptor.LogicalName).ToImmutableArray();
		var expectedContracts = profile == Ra2RuntimeProfileId.Base ? 146 : 153;
		if (contractNames.Length != expectedContracts ||
		    !contractNames.SequenceEqual(manifest.RuntimeContractFiles))
		{
			return false;
		}

		applicable = rows.ToImmutable();
		return true;
	}

	private static void WriteStrings(Stream output, ImmutableArray<string> values)
	{
		WriteUInt32(output, values.Length);
		foreach (var value in values)
			WriteLengthPrefixed(output, value);
	}

	private static void WriteLengthPrefixed(Stream output, string value)
	{
		// The text must already be in NFC; non-NFC text is rejected, not normalized.
		if (value is null || !value.IsNormalized(NormalizationForm.FormC))
		{
			throw new ArgumentException("Runtime contract strings must be strict NFC text.",
				nameof(value));
		}

		var bytes = StrictUtf8.GetBytes(value);
		// The prefix is the byte count, not the character count: "é" (U+00E9) is one char but two
		// UTF-8 bytes.
		WriteUInt32(output, bytes.Length);
		output.Write(bytes, 0, bytes.Length);
	}

	private static void WriteHex(Stream output, string value)
	{
		if (!RuntimeContractDescriptorFraming.IsLowerHexSha256(value))
		{
			throw new ArgumentException(
				"A runtime contract digest is not canonical SHA-256.", nameof(value));
		}

		// Writes the decoded bytes, not the hex text, so each hex pair becomes one byte.
		var bytes = Convert.FromHexString(value);
		output.Write(bytes, 0, bytes.Length);
	}

	private static void WriteGuidDisplayBytes(Stream output, Guid value)
	{
		if (value == Guid.Empty)
		{
			throw new ArgumentException(
				"A runtime contract MVID must not be empty.", nameof(value));
		}

		// Format "N" gives the hex digits in display order, whereas ToByteArray stores the first
		// three groups little-endian.
		var bytes = Convert.FromHexString(value.ToString("N"));
		output.Write(bytes, 0, bytes.Length);
	}

	private static void WriteUInt32(Stream output, int value)
	{
		// A negative value throws instead of wrapping to a large unsigned number.
		if (value < 0)
			throw new OverflowException();
		WriteUInt32(output, checked((uint)value));
	}

	private static void WriteUInt32(Stream output, uint value)
	{
		// The least significant byte comes first: 258 is written as 02 01 00 00.
		output.WriteByte((byte)value);
		output.WriteByte((byte)(value >> 8));
		output.WriteByte((byte)(value >> 16));
		output.WriteByte((byte)(value >> 24));
	}

	private static void WriteUInt64(Stream output, long value)
	{
		if (value < 0)
			throw new OverflowException();
		var unsigned = checked((ulong)value);
		for (var shift = 0; shift < 64; shift += 8)
			output.WriteByte((byte)(unsigned >> shift));
	}

	/// <summary>
	/// Base is written as 1 and Yuri as 2; any other value throws.
	/// </summary>
	private static uint ProfileTag(Ra2RuntimeProfileId profile) => profile switch
	{
		Ra2RuntimeProfileId.Base => 1,
		Ra2RuntimeProfileId.Yuri => 2,
		_ => throw new ArgumentOutOfRangeException(nameof(profile))
	};

	private static RetailOperationResult<Ra2RuntimeContractExpectation> ProfileFailure()
	{
		return RetailOperationResult<Ra2RuntimeContractExpectation>.Failed(
			RetailRuntimeContractFailures.ProfileMismatch());
	}

	/// <summary>
	/// Pairs a descriptor with its index in the full inventory, which is serialized as the Ordinal.
	/// </summary>
	private readonly struct ApplicableDescriptor
	{
		public int Ordinal { get; }
		public RuntimeContractResourceDescriptor Descriptor { get; }

		public ApplicableDescriptor(int ordinal, RuntimeContractResourceDescriptor descriptor)
		{
			Ordinal = ordinal;
			Descriptor = descriptor;
		}
	}
}
