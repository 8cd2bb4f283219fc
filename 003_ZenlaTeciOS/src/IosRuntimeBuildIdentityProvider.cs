/*
 * Serves build identity captures from a reader built over an image source that this provider owns
 * and disposes. A lock-guarded count of running captures lets Dispose wait for them to end before
 * disposing the source, and new captures are refused once disposal starts. Capture turns clock
 * mismatches, checkpoint failures and reader exceptions into failed results instead of throwing.
 */
using ZenlaTec.Mods.RA2.Content;

namespace ZenlaTec.iOS;

sealed class IosRuntimeBuildIdentityProvider : IRuntimeBuildIdentityProvider, IDisposable
{
	readonly RuntimeBuildIdentityReader reader;
	readonly object sync = new();
	IosRuntimeManagedImageSource? ownedBundleImages;
	int activeCaptures;
	bool disposing;
	bool disposed;

	internal IosRuntimeBuildIdentityProvider(
		IosRuntimeManagedImageSource ownedBundleImages,
		string canonicalAotRegistryIdentity)
	{
		// If the reader constructor throws, the source is disposed here, since no caller receives
		// a provider that could dispose it.
		this.ownedBundleImages = ownedBundleImages ?? throw new ArgumentNullException(
			nameof(ownedBundleImages));
		try
		{
			reader = new RuntimeBuildIdentityReader(
				ownedBundleImages,
				canonicalAotRegistryIdentity);
		}
		catch
		{
			this.ownedBundleImages = null;
			ownedBundleImages.Dispose();
			throw;
		}
	}

	public RetailOperationResult<RuntimeBuildIdentity> Capture(
		RetailValidationDeadline alreadyStartedDeadline,
		IRetailMonotonicClock clock,
		System.Threading.CancellationToken cancellationToken)
	{
		// The deadline must come from this same clock; otherwise the result is a profile mismatch.
		if (clock is null || !alreadyStartedDeadline.MatchesClock(clock))
			return RetailOperationResult<RuntimeBuildIdentity>.Failed(
				RetailRuntimeContractFailures.ProfileMismatch());
		var immediateFailure = RetailRuntimeContractFailures.Checkpoint(
			alreadyStartedDeadline,
			clock,
			cancellationToken);
		if (immediateFailure is not null)
			return RetailOperationResult<RuntimeBuildIdentity>.Failed(immediateFailure);

		lock (sync)
		{
			if (disposing || disposed || ownedBundleImages == null)
				return RetailOperationResult<RuntimeBuildIdentity>.Failed(
					RetailRuntimeContractFailures.RuntimeMissing());
			activeCaptures++;
		}

		try
		{
			return reader.Capture(alreadyStartedDeadline, clock, cancellationToken);
		}
		catch
		{
			// When the reader throws, the reported failure is, in this order, profile mismatch,
			// whatever the checkpoint reports, or runtime missing.
			if (clock is null || !alreadyStartedDeadline.MatchesClock(clock))
				return RetailOperationResult<RuntimeBuildIdentity>.Failed(
					RetailRuntimeContractFailures.ProfileMismatch());
			return RetailOperationResult<RuntimeBuildIdentity>.Failed(
				RetailRuntimeContractFailures.Checkpoint(
					alreadyStartedDeadline,
					clock,
					cancellationToken) ?? RetailRuntimeContractFailures.RuntimeMissing());
		}
		finally
		{
			lock (sync)
			{
				activeCaptures--;
				// The last capture to finish wakes a Dispose that is waiting on the count.
				if (activeCaptures == 0)
					System.Threading.Monitor.PulseAll(sync);
			}
		}
	}

	public void Dispose()
	{
		IosRuntimeManagedImageSource? images;
		lock (sync)
		{
			if (disposed)
				return;
			// A concurrent second Dispose waits until the first has fully finished, instead of
			// returning early.
			if (disposing)
			{
				while (!disposed)
					System.Threading.Monitor.Wait(sync);
				return;
			}

			disposing = true;
			while (activeCaptures > 0)
				System.Threading.Monitor.Wait(sync);
			images = ownedBundleImages;
			ownedBundleImages = null;
		}

		try
		{
			images?.Dispose();
		}
		finally
		{
			lock (sync)
			{
				disposed = true;
				disposing = false;
				System.Threading.Monitor.PulseAll(sync);
			}
		}
	}
}
