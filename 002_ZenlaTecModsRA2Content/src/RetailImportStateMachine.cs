/*
 * Holds lock leases and a nonce for a quarantined root, and a store and lease for a recovery
 * session, handing each out at most once. RetailQuarantinedRoot gives everything to the owner it
 * was built for in a single TryConsumeFor call, and RetailRecoverySession lets callers borrow the
 * lease, take it, or take the store. Fields are cleared with Interlocked.Exchange so a consumed or
 * disposed holder keeps nothing.
 */
using System;
using System.IO;
using System.Threading;

namespace ZenlaTec.Mods.RA2.Content;

internal sealed class RetailQuarantinedRoot : IDisposable
{
    private RetailImportProcessLockLease? innerLease;
    private FileStream? outerLease;
    private Guid nonce;
    private RetailImportDurableFileSystem? owner;
    private RetailImportFaultInjection? faults;

    internal RetailQuarantinedRoot(
        RetailImportDurableFileSystem owner,
        RetailImportProcessLockLease innerLease,
        FileStream outerLease,
        Guid nonce,
        RetailImportFaultInjection faults)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(innerLease);
        ArgumentNullException.ThrowIfNull(outerLease);
        this.owner = owner;
        this.innerLease = innerLease;
        this.outerLease = outerLease;
        // Guid.Empty is rejected because it is the cleared value after consume or dispose.
        this.nonce = nonce == Guid.Empty ? throw new ArgumentOutOfRangeException(nameof(nonce)) : nonce;
        this.faults = faults ?? throw new ArgumentNullException(nameof(faults));
    }

    internal bool TryConsumeFor(
        RetailImportDurableFileSystem expectedOwner,
        out RetailImportProcessLockLease? retainedInnerLease,
        out FileStream? retainedOuterLease,
        out Guid retainedNonce,
        out RetailImportFaultInjection? retainedFaults)
    {
        retainedInnerLease = null;
        retainedOuterLease = null;
        retainedNonce = Guid.Empty;
        retainedFaults = null;
        // Only the owner given at construction may consume; a different owner leaves every field
        // untouched.
        if (!ReferenceEquals(owner, expectedOwner))
            return false;
        var localOuter = Interlocked.Exchange(ref outerLease, null);
        var localInner = Interlocked.Exchange(ref innerLease, null);
        // If an earlier consume or Dispose already took either lease, the one just taken is
        // disposed and false is returned, so a partly consumed holder gives nothing out.
        if (localOuter is null || localInner is null)
        {
            localOuter?.Dispose();
            localInner?.Dispose();
            return false;
        }

        Interlocked.Exchange(ref owner, null);
        retainedOuterLease = localOuter;
        retainedInnerLease = localInner;
        retainedNonce = nonce;
        retainedFaults = Interlocked.Exchange(ref faults, null);
        nonce = Guid.Empty;
        // The result is true only when the fault-injection handle was still held.
        return retainedFaults is not null;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref owner, null);
        Interlocked.Exchange(ref innerLease, null)?.Dispose();
        Interlocked.Exchange(ref outerLease, null)?.Dispose();
        Interlocked.Exchange(ref faults, null);
        nonce = Guid.Empty;
    }
}

public sealed class RetailRecoverySession : IDisposable
{
    private RetailGenerationStore? store;
    private RetailImportProcessLockLease? lease;
    private RetailImportOperationIdentity? operationIdentity;
    internal RetailRecoverySession(RetailGenerationStore store, RetailImportProcessLockLease lease)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.lease = lease ?? throw new ArgumentNullException(nameof(lease));
        // The identity borrowed here is checked against the lease on every take or borrow, so a
        // lease that no longer owns it is refused.
        this.operationIdentity = lease.BorrowOperationIdentity();
    }

    internal RetailGenerationStore TakeStore()
        => Interlocked.Exchange(ref store, null)
            ?? throw new InvalidOperationException("The recovery session was already completed.");

    internal RetailImportProcessLockLease TakeLease()
    {
        var localStore = Volatile.Read(ref store);
        var localLease = Interlocked.Exchange(ref lease, null);
        // TakeLease needs the store to still be present, so it must run before TakeStore; after
        // TakeStore it throws.
        if (localStore is null || localLease is null || !localLease.OwnsOperationIdentity(operationIdentity))
            throw new ObjectDisposedException(nameof(RetailRecoverySession));

        Interlocked.Exchange(ref operationIdentity, null);
        return localLease;
    }

    internal RetailImportProcessLockLease BorrowLease()
    {
        var localStore = Volatile.Read(ref store);
        var localLease = Volatile.Read(ref lease);
        if (localStore is null || localLease is null || !localLease.OwnsOperationIdentity(operationIdentity))
            throw new ObjectDisposedException(nameof(RetailRecoverySession));
        return localLease;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref store, null);
        Interlocked.Exchange(ref operationIdentity, null);
        // Disposes the lease only if TakeLease has not already moved it out.
        Interlocked.Exchange(ref lease, null)?.Dispose();
    }
}
