/*
 * Checks that every runtime resource a resolved manifest needs for a Base or Yuri profile is
 * present in a distribution root with the expected path, length and SHA-256, and keeps each file
 * lease open until the whole set has been read and rechecked. Both Check methods follow one path:
 * resolve descriptors from the inventory, acquire and hash each file in turn, re-resolve and
 * compare the descriptors, call VerifyUnchanged on every lease, then release the leases in reverse
 * order in a finally block. A checkpoint runs between nearly every step, turning cancellation or
 * deadline expiry into a failure. The internal Check also snapshots map compatibility before and
 * after and returns a verified contract; the public Check only reports present or missing.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ZenlaTec.Mods.RA2.Content
{
	internal sealed class IosRuntimeResourcePreflight : IIosRuntimeResourcePreflight
	{
		private readonly RuntimeContractDescriptorInventory inventory;
		/// <summary>
		/// Stays null when the instance is built from an inventory alone, so the internal Check
		/// fails with ProfileMismatch on such an instance.
		/// </summary>
		private readonly RuntimeContractInputs inputs;
		internal IosRuntimeResourcePreflight(RuntimeContractDescriptorInventory inventory)
		{
			this.inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
		}

		internal IosRuntimeResourcePreflight(RuntimeContractInputs inputs)
		{
			this.inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
			// Taking the inventory from the inputs lets the internal Check require, by reference,
			// that an expectation was built from this exact inputs object and inventory.
			inventory = inputs.Inventory;
		}

		internal RetailOperationResult<VerifiedRa2RuntimeContract> Check(
			Ra2RuntimeContractExpectation expectation, Manifest resolvedManifest, IIosRuntimeResourceRoot distributionRoot, RetailValidationDeadline alreadyStartedDeadline, IRetailMonotonicClock clock, CancellationToken cancellationToken)
		{
			// The deadline must be bound to this clock; a null or different clock fails here,
			// before any checkpoint runs.
			if (clock == null || !alreadyStartedDeadline.MatchesClock(clock)) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(RetailRuntimeContractFailures.ProfileMismatch());
			// A cancellation or deadline failure is returned as is, ahead of the argument checks
			// below.
			var preflightFailure = RetailRuntimeContractFailures.Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
			if (preflightFailure != null) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(preflightFailure);
			// Reference equality rejects expectations built from equal but distinct inputs or
			// inventories; the first map compatibility snapshot is taken here, before any file is
			// read, so it can be compared after all reads.
			if (inputs == null || expectation == null || resolvedManifest == null || distributionRoot == null ||
				!ReferenceEquals(expectation.Inputs, inputs) || !ReferenceEquals(expectation.Inputs.Inventory, inventory) ||
				!ExpectationMatchesManifest(expectation, resolvedManifest) ||
				!TrySnapshotMapCompatibility(expectation, resolvedManifest, out var initialMapCompatibility))
				return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(RetailRuntimeContractFailures.ProfileMismatch());
			return CheckVerifiedWithRetainedLeases(expectation, resolvedManifest, distributionRoot, initialMapCompatibility, alreadyStartedDeadline, clock, cancellationToken);
		}

		/// <summary>
		/// Holds every acquired lease until all files are hashed, the descriptors re-resolved, each
		/// lease's VerifyUnchanged called and the map snapshot retaken, so a change during any of
		/// these steps turns success into failure.
		/// </summary>
		private RetailOperationResult<VerifiedRa2RuntimeContract> CheckVerifiedWithRetainedLeases(
			Ra2RuntimeContractExpectation expectation, Manifest resolvedManifest, IIosRuntimeResourceRoot distributionRoot, ImmutableArray<string> initialMapCompatibility, RetailValidationDeadline alreadyStartedDeadline, IRetailMonotonicClock clock, CancellationToken cancellationToken)
		{
			if (!TryResolveApplicable(resolvedManifest, expectation.Contract.ProfileId, out var resolvedDescriptors))
				return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(RetailRuntimeContractFailures.ProfileMismatch());
			// Every lease acquired goes into this list and is disposed only in the finally block,
			// so files hashed early stay held while later ones are read.
			var leases = new System.Collections.Generic.List<IIosRuntimeResourceLease>(resolvedDescriptors.Length);
			try
			{
				foreach (var descriptor in resolvedDescriptors)
				{
					var iterationFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
					if (iterationFailure != null) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(iterationFailure);

					RetailOperationResult<IIosRuntimeResourceLease> leaseResult;
					try { leaseResult = distributionRoot.AcquireRegularFile(descriptor.CanonicalBundleRelativePath); }
					catch (Exception) { return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(Checkpoint(alreadyStartedDeadline, clock, cancellationToken) ?? RuntimeResourcesMissing()); }
					IIosRuntimeResourceLease fileLease = null;
					if (leaseResult?.Succeeded == true)
					{
						try { fileLease = leaseResult.Value; }
						catch (Exception) { return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(Checkpoint(alreadyStartedDeadline, clock, cancellationToken) ?? RuntimeResourcesMissing()); }
						// The lease is recorded before its path and length are checked, so it is
						// disposed even when those checks fail.
						if (fileLease != null) leases.Add(fileLease);
					}
					iterationFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
					if (iterationFailure != null) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(iterationFailure);
					if (leaseResult?.Succeeded != true || fileLease == null)
						return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(RuntimeResourcesMissing());
					string leasePath;
					long leaseLength;
					try { leasePath = fileLease.CanonicalRelativePath; leaseLength = fileLease.Length; }
					catch (Exception) { return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(Checkpoint(alreadyStartedDeadline, clock, cancellationToken) ?? RuntimeResourcesMissing()); }
					iterationFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
					if (iterationFailure != null) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(iterationFailure);
					// Path and length must match the descriptor exactly before any hashing; a
					// lease one byte longer fails here without being read.
					if (!StringComparer.Ordinal.Equals(leasePath, descriptor.CanonicalBundleRelativePath) || leaseLength != descriptor.Length)
						return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(RuntimeResourcesMissing());
					var validationFailure = HashAndValidate(fileLease, descriptor, alreadyStartedDeadline, clock, cancellationToken);
					if (validationFailure != null) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(validationFailure);
				}
				var postReadFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
				if (postReadFailure != null) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(postReadFailure);
				// Resolving again after all reads and comparing field by field catches a manifest
				// or inventory that changed while files were being hashed.
				if (!TryResolveApplicable(resolvedManifest, expectation.Contract.ProfileId, out var candidateSnapshot) ||
					!CollectionsEqual(resolvedDescriptors, candidateSnapshot))
					return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(RuntimeResourcesMissing());
				// Runs only after every file is hashed, so a file altered after its own hash was
				// taken is still caught if its lease's VerifyUnchanged throws.
				foreach (var fileLease in leases)
				{
					postReadFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
					if (postReadFailure != null) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(postReadFailure);
					try { fileLease.VerifyUnchanged(); }
					catch (Exception) { return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(Checkpoint(alreadyStartedDeadline, clock, cancellationToken) ?? RuntimeResourcesMissing()); }
					postReadFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
					if (postReadFailure != null) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(postReadFailure);
				}
				postReadFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
				if (postReadFailure != null) return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(postReadFailure);
				// The second snapshot must equal the first element by element; the first one is
				// what goes into the verified contract.
				if (!TrySnapshotMapCompatibility(expectation, resolvedManifest, out var finalMapCompatibility) ||
					!initialMapCompatibility.SequenceEqual(finalMapCompatibility))
					return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(RuntimeResourcesMissing());
				// A constructor exception is reported as missing resources instead of escaping.
				try { return RetailOperationResult<VerifiedRa2RuntimeContract>.Success(new VerifiedRa2RuntimeContract(expectation, initialMapCompatibility)); }
				catch (Exception) { return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(RuntimeResourcesMissing()); }
			}
			catch (Exception)
			{
				// Any other exception inside the read sequence becomes a checkpoint failure if one
				// applies, else missing resources.
				return RetailOperationResult<VerifiedRa2RuntimeContract>.Failed(Checkpoint(alreadyStartedDeadline, clock, cancellationToken) ?? RuntimeResourcesMissing());
			}
			finally
			{
				// Leases are released newest first, and each Dispose exception is swallowed so one
				// failure neither skips the rest nor replaces the result.
				for (var i = leases.Count - 1; i >= 0; i--) { try { leases[i]?.Dispose(); } catch (Exception) { } }
			}
		}

		/// <summary>
		/// Follows the same acquire, hash, re-resolve and VerifyUnchanged sequence as the internal
		/// overload, with no expectation or map snapshot; null arguments or a profile other than
		/// Base or Yuri are reported as InvalidMapPackage.
		/// </summary>
		public IosRuntimeResourcePreflightResult Check(
			Manifest resolvedManifest, IIosRuntimeResourceRoot distributionRoot, Ra2RuntimeProfileId profile,
			RetailValidationDeadline alreadyStartedDeadline, IRetailMonotonicClock clock, CancellationToken cancellationToken)
		{
			if (clock == null || !alreadyStartedDeadline.MatchesClock(clock))
				return Missing(ProfileFailure(RetailImportDiagnosticCode.ProfileMetadataMismatch));
			if (resolvedManifest == null || distributionRoot == null || (profile != Ra2RuntimeProfileId.Base && profile != Ra2RuntimeProfileId.Yuri))
				return Missing(ProfileFailure(RetailImportDiagnosticCode.InvalidMapPackage));
			var preflightFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
			if (preflightFailure != null) return Missing(preflightFailure);
			if (!TryResolveApplicable(resolvedManifest, profile, out var resolvedDescriptors))
				return Missing(ProfileFailure(RetailImportDiagnosticCode.ProfileMetadataMismatch));
			var leases = new System.Collections.Generic.List<IIosRuntimeResourceLease>(resolvedDescriptors.Length);
			try
			{
				foreach (var descriptor in resolvedDescriptors)
				{
					var iterationFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
					if (iterationFailure != null) return Missing(iterationFailure);
					RetailOperationResult<IIosRuntimeResourceLease> leaseResult;
					try
					{
						leaseResult = distributionRoot.AcquireRegularFile(descriptor.CanonicalBundleRelativePath);
					}
					catch { return Missing(Checkpoint(alreadyStartedDeadline, clock, cancellationToken) ?? RuntimeResourcesMissing()); }
					if (!leaseResult.Succeeded) return Missing(RuntimeResourcesMissing());
					var fileLease = leaseResult.Value;
					// Added before the null, path and length checks so the finally block disposes
					// it either way; a null entry is skipped there by the null-conditional call.
					leases.Add(fileLease);
					if (fileLease == null || !StringComparer.Ordinal.Equals(fileLease.CanonicalRelativePath, descriptor.CanonicalBundleRelativePath) || fileLease.Length != descriptor.Length)
						return Missing(RuntimeResourcesMissing());
					var validationFailure = HashAndValidate(fileLease, descriptor, alreadyStartedDeadline, clock, cancellationToken);
					if (validationFailure != null) return Missing(validationFailure);
				}
				preflightFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
				if (preflightFailure != null) return Missing(preflightFailure);
				if (!TryResolveApplicable(resolvedManifest, profile, out var candidateSnapshot) || !CollectionsEqual(resolvedDescriptors, candidateSnapshot))
					return Missing(RuntimeResourcesMissing());
				foreach (var fileLease in leases)
				{
					preflightFailure = Checkpoint(alreadyStartedDeadline, clock, cancellationToken);
					if (preflightFailure != null) return Missing(preflightFailure);
					// Any exception from VerifyUnchanged is treated as a change, reported as
					// missing unless a checkpoint failure applies.
					try { fileLease.VerifyUnchanged(); }
					catch  { return Missing(Checkpoint(alreadyStartedDeadline, clock, cancellationToken) ?? RuntimeResourcesMissing()); }
				}
				return IosRuntimeResourcePreflightResult.Present();
			}
			finally
			{
				for (var i = leases.Count - 1; i >= 0; i--) { try { leases[i]?.Dispose(); } catch { } }
			}
		}

		/// <summary>
		/// Returns null when the stream's bytes hash to descriptor.Sha256 and total exactly
		/// descriptor.Length; any mismatch, bad read count or exception gives a failure, with a
		/// checkpoint failure taking precedence.
		/// </summary>
		private static RetailImportFailure HashAndValidate(IIosRuntimeResourceLease lease, RuntimeContractResourceDescriptor descriptor, RetailValidationDeadline deadline, IRetailMonotonicClock clock, CancellationToken cancellationToken)
		{
			try
			{
				using var stream = lease.OpenVerifiedRead();
				using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
				// Fixed 81920-byte chunks: a 100000-byte file is read as 81920 then 18080 bytes,
				// then a zero-length read ends the loop.
				var buffer = new byte[81920];
				long bytes = 0;
				while (true)
				{
					// Checking before and after each Read lets cancellation or timeout end a long
					// file between chunks.
					var readFailure = Checkpoint(deadline, clock, cancellationToken);
					if (readFailure != null) return readFailure;
					var count = stream.Read(buffer, 0, buffer.Length);
					readFailure = Checkpoint(deadline, clock, cancellationToken);
					if (readFailure != null) return readFailure;
					// A count outside zero to the buffer length is rejected before it is used as a
					// length in AppendData.
					if (count < 0 || count > buffer.Length) return RuntimeResourcesMissing();
					if (count == 0) break;
					if (!RetailRuntimeContractFailures.TryAccumulateReadLength(bytes, count, out bytes))
						return RetailRuntimeContractFailures.ArithmeticOverflow();
					// Stops as soon as the total passes the expected length, so an oversized file
					// is not hashed to its end.
					if (bytes > descriptor.Length) return RuntimeResourcesMissing();
					hash.AppendData(buffer, 0, count);
					readFailure = Checkpoint(deadline, clock, cancellationToken);
					if (readFailure != null) return readFailure;
				}

				var finalReadFailure = Checkpoint(deadline, clock, cancellationToken);
				if (finalReadFailure != null) return finalReadFailure;
				// Lowercased because the digest is compared ordinally with the stored value, which
				// the ordinal comparison requires to be lowercase hex as well.
				var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
				var preValidationCancellation = Checkpoint(deadline, clock, cancellationToken);
				if (preValidationCancellation != null) return preValidationCancellation;
				return bytes == descriptor.Length && StringComparer.Ordinal.Equals(actual, descriptor.Sha256) ? null : RuntimeResourcesMissing();
			}
			catch { return Checkpoint(deadline, clock, cancellationToken) ?? RuntimeResourcesMissing(); }
		}

		/// <summary>
		/// Succeeds only when the manifest's id, entry name, included fragments and cultures match
		/// the profile exactly, the inventory holds the fixed descriptor count for that profile,
		/// and every required logical name is present; the descriptors are returned in inventory
		/// order.
		/// </summary>
		private bool TryResolveApplicable(Manifest manifest, Ra2RuntimeProfileId profile, out ImmutableArray<RuntimeContractResourceDescriptor> applicable)
		{
			applicable = default;

			var expectedSelection = Ra2RuntimeProfiles.ManifestSelection(profile);
			// Any profile other than Base takes the Yuri fragments and the Yuri count.
			var expectedFragments = profile == Ra2RuntimeProfileId.Base ? BaseFragments : YuriFragments;
			if (!StringComparer.Ordinal.Equals(manifest.Id, expectedSelection.ModId) ||
				!StringComparer.Ordinal.Equals(manifest.EntryName, expectedSelection.EntryName) ||
				!manifest.IncludedFiles.SequenceEqual(expectedFragments) ||
				!manifest.RuntimeContractCultures.SequenceEqual(ContractCultures))
				return false;

			// A descriptor is kept when its profile list contains this profile, so one shared by
			// both profiles counts toward each.
			var resolved = ImmutableArray.ToImmutableArray(inventory.Descriptors.Where(descriptor => descriptor.Profiles.Contains(profile)));
			var expected = profile == Ra2RuntimeProfileId.Base ? 277 : 284;
			if (resolved.Length != expected) return false;

			// For Base the required set is the entry name plus the three Base fragments, each
			// prefixed with "mods/ra2/"; the set removes duplicates if the entry name equals a
			// fragment.
			var required = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal) { "mods/ra2/" + expectedSelection.EntryName };
			foreach (var fragment in expectedFragments) required.Add("mods/ra2/" + fragment);
			if (!required.All(requiredPath => resolved.Any(descriptor => StringComparer.Ordinal.Equals(descriptor.LogicalName, requiredPath))))
				return false;

			applicable = resolved;
			return true;
		}

		/// <summary>
		/// All sequence comparisons are ordered, so the same files or cultures in a different order
		/// do not match.
		/// </summary>
		private static bool ExpectationMatchesManifest(Ra2RuntimeContractExpectation expectation, Manifest manifest)
		{
			if (!RuntimeContractValidation.IsKnownProfile(expectation.Contract.ProfileId) ||
				expectation.Selection != Ra2RuntimeProfiles.ManifestSelection(expectation.Contract.ProfileId) ||
				!StringComparer.Ordinal.Equals(manifest.Id, expectation.Selection.ModId) ||
				!StringComparer.Ordinal.Equals(manifest.EntryName, expectation.Selection.EntryName) ||
				!expectation.IncludedFiles.SequenceEqual(manifest.IncludedFiles) ||
				!expectation.Cultures.SequenceEqual(manifest.RuntimeContractCultures) ||
				!expectation.RuntimeContractFiles.SequenceEqual(manifest.RuntimeContractFiles))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads MapCompatibility twice and requires equal results, rejecting a source that yields
		/// different items on each enumeration, then validates the first copy against the mod id;
		/// any exception gives false with a default snapshot.
		/// </summary>
		private static bool TrySnapshotMapCompatibility(Ra2RuntimeContractExpectation expectation, Manifest manifest, out ImmutableArray<string> snapshot)
		{
			snapshot = default;
			try
			{
				var first = ImmutableArray.ToImmutableArray(manifest.MapCompatibility);
				var second = ImmutableArray.ToImmutableArray(manifest.MapCompatibility);
				if (!first.SequenceEqual(second)) return false;
				VerifiedRa2RuntimeContract.ValidateMapCompatibility(first, expectation.Selection.ModId);
				snapshot = first;
				return true;
			}
			catch (Exception) { return false; }
		}

		private static bool CollectionsEqual(ImmutableArray<RuntimeContractResourceDescriptor> left, ImmutableArray<RuntimeContractResourceDescriptor> right)
		{
			// A default array never matches, not even another default array.
			if (left.IsDefault || right.IsDefault || left.Length != right.Length) return false;
			for (var i = 0; i < left.Length; i++)
			{
				var leftDescriptor = left[i];
				var rightDescriptor = right[i];
				// Profiles are compared in order, so the same profiles listed differently make the
				// descriptors unequal.
				if (!StringComparer.Ordinal.Equals(leftDescriptor.LogicalName, rightDescriptor.LogicalName) ||
					!StringComparer.Ordinal.Equals(leftDescriptor.CanonicalBundleRelativePath, rightDescriptor.CanonicalBundleRelativePath) ||
					leftDescriptor.Length != rightDescriptor.Length ||
					!StringComparer.Ordinal.Equals(leftDescriptor.Sha256, rightDescriptor.Sha256) ||
					!leftDescriptor.Profiles.SequenceEqual(rightDescriptor.Profiles) ||
					leftDescriptor.Purpose != rightDescriptor.Purpose)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Returns null when work may continue; cancellation is checked first and so takes
		/// precedence over an expired deadline.
		/// </summary>
		private static RetailImportFailure Checkpoint(RetailValidationDeadline deadline, IRetailMonotonicClock clock, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested) return new RetailImportFailure(RetailImportErrorCode.Cancelled, null, null, RetailImportDiagnosticCode.None);
			try { deadline.ThrowIfExpired(clock); return null; }
			catch (TimeoutException) { return new RetailImportFailure(RetailImportErrorCode.ValidationTimedOut, null, null, RetailImportDiagnosticCode.DeadlineExceeded); }
			catch (Exception) { return ProfileFailure(RetailImportDiagnosticCode.ProfileMetadataMismatch); }
		}

		private static IosRuntimeResourcePreflightResult Missing(RetailImportFailure failure) { return IosRuntimeResourcePreflightResult.Missing(failure); }
		private static RetailImportFailure ProfileFailure(RetailImportDiagnosticCode diagnostic)
		{
			return new RetailImportFailure(RetailImportErrorCode.ProfileContextFailure, null, null, diagnostic);
		}

		private static RetailImportFailure RuntimeResourcesMissing()
		{
			return RetailRuntimeContractFailures.RuntimeMissing();
		}

		/// <summary>
		/// Order matters: TryResolveApplicable compares these to the manifest's included files with
		/// SequenceEqual.
		/// </summary>
		private static readonly ImmutableArray<string> BaseFragments = ImmutableArray.Create("manifest/common.yaml", "manifest/gameplay-base.yaml", "manifest/filesystem-ios-base.yaml");
		private static readonly ImmutableArray<string> YuriFragments = ImmutableArray.Create("manifest/common.yaml", "manifest/gameplay-yuri.yaml", "manifest/filesystem-ios-yuri.yaml");
		private static readonly ImmutableArray<string> ContractCultures = ImmutableArray.Create("zh-CN");
	}
}
