/*
 * Defines ownership handles around retail generations: one-shot capabilities, an active snapshot
 * that reads the artifacts of its own catalog, and result objects for validation, publishing and
 * opening. Single-use state sits in a nullable field taken with Interlocked.Exchange, so only one
 * caller receives it and later takes or reads throw or fail. Generation objects are bound together
 * by requiring a pointer and receipt to share epoch and commit id, and by comparing
 * RetailGenerationValidationIdentity instances by reference. Each result constructor checks that
 * its disposition comes with exactly the fields that disposition allows, and the result owns its
 * snapshot until TakeActiveSnapshot hands it out or Dispose releases it.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace ZenlaTec.Mods.RA2.Content;

/// <summary>
/// Carries no data; only its reference matters, compared with ReferenceEquals in Matches and
/// MatchesCandidate, so two different instances never match.
/// </summary>
internal sealed class RetailGenerationValidationIdentity { }

internal sealed class RetailGenerationRootCapability
{
    private IRetailCatalogArtifactSource? source;
    internal RetailGenerationRootCapability(IRetailCatalogArtifactSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        this.source = source;
    }

    /// <summary>
    /// Exchange makes taking atomic: of concurrent or repeated calls only the first gets the
    /// source, and the rest throw.
    /// </summary>
    internal IRetailCatalogArtifactSource TakeSource()
        => Interlocked.Exchange(ref source, null)
            ?? throw new InvalidOperationException("The generation root capability was already consumed.");
}

public sealed class RetailActiveGenerationSnapshot : IRetailCatalogArtifactSource, IDisposable
{
    private IRetailCatalogArtifactSource? source;
    public ActiveGenerationPointer Pointer { get; }
    public RetailGenerationReceipt Receipt { get; }
    public RetailGenerationCatalog Catalog { get; }
    internal RetailGenerationValidationIdentity ValidationIdentity { get; }

    private RetailActiveGenerationSnapshot(
        ActiveGenerationPointer pointer, RetailGenerationReceipt receipt,
        RetailGenerationCatalog catalog, RetailGenerationRootCapability rootCapability,
        RetailGenerationValidationIdentity validationIdentity)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(catalog);
        Pointer = pointer;
        Receipt = receipt;
        Catalog = catalog;
        // Checked before TakeSource, so a mismatched pointer and receipt throws while the root
        // capability stays unconsumed.
        if (Pointer.Epoch != Receipt.Epoch ||
            !StringComparer.Ordinal.Equals(Pointer.CommitId, Receipt.CommitId))
        {
            throw new ArgumentException("The active pointer and receipt do not describe the same generation.");
        }

        // Taking the source consumes the capability, so one capability can back at most one
        // snapshot.
        source = (rootCapability ?? throw new ArgumentNullException(nameof(rootCapability))).TakeSource();
        ValidationIdentity = validationIdentity ?? throw new ArgumentNullException(nameof(validationIdentity));
    }

    public Stream OpenVerifiedRead(RetailCatalogArtifact artifact)
    {
        // A null source means Dispose already ran; the local copy guarantees the call below never
        // sees a null field, even if Dispose runs concurrently.
        var localSource = Volatile.Read(ref source)
            ?? throw new ObjectDisposedException(nameof(RetailActiveGenerationSnapshot));
        // Membership is by reference, not equality, so an artifact from another catalog is
        // rejected even when its values are equal; the list is scanned on each call.
        if (artifact is null || !Catalog.Artifacts.Any(item => ReferenceEquals(item, artifact)))
            throw new ArgumentException("The artifact is not a member of this immutable generation.", nameof(artifact));
        return localSource.OpenVerifiedRead(artifact);
    }

    internal static RetailActiveGenerationSnapshot CreateForStore(
        RetailGenerationStore owner, ActiveGenerationPointer pointer, RetailGenerationReceipt receipt,
        RetailGenerationCatalog catalog, RetailGenerationRootCapability rootCapability,
        RetailGenerationValidationIdentity validationIdentity)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The owning store goes through RequireLiveStore before the constructor consumes any
        // capability.
        owner.RequireLiveStore();
        return new RetailActiveGenerationSnapshot(pointer, receipt, catalog, rootCapability, validationIdentity);
    }

    /// <summary>
    /// Idempotent: only the first call disposes the source, and later OpenVerifiedRead calls throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
        => Interlocked.Exchange(ref source, null)?.Dispose();
}

/// <summary>
/// Holds the pointer, receipt and validation identity of a generation validated as ready; Matches
/// ties it to one snapshot.
/// </summary>
public sealed class RetailReadyGenerationCapability
{
    internal ActiveGenerationPointer Pointer { get; }
    internal RetailGenerationReceipt Receipt { get; }
    internal RetailGenerationValidationIdentity ValidationIdentity { get; }

    internal RetailReadyGenerationCapability(
        ActiveGenerationPointer pointer, RetailGenerationReceipt receipt,
        RetailGenerationValidationIdentity validationIdentity)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(validationIdentity);
        Pointer = pointer;
        Receipt = receipt;
        ValidationIdentity = validationIdentity;
        if (Pointer.Epoch != Receipt.Epoch ||
            !StringComparer.Ordinal.Equals(Pointer.CommitId, Receipt.CommitId))
        {
            throw new ArgumentException("A Ready capability must bind one active generation.");
        }
    }

    /// <summary>
    /// A snapshot matches only if it carries the same identity object and its pointer has the same
    /// generation id, epoch and commit id; the receipt is not compared, and null gives false.
    /// </summary>
    internal bool Matches(RetailActiveGenerationSnapshot snapshot)
        => snapshot is not null
            && ReferenceEquals(ValidationIdentity, snapshot.ValidationIdentity)
            && StringComparer.Ordinal.Equals(Pointer.GenerationId, snapshot.Pointer.GenerationId)
            && Pointer.Epoch == snapshot.Pointer.Epoch
            && StringComparer.Ordinal.Equals(Pointer.CommitId, snapshot.Pointer.CommitId);
}

public sealed class RetailGenerationValidationResult
{
    /// <summary>
    /// Kept by reference so that MatchesCandidate accepts this result only for the snapshot it was
    /// built from.
    /// </summary>
    private readonly RetailActiveGenerationSnapshot candidate;
    public RetailGenerationValidationDisposition Disposition { get; }
    public RetailReadinessResult? Readiness { get; }
    public RetailCatalogRepairPlan? Repair { get; }
    public RetailImportFailure? Failure { get; }
    internal RetailGenerationValidationIdentity Identity { get; }

    private RetailGenerationValidationResult(
        RetailGenerationValidationDisposition disposition, RetailActiveGenerationSnapshot candidate,
        RetailReadinessResult? readiness, RetailCatalogRepairPlan? repair, RetailImportFailure? failure)
    {
        // Enum.IsDefined rejects values cast from integers outside the declared members.
        if (!Enum.IsDefined(typeof(RetailGenerationValidationDisposition), disposition))
            throw new ArgumentOutOfRangeException(nameof(disposition));
        this.candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        Identity = candidate.ValidationIdentity;
        Disposition = disposition;
        Readiness = readiness;
        Repair = repair;
        Failure = failure;
        // Per-disposition rules: Ready needs a BaseReady readiness and nothing else;
        // RepairRequired needs readiness and a plan but no failure; Invalid and Inconclusive need
        // a failure.
        if (disposition == RetailGenerationValidationDisposition.Ready &&
            (readiness is null || !readiness.BaseReady || repair is not null || failure is not null))
        {
            throw new ArgumentException("Ready validation requires Base-ready readiness only.");
        }

        if (disposition == RetailGenerationValidationDisposition.RepairRequired &&
            (readiness is null || repair is null || failure is not null))
        {
            throw new ArgumentException("Repair-required validation requires readiness and a repair plan.");
        }

        if ((disposition is RetailGenerationValidationDisposition.Invalid or
            RetailGenerationValidationDisposition.Inconclusive) && failure is null)
        {
            throw new ArgumentException("Non-ready validation requires a typed failure.");
        }
    }

    /// <summary>
    /// True only for the very snapshot passed at construction together with its identity object; a
    /// null value fails on the first ReferenceEquals.
    /// </summary>
    internal bool MatchesCandidate(RetailActiveGenerationSnapshot value)
        => ReferenceEquals(candidate, value) && ReferenceEquals(Identity, value?.ValidationIdentity);

    internal static RetailGenerationValidationResult Ready(
        RetailActiveGenerationSnapshot snapshot, RetailReadinessResult readiness)
        => new(RetailGenerationValidationDisposition.Ready, snapshot, readiness, null, null);

    internal static RetailGenerationValidationResult RepairRequired(
        RetailActiveGenerationSnapshot snapshot, RetailReadinessResult readiness,
        RetailCatalogRepairPlan repair)
        => new(RetailGenerationValidationDisposition.RepairRequired, snapshot, readiness, repair, null);

    internal static RetailGenerationValidationResult Invalid(
        RetailActiveGenerationSnapshot snapshot, RetailReadinessResult readiness,
        RetailImportFailure failure)
        => new(RetailGenerationValidationDisposition.Invalid, snapshot, readiness, null, failure);

    /// <summary>
    /// Inconclusive is the only factory that passes no readiness result.
    /// </summary>
    internal static RetailGenerationValidationResult Inconclusive(
        RetailActiveGenerationSnapshot snapshot, RetailImportFailure failure)
        => new(RetailGenerationValidationDisposition.Inconclusive, snapshot, null, null, failure);
}

/// <summary>
/// Single-use wrapper over a mint token; every public property reads through Data, so after Dispose
/// or a successful TryConsumeFor they throw ObjectDisposedException.
/// </summary>
public sealed class PreparedRetailGeneration : IDisposable
{
    private RetailGenerationStore.PreparedMintToken? token;
    internal PreparedRetailGeneration(RetailGenerationStore.PreparedMintToken token)
    {
        this.token = token ?? throw new ArgumentNullException(nameof(token));
    }

    internal RetailGenerationStore.PreparedGenerationData Data
        => Volatile.Read(ref token)?.Data ?? throw new ObjectDisposedException(nameof(PreparedRetailGeneration));
    internal RetailOperationResult<RetailGenerationStore.PreparedPublicationSession> TryConsumeFor(
        RetailGenerationStore store, RetailImportDurableFileSystem root)
    {
        var localToken = Volatile.Read(ref token);
        // A consumed or disposed wrapper reports the store's capability failure instead of
        // throwing.
        if (localToken is null)
            return RetailOperationResult<RetailGenerationStore.PreparedPublicationSession>.Failed(
                RetailGenerationStore.CapabilityFailure());
        var session = localToken.TryConsumeFor(store, root);
        // CompareExchange clears the field only if it still holds this token, so a Dispose that
        // ran meanwhile is left as it is; on failure the token stays, so the caller can retry or
        // dispose.
        if (session.Succeeded)
            Interlocked.CompareExchange(ref token, null, localToken);
        return session;
    }

    public string GenerationId => Data.Proposed.GenerationId;
    public long Epoch => Data.Proposed.Epoch;
    public string CommitId => Data.Proposed.CommitId;
    public string SourcePendingId => Data.Receipt.SourcePendingId;
    public RetailGenerationCatalog Catalog => Data.Catalog;
    public RetailGenerationReceipt Receipt => Data.Receipt;
    public ActiveGenerationPointer? PreviousPointer => Data.Previous;
    public void Dispose()
        => Interlocked.Exchange(ref token, null)?.Dispose();
}

/// <summary>
/// Outcome of publishing a generation; it owns an active snapshot only when the disposition is
/// Published.
/// </summary>
public sealed class RetailPublishResult : IDisposable
{
    private RetailActiveGenerationSnapshot? snapshot;
    public RetailPublishDisposition Disposition { get; }
    public RetailReadyGenerationCapability? Ready { get; }
    public RetailReadinessResult? Readiness { get; }
    public RetailImportFailure? Failure { get; }
    public bool HasActiveSnapshot => Volatile.Read(ref snapshot) is not null;

    private RetailPublishResult(
        RetailPublishDisposition disposition, RetailReadyGenerationCapability? ready,
        RetailReadinessResult? readiness, RetailImportFailure? failure,
        RetailActiveGenerationSnapshot? snapshot)
    {
        Disposition = disposition;
        Ready = ready;
        Readiness = readiness;
        Failure = failure;
        this.snapshot = snapshot;
        // Published must carry a Ready capability that Matches the snapshot, plus readiness and no
        // failure; any other disposition must have a failure and neither a capability nor a
        // snapshot.
        if (disposition == RetailPublishDisposition.Published &&
            (ready is null || readiness is null || failure is not null || snapshot is null ||
             !ready.Matches(snapshot)))
        {
            throw new ArgumentException("A published result must own the validated active snapshot.");
        }

        if (disposition != RetailPublishDisposition.Published &&
            (ready is not null || snapshot is not null || failure is null))
        {
            throw new ArgumentException("A non-published result must carry only its typed failure.");
        }
    }

    /// <summary>
    /// Transfers ownership: after a successful take, Dispose of this result leaves the snapshot
    /// alone, and a second take throws.
    /// </summary>
    public RetailActiveGenerationSnapshot TakeActiveSnapshot()
        => Interlocked.Exchange(ref snapshot, null)
            ?? throw new InvalidOperationException("The result has no active snapshot.");

    public void Dispose()
        => Interlocked.Exchange(ref snapshot, null)?.Dispose();

    internal static RetailPublishResult Published(
        RetailReadyGenerationCapability ready, RetailReadinessResult readiness,
        RetailActiveGenerationSnapshot snapshot)
        => new(RetailPublishDisposition.Published, ready, readiness, null, snapshot);

    internal static RetailPublishResult RolledBack(RetailImportFailure failure)
        => new(RetailPublishDisposition.RolledBack, null, null, failure, null);

    internal static RetailPublishResult Failed(RetailImportFailure failure)
        => new(RetailPublishDisposition.Failed, null, null, failure, null);
}

/// <summary>
/// Outcome of opening the active generation; unlike a publish result, repair and failed-validation
/// outcomes keep the candidate snapshot so the caller can inspect or dispose it.
/// </summary>
public sealed class RetailActiveOpenResult : IDisposable
{
    private RetailActiveGenerationSnapshot? snapshot;
    public RetailActiveOpenDisposition Disposition { get; }
    public RetailReadyGenerationCapability? Ready { get; }
    public RetailReadinessResult? Readiness { get; }
    public RetailCatalogRepairPlan? Repair { get; }
    public RetailImportFailure? Failure { get; }
    public bool HasActiveSnapshot => Volatile.Read(ref snapshot) is not null;

    private RetailActiveOpenResult(
        RetailActiveOpenDisposition disposition, RetailReadyGenerationCapability? ready,
        RetailReadinessResult? readiness, RetailCatalogRepairPlan? repair,
        RetailImportFailure? failure, RetailActiveGenerationSnapshot? snapshot)
    {
        Disposition = disposition;
        Ready = ready;
        Readiness = readiness;
        Repair = repair;
        Failure = failure;
        this.snapshot = snapshot;
        // Ready needs a capability that Matches the snapshot; RepairRequired needs snapshot,
        // readiness and plan but no capability; Invalid and Inconclusive need snapshot and
        // failure; Missing carries nothing.
        if (disposition == RetailActiveOpenDisposition.Ready &&
            (ready is null || readiness is null || snapshot is null || !ready.Matches(snapshot) ||
             repair is not null || failure is not null))
        {
            throw new ArgumentException("A ready open result must own its exact Ready snapshot.");
        }

        if (disposition == RetailActiveOpenDisposition.RepairRequired &&
            (snapshot is null || readiness is null || repair is null || ready is not null ||
             failure is not null))
        {
            throw new ArgumentException("A repair result must own the candidate snapshot and repair plan.");
        }

        if ((disposition == RetailActiveOpenDisposition.Invalid ||
             disposition == RetailActiveOpenDisposition.Inconclusive) &&
            (snapshot is null || failure is null || ready is not null || repair is not null))
        {
            throw new ArgumentException("A failed validation result must retain its candidate and typed failure.");
        }

        if (disposition == RetailActiveOpenDisposition.Missing &&
            (ready is not null || readiness is not null || repair is not null || failure is not null ||
             snapshot is not null))
        {
            throw new ArgumentException("A missing result must not expose generation state.");
        }
    }

    public RetailActiveGenerationSnapshot TakeActiveSnapshot()
        => Interlocked.Exchange(ref snapshot, null)
            ?? throw new InvalidOperationException("The result has no active snapshot.");

    public void Dispose()
        => Interlocked.Exchange(ref snapshot, null)?.Dispose();

    /// <summary>
    /// Missing is the only disposition without a snapshot, so HasActiveSnapshot is false and
    /// TakeActiveSnapshot throws.
    /// </summary>
    internal static RetailActiveOpenResult Missing() => new(RetailActiveOpenDisposition.Missing, null, null, null, null, null);
    internal static RetailActiveOpenResult ReadyResult(RetailReadyGenerationCapability ready, RetailReadinessResult readiness, RetailActiveGenerationSnapshot snapshot)
        => new(RetailActiveOpenDisposition.Ready, ready, readiness, null, null, snapshot);
    internal static RetailActiveOpenResult RepairRequired(RetailReadinessResult readiness, RetailCatalogRepairPlan repair, RetailActiveGenerationSnapshot snapshot)
        => new(RetailActiveOpenDisposition.RepairRequired, null, readiness, repair, null, snapshot);
    internal static RetailActiveOpenResult Invalid(RetailImportFailure failure, RetailActiveGenerationSnapshot snapshot)
        => new(RetailActiveOpenDisposition.Invalid, null, null, null, failure, snapshot);
    internal static RetailActiveOpenResult Inconclusive(RetailImportFailure failure, RetailActiveGenerationSnapshot snapshot)
        => new(RetailActiveOpenDisposition.Inconclusive, null, null, null, failure, snapshot);
}

/// <summary>
/// Single-use authorization for a confirmed reset, following the same take-once pattern as
/// PreparedRetailGeneration but also bound to a process lock lease.
/// </summary>
public sealed class RetailConfirmedResetAuthorization : IDisposable
{
    private RetailGenerationStore.ConfirmedResetMintToken? token;
    internal RetailConfirmedResetAuthorization(RetailGenerationStore.ConfirmedResetMintToken token)
    {
        this.token = token ?? throw new ArgumentNullException(nameof(token));
    }

    internal RetailOperationResult<RetailGenerationStore.ConfirmedResetSession> TryConsumeFor(
        RetailGenerationStore expectedStore,
        RetailImportDurableFileSystem expectedRoot,
        RetailImportProcessLockLease expectedLease)
    {
        var localToken = Volatile.Read(ref token);
        if (localToken is null)
            return RetailOperationResult<RetailGenerationStore.ConfirmedResetSession>.Failed(
                RetailGenerationStore.CapabilityFailure());
        // The token is given the expected store, root and lease; only a successful session clears
        // the field, and a failure leaves the token in place.
        var session = localToken.TryConsumeFor(expectedStore, expectedRoot, expectedLease);
        if (session.Succeeded)
            Interlocked.CompareExchange(ref token, null, localToken);
        return session;
    }

    public void Dispose() => Interlocked.Exchange(ref token, null)?.Dispose();
}
