/*
 * Gathers and checks the inputs of a runtime contract: the bundle's resource descriptors and the
 * identity of the app build. Descriptor rows are read from a tab-separated list, each named file
 * is read and hashed, and the resulting inventory is accepted only when its schema, row count and
 * recomputed shape digest match the expected values; any parse or I/O fault becomes a
 * RuntimeMissing failure. The build identity pairs the managed .dll images found at the top of the
 * bundle, each with filename, SHA-256 and module MVID, with a canonical AOT registry id. Capture
 * checks cancellation and the deadline after reading images through
 * RetailRuntimeContractFailures.Checkpoint, which also supplies the shared failure values. The
 * remaining types hold an expected contract, a verified one with checked map compatibility, and a
 * preflight result.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Threading;

namespace ZenlaTec.Mods.RA2.Content;

public enum RuntimeContractResourcePurpose { Contract, Resource }

/// <summary>One bundled file the runtime contract covers.</summary>
public sealed class RuntimeContractResourceDescriptor
{
	public string LogicalName { get; }
	public string CanonicalBundleRelativePath { get; }
	public long Length { get; }
	public string Sha256 { get; }
	public ImmutableArray<Ra2RuntimeProfileId> Profiles { get; }
	public RuntimeContractResourcePurpose Purpose { get; }

	internal RuntimeContractResourceDescriptor(string logicalName, string canonicalBundleRelativePath, long length,
		string sha256, ImmutableArray<Ra2RuntimeProfileId> profiles, RuntimeContractResourcePurpose purpose)
	{
		// Both names are stored as ValidateCanonicalRelativePath returns them.
		LogicalName = RetailImportPaths.ValidateCanonicalRelativePath(logicalName, nameof(logicalName));
		CanonicalBundleRelativePath = RetailImportPaths.ValidateCanonicalRelativePath(canonicalBundleRelativePath,
			nameof(canonicalBundleRelativePath));
		if (length < 0)
			throw new ArgumentOutOfRangeException(nameof(length));
		// Only lowercase hex SHA-256 is accepted, matching how FromBundle formats hashes.
		if (!RuntimeContractDescriptorFraming.IsLowerHexSha256(sha256))
			throw new ArgumentException("The descriptor hash is not canonical SHA-256.", nameof(sha256));
		// Profiles must be non-empty, named and free of duplicates, and purpose must be defined;
		// either failure reports the profiles parameter.
		if (profiles.IsDefaultOrEmpty || profiles.Any(profile => !RuntimeContractValidation.IsKnownProfile(profile)) ||
			profiles.Distinct().Count() != profiles.Length || !Enum.IsDefined(purpose))
			throw new ArgumentException("The descriptor profiles or purpose are invalid.", nameof(profiles));
		Length = length;
		Sha256 = sha256;
		Profiles = profiles;
		Purpose = purpose;
	}
}

/// <summary>The bundle's descriptor rows, accepted only when their count and shape digest are the ones the build registered.</summary>
public sealed class RuntimeContractDescriptorInventory
{
	public int SchemaVersion { get; }
	public int DescriptorCount => Descriptors.Length;
	public string ShapeDigest { get; }
	public ImmutableArray<RuntimeContractResourceDescriptor> Descriptors { get; }

	RuntimeContractDescriptorInventory(int schemaVersion, string shapeDigest, ImmutableArray<RuntimeContractResourceDescriptor> descriptors)
	{
		SchemaVersion = schemaVersion;
		ShapeDigest = shapeDigest;
		Descriptors = descriptors;
	}

	internal static RetailOperationResult<RuntimeContractDescriptorInventory> Create(int schemaVersion, int expectedCount,
		string expectedShapeDigest, ImmutableArray<RuntimeContractResourceDescriptor> descriptors)
	{
		// Any mismatch counts as a missing runtime: schema 1 only, the exact expected row count,
		// no null rows, and an ordinal match of the digest recomputed from the rows.
		if (schemaVersion != 1 || descriptors.IsDefault || descriptors.Length != expectedCount || descriptors.Any(row => row is null) ||
			!StringComparer.Ordinal.Equals(RuntimeContractDescriptorFraming.ShapeDigest(schemaVersion, descriptors), expectedShapeDigest))
			return RetailOperationResult<RuntimeContractDescriptorInventory>.Failed(RetailRuntimeContractFailures.RuntimeMissing());
		// The stored digest is the expected one, which equals the recomputed digest at this point.
		return RetailOperationResult<RuntimeContractDescriptorInventory>.Success(new(schemaVersion, expectedShapeDigest, descriptors));
	}

	/// <summary>
	/// Reads the bundle's descriptor list (one row a line: logical name, bundle path, profiles joined
	/// by ',', purpose; tab-separated) and measures each named file of the bundle.
	/// </summary>
	public static RetailOperationResult<RuntimeContractDescriptorInventory> FromBundle(string bundleDirectory,
		string descriptorListRelativePath, int schemaVersion, int expectedCount, string expectedShapeDigest)
	{
		try
		{
			var rows = ImmutableArray.CreateBuilder<RuntimeContractResourceDescriptor>();
			// Empty lines are skipped; every other line must be a full row.
			foreach (var line in File.ReadAllLines(Path.Combine(bundleDirectory, descriptorListRelativePath)).Where(line => line.Length > 0))
			{
				var fields = line.Split('\t');
				// Exactly four fields, so a line with a trailing tab splits into five and fails.
				if (fields.Length != 4)
					return RetailOperationResult<RuntimeContractDescriptorInventory>.Failed(RetailRuntimeContractFailures.RuntimeMissing());
				// Length and hash come from the file's actual bytes under the bundle root, not
				// from the list.
				var bytes = File.ReadAllBytes(RetailImportPaths.ResolveUnderRoot(Path.GetFullPath(bundleDirectory), fields[1]));
				// Enum.Parse is case-sensitive and accepts numeric strings such as "5"; the
				// descriptor constructor then rejects undefined profiles or purposes by throwing
				// ArgumentException.
				rows.Add(new RuntimeContractResourceDescriptor(fields[0], fields[1], bytes.Length,
					Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
					fields[2].Split(',').Select(Enum.Parse<Ra2RuntimeProfileId>).ToImmutableArray(),
					Enum.Parse<RuntimeContractResourcePurpose>(fields[3])));
			}

			return Create(schemaVersion, expectedCount, expectedShapeDigest, rows.ToImmutable());
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
		{
			return RetailOperationResult<RuntimeContractDescriptorInventory>.Failed(RetailRuntimeContractFailures.RuntimeMissing());
		}
	}
}

/// <summary>The managed images and AOT registry that make up one app build.</summary>
public sealed class RuntimeBuildIdentity
{
	public ImmutableArray<ManagedImageIdentity> ManagedImages { get; }
	public string AotRegistryIdentity { get; }

	internal RuntimeBuildIdentity(ImmutableArray<ManagedImageIdentity> managedImages, string aotRegistryIdentity)
	{
		// Bundle filenames must be unique by ordinal comparison, so "A.dll" and "a.dll" count as
		// different.
		if (managedImages.IsDefaultOrEmpty || managedImages.Any(image => image is null) ||
			managedImages.Select(image => image.BundleFilename).Distinct(StringComparer.Ordinal).Count() != managedImages.Length)
			throw new ArgumentException("The build identity needs distinct managed images.", nameof(managedImages));
		if (!RuntimeContractDescriptorFraming.IsLowerHexSha256(aotRegistryIdentity))
			throw new ArgumentException("The AOT registry identity is not canonical.", nameof(aotRegistryIdentity));
		ManagedImages = managedImages;
		AotRegistryIdentity = aotRegistryIdentity;
	}
}

public sealed class RuntimeContractInputs
{
	public RuntimeContractDescriptorInventory Inventory { get; }
	public RuntimeBuildIdentity BuildIdentity { get; }

	public RuntimeContractInputs(RuntimeContractDescriptorInventory inventory, RuntimeBuildIdentity buildIdentity)
	{
		Inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
		BuildIdentity = buildIdentity ?? throw new ArgumentNullException(nameof(buildIdentity));
	}
}

public interface IRuntimeBuildIdentityProvider
{
	RetailOperationResult<RuntimeBuildIdentity> Capture(RetailValidationDeadline alreadyStartedDeadline,
		IRetailMonotonicClock clock, CancellationToken cancellationToken);
}

/// <summary>The managed assemblies (*.dll) at the top of the app bundle.</summary>
public sealed class IosRuntimeManagedImageSource : IDisposable
{
	/// <summary>
	/// Null once disposed; ReadImages then throws ObjectDisposedException.
	/// </summary>
	string? bundleDirectory;

	public IosRuntimeManagedImageSource(string bundleDirectory)
	{
		if (string.IsNullOrEmpty(bundleDirectory) || !Path.IsPathFullyQualified(bundleDirectory))
			throw new ArgumentException("The bundle directory must be an absolute path.", nameof(bundleDirectory));
		this.bundleDirectory = bundleDirectory;
	}

	/// <summary>Filename, SHA-256 and module MVID of each image, in ordinal filename order.</summary>
	internal ImmutableArray<ManagedImageIdentity> ReadImages(CancellationToken cancellationToken)
	{
		var directory = Volatile.Read(ref bundleDirectory) ?? throw new ObjectDisposedException(nameof(IosRuntimeManagedImageSource));
		var images = ImmutableArray.CreateBuilder<ManagedImageIdentity>();
		// Only the top directory is searched, and ordinal name order makes the image order
		// independent of the file system's listing.
		foreach (var path in Directory.GetFiles(directory, "*.dll").OrderBy(Path.GetFileName, StringComparer.Ordinal))
		{
			// Cancellation is checked once per file and throws OperationCanceledException to the
			// caller.
			cancellationToken.ThrowIfCancellationRequested();
			var bytes = File.ReadAllBytes(path);
			using var reader = new PEReader(ImmutableArray.Create(bytes));
			// Files without metadata, such as native images, are skipped rather than failing the
			// read.
			if (!reader.HasMetadata)
				continue;
			var metadata = reader.GetMetadataReader();
			// The MVID is taken from the module definition's GUID heap entry.
			images.Add(new ManagedImageIdentity(Path.GetFileName(path), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
				metadata.GetGuid(metadata.GetModuleDefinition().Mvid)));
		}

		return images.ToImmutable();
	}

	public void Dispose() => Volatile.Write(ref bundleDirectory, null);
}

public sealed class RuntimeBuildIdentityReader
{
	readonly IosRuntimeManagedImageSource images;
	readonly string aotRegistryIdentity;

	public RuntimeBuildIdentityReader(IosRuntimeManagedImageSource images, string canonicalAotRegistryIdentity)
	{
		this.images = images ?? throw new ArgumentNullException(nameof(images));
		if (!RuntimeContractDescriptorFraming.IsLowerHexSha256(canonicalAotRegistryIdentity))
			throw new ArgumentException("The AOT registry identity is not canonical.", nameof(canonicalAotRegistryIdentity));
		aotRegistryIdentity = canonicalAotRegistryIdentity;
	}

	public RetailOperationResult<RuntimeBuildIdentity> Capture(RetailValidationDeadline alreadyStartedDeadline,
		IRetailMonotonicClock clock, CancellationToken cancellationToken)
	{
		// A null clock or one the deadline wasn't started with is reported as a profile mismatch
		// before any file is read.
		if (clock is null || !alreadyStartedDeadline.MatchesClock(clock))
			return RetailOperationResult<RuntimeBuildIdentity>.Failed(RetailRuntimeContractFailures.ProfileMismatch());
		var images = this.images.ReadImages(cancellationToken);
		// The checkpoint runs after the images are read, so a deadline that expired during the
		// read is reported instead of the images.
		if (RetailRuntimeContractFailures.Checkpoint(alreadyStartedDeadline, clock, cancellationToken) is { } failure)
			return RetailOperationResult<RuntimeBuildIdentity>.Failed(failure);
		// A bundle without managed images can't form an identity and counts as missing runtime
		// resources.
		return images.IsEmpty
			? RetailOperationResult<RuntimeBuildIdentity>.Failed(RetailRuntimeContractFailures.RuntimeMissing())
			: RetailOperationResult<RuntimeBuildIdentity>.Success(new RuntimeBuildIdentity(images, aotRegistryIdentity));
	}
}

internal static class RuntimeContractValidation
{
	/// <summary>
	/// Only named members pass, so values cast from other integers are refused.
	/// </summary>
	internal static bool IsKnownProfile(Ra2RuntimeProfileId profile) =>
		profile is Ra2RuntimeProfileId.Base or Ra2RuntimeProfileId.Yuri;

	/// <summary>A managed image is named by a plain ".dll" basename.</summary>
	internal static string ManagedImageFilename(string value, string parameterName)
	{
		RetailSafeBasename.Validate(value, parameterName);
		// The ".dll" suffix is case-sensitive, so "X.DLL" fails, and every character must be ASCII
		// (127 or below).
		if (!value.EndsWith(".dll", StringComparison.Ordinal) || value.Any(character => character > 127))
			throw new ArgumentException("The managed image name is not a plain .dll basename.", parameterName);
		return value;
	}
}

internal static class RetailRuntimeContractFailures
{
	internal static RetailImportFailure ProfileMismatch() =>
		new(RetailImportErrorCode.ProfileContextFailure, null, null, RetailImportDiagnosticCode.ProfileMetadataMismatch);

	internal static RetailImportFailure RuntimeMissing() =>
		new(RetailImportErrorCode.RuntimeResourcesMissing, null, null, RetailImportDiagnosticCode.InvalidMapPackage);

	internal static RetailImportFailure ArithmeticOverflow() =>
		new(RetailImportErrorCode.ProfileContextFailure, null, null, RetailImportDiagnosticCode.ArithmeticOverflow);

	/// <summary>Cancellation first, then an expired deadline; null when neither applies.</summary>
	internal static RetailImportFailure? Checkpoint(RetailValidationDeadline deadline, IRetailMonotonicClock clock,
		CancellationToken cancellationToken)
	{
		// Cancellation is reported first, even when the deadline has also expired.
		if (cancellationToken.IsCancellationRequested)
			return new RetailImportFailure(RetailImportErrorCode.Cancelled);
		try
		{
			deadline.ThrowIfExpired(clock);
			return null;
		}
		catch (TimeoutException)
		{
			// Only a TimeoutException counts as a timeout; any other exception from the deadline
			// is a profile mismatch.
			return new RetailImportFailure(RetailImportErrorCode.ValidationTimedOut, null, null, RetailImportDiagnosticCode.DeadlineExceeded);
		}
		catch (Exception)
		{
			return ProfileMismatch();
		}
	}

	/// <summary>
	/// Adds a read count to a running total without overflow: total = long.MaxValue - 10 with count
	/// 20 returns false and leaves result at total, as does any negative count.
	/// </summary>
	internal static bool TryAccumulateReadLength(long total, int count, out long result)
	{
		result = total;
		if (count < 0 || total > long.MaxValue - count)
			return false;
		result = total + count;
		return true;
	}
}

/// <summary>The contract a profile expects, with the manifest facts it was framed from.</summary>
internal sealed class Ra2RuntimeContractExpectation
{
	internal RuntimeContractInputs Inputs { get; }
	internal Ra2RuntimeContract Contract { get; }
	internal TrustedManifestSelection Selection { get; }
	internal ImmutableArray<string> IncludedFiles { get; }
	internal ImmutableArray<string> Cultures { get; }
	internal ImmutableArray<string> RuntimeContractFiles { get; }

	internal Ra2RuntimeContractExpectation(RuntimeContractInputs inputs, Ra2RuntimeContract contract,
		TrustedManifestSelection selection, ImmutableArray<string> includedFiles, ImmutableArray<string> cultures,
		ImmutableArray<string> runtimeContractFiles)
	{
		// Values are stored as given; this type checks nothing.
		Inputs = inputs;
		Contract = contract;
		Selection = selection;
		IncludedFiles = includedFiles;
		Cultures = cultures;
		RuntimeContractFiles = runtimeContractFiles;
	}
}

/// <summary>A contract whose bundle files were all leased and hashed.</summary>
internal sealed class VerifiedRa2RuntimeContract
{
	internal Ra2RuntimeContractExpectation Expectation { get; }
	/// <summary>
	/// Always the contract held by the expectation, never a separate copy.
	/// </summary>
	internal Ra2RuntimeContract Contract => Expectation.Contract;
	internal ImmutableArray<string> MapCompatibility { get; }

	internal VerifiedRa2RuntimeContract(Ra2RuntimeContractExpectation expectation, ImmutableArray<string> mapCompatibility)
	{
		Expectation = expectation ?? throw new ArgumentNullException(nameof(expectation));
		ValidateMapCompatibility(mapCompatibility, expectation.Selection.ModId);
		MapCompatibility = mapCompatibility;
	}

	/// <summary>The mods whose maps this one plays: distinct plain ids, its own among them.</summary>
	internal static void ValidateMapCompatibility(ImmutableArray<string> mods, string modId)
	{
		// The list must be non-empty, without null or empty ids, distinct by ordinal comparison
		// and contain modId; ["ra2", "yr"] passes for "yr", but ["ra2", "ra2", "yr"] fails.
		if (mods.IsDefaultOrEmpty || mods.Any(string.IsNullOrEmpty) || mods.Distinct(StringComparer.Ordinal).Count() != mods.Length ||
			!mods.Contains(modId, StringComparer.Ordinal))
			throw new ArgumentException("The map compatibility list is invalid.", nameof(mods));
		// Each id must also be a safe basename.
		foreach (var mod in mods)
			RetailSafeBasename.Validate(mod, nameof(mods));
	}
}

internal interface IIosRuntimeResourcePreflight
{
	IosRuntimeResourcePreflightResult Check(ZenlaTec.Manifest resolvedManifest, IIosRuntimeResourceRoot distributionRoot,
		Ra2RuntimeProfileId profile, RetailValidationDeadline alreadyStartedDeadline, IRetailMonotonicClock clock,
		CancellationToken cancellationToken);
}

public sealed class IosRuntimeResourcePreflightResult
{
	/// <summary>
	/// Present exactly when no failure is carried.
	/// </summary>
	public bool IsPresent => Failure is null;
	public RetailImportFailure? Failure { get; }

	IosRuntimeResourcePreflightResult(RetailImportFailure? failure) => Failure = failure;

	internal static IosRuntimeResourcePreflightResult Present() => new(null);

	/// <summary>
	/// Rejecting null keeps every Missing result carrying a failure.
	/// </summary>
	internal static IosRuntimeResourcePreflightResult Missing(RetailImportFailure failure) =>
		new(failure ?? throw new ArgumentNullException(nameof(failure)));
}
