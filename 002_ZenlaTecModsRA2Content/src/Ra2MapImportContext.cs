/*
 * Wraps a pre-game mod data scope in disposable contexts for map import and map validation. A
 * scope is accepted only when its mod data selection equals the manifest selection of the Base or
 * Yuri profile. The public Create factories validate first, then take ownership of the scope, then
 * construct the context. A failed check disposes the incoming scope and returns a
 * ProfileContextFailure result instead of throwing. Disposal clears every field atomically, so
 * members throw ObjectDisposedException afterwards and a repeated Dispose does nothing.
 */
namespace ZenlaTec.Mods.RA2.Content;

using ZenlaTec.FileSystem;

public sealed class Ra2MapImportContext : IDisposable
{
	/// <summary>
	/// Null once disposed. ModData reads through this scope on every access instead of caching the
	/// value.
	/// </summary>
	private PreGameModDataScope? ownedScope;
	private Func<RetailStagingTarget, IReadWritePackage>? outputFactory;

	private Ra2MapImportContext(
		PreGameModDataScope ownedScope,
		Ra2RuntimeProfileId profile,
		Func<RetailStagingTarget, IReadWritePackage> outputFactory)
	{
		this.ownedScope = ownedScope;
		Profile = profile;
		this.outputFactory = outputFactory;
	}

	public Ra2RuntimeProfileId Profile { get; }
	public ModData ModData => ownedScope?.ModData ?? throw new ObjectDisposedException(nameof(Ra2MapImportContext));
	public Func<RetailStagingTarget, IReadWritePackage> CreateOutputPackage =>
		outputFactory ?? throw new ObjectDisposedException(nameof(Ra2MapImportContext));

	public static RetailOperationResult<Ra2MapImportContext> Create(
		PreGameModDataScope ownedScope,
		Ra2RuntimeProfileId profile,
		Func<RetailStagingTarget, IReadWritePackage> outputFactory)
	{
		// A null scope, an unsupported profile, a selection mismatch or a null factory all end
		// here. The scope is disposed even though ownership was never taken, and any dispose error
		// is swallowed so that the failure result is still returned.
		if (!Ra2MapContextValidation.IsValid(ownedScope?.ModData, profile) || outputFactory is null)
		{
			Ra2MapContextValidation.DisposeFailedOwner(ownedScope);
			return RetailOperationResult<Ra2MapImportContext>.Failed(Ra2MapContextValidation.InvalidContextFailure());
		}
		// If TakeOwnership throws InvalidOperationException, the result is a failure and nothing
		// is disposed at this point.
		if (!Ra2MapContextValidation.TryTakeOwnership(ownedScope!, out var owner))
			return RetailOperationResult<Ra2MapImportContext>.Failed(Ra2MapContextValidation.InvalidContextFailure());
		try
		{
			return RetailOperationResult<Ra2MapImportContext>.Success(new(owner, profile, outputFactory));
		}
		catch
		{
			// Construction failed after ownership was taken, so the owned scope is released before
			// the original exception is rethrown.
			Ra2MapContextValidation.DisposeFailedOwner(owner);
			throw;
		}
	}

	public void Dispose()
	{
		// Exchange reads and clears the field in one step, so when Dispose calls race only one of
		// them obtains the scope and disposes it.
		var scope = Interlocked.Exchange(ref ownedScope, null);
		Interlocked.Exchange(ref outputFactory, null);
		scope?.Dispose();
	}
}

/// <summary>
/// Has two modes: it either owns a whole scope (from Create) or borrows ModData that someone else
/// keeps alive while owning only a binding pin (from CreateBound).
/// </summary>
public sealed class Ra2MapValidationContext : IDisposable
{
	private PreGameModDataScope? ownedScope;
	private IDisposable? ownedBindingPin;
	/// <summary>
	/// Set in both modes, so ModData reads the same way whether the data is owned or borrowed. It
	/// is cleared on disposal.
	/// </summary>
	private ModData? modData;

	private Ra2MapValidationContext(PreGameModDataScope ownedScope, Ra2RuntimeProfileId profile)
	{
		this.ownedScope = ownedScope;
		modData = ownedScope.ModData;
		Profile = profile;
	}

	private Ra2MapValidationContext(ModData borrowedModData, IDisposable ownedBindingPin, Ra2RuntimeProfileId profile)
	{
		modData = borrowedModData;
		this.ownedBindingPin = ownedBindingPin;
		Profile = profile;
	}

	public Ra2RuntimeProfileId Profile { get; }
	public ModData ModData => modData ?? throw new ObjectDisposedException(nameof(Ra2MapValidationContext));

	public static RetailOperationResult<Ra2MapValidationContext> Create(
		PreGameModDataScope ownedScope, Ra2RuntimeProfileId profile)
	{
		if (!Ra2MapContextValidation.IsValid(ownedScope?.ModData, profile))
		{
			Ra2MapContextValidation.DisposeFailedOwner(ownedScope);
			return RetailOperationResult<Ra2MapValidationContext>.Failed(Ra2MapContextValidation.InvalidContextFailure());
		}
		if (!Ra2MapContextValidation.TryTakeOwnership(ownedScope!, out var owner))
			return RetailOperationResult<Ra2MapValidationContext>.Failed(Ra2MapContextValidation.InvalidContextFailure());
		try
		{
			return RetailOperationResult<Ra2MapValidationContext>.Success(new(owner, profile));
		}
		catch
		{
			Ra2MapContextValidation.DisposeFailedOwner(owner);
			throw;
		}
	}

	internal static RetailOperationResult<Ra2MapValidationContext> CreateBound(
		ModData borrowedModData, IDisposable? ownedBindingPin, Ra2RuntimeProfileId profile)
	{
		// A null pin is rejected. On any failure the pin is disposed but the borrowed ModData is
		// left untouched.
		if (!Ra2MapContextValidation.IsValid(borrowedModData, profile) || ownedBindingPin is null)
		{
			Ra2MapContextValidation.DisposeFailedOwner(ownedBindingPin);
			return RetailOperationResult<Ra2MapValidationContext>.Failed(Ra2MapContextValidation.InvalidContextFailure());
		}
		return RetailOperationResult<Ra2MapValidationContext>.Success(new(borrowedModData, ownedBindingPin, profile));
	}

	public void Dispose()
	{
		// The owner, if present, is destroyed before the caller-retained borrowed scope is released.
		var scope = Interlocked.Exchange(ref ownedScope, null);
		var pin = Interlocked.Exchange(ref ownedBindingPin, null);
		Interlocked.Exchange(ref modData, null);
		try
		{
			scope?.Dispose();
		}
		finally
		{
			// Runs in finally so the pin is still released when disposing the scope throws.
			pin?.Dispose();
		}
	}
}

internal static class Ra2MapContextValidation
{
	/// <summary>
	/// Requires all three: non-null mod data, a profile of Base or Yuri, and a selection equal to
	/// that profile's manifest selection. Any other profile value fails.
	/// </summary>
	public static bool IsValid(ModData? modData, Ra2RuntimeProfileId profile)
		=> modData is not null && profile is Ra2RuntimeProfileId.Base or Ra2RuntimeProfileId.Yuri &&
			modData.Selection == Ra2RuntimeProfiles.ManifestSelection(profile);
	public static RetailImportFailure InvalidContextFailure() => new(RetailImportErrorCode.ProfileContextFailure, null, null,
		RetailImportDiagnosticCode.InvalidMapPackage);
	/// <summary>
	/// Turns the InvalidOperationException from TakeOwnership into a false return. On false, owner
	/// is null and must not be used.
	/// </summary>
	public static bool TryTakeOwnership(PreGameModDataScope source, out PreGameModDataScope owner)
	{
		try
		{
			owner = source.TakeOwnership();
			return true;
		}
		catch (InvalidOperationException)
		{
			owner = null!;
			return false;
		}
	}

	/// <summary>
	/// A null owner is a no-op.
	/// </summary>
	public static void DisposeFailedOwner(IDisposable? owner)
	{
		try
		{
			owner?.Dispose();
		}
		catch
		{
			// Preserve the propagating construction or validation failure.
		}
	}
}
