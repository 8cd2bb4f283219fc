/*
 * Turns a set of picked files into a published generation of imported content, and maps the
 * outcome to what the player sees. ImportAsync measures and hashes the discovered archives, then
 * validates them as a graph, reads map evidence and picks a profile. It then asks the
 * caller-supplied contractFor for that profile's runtime contract, and prepares and publishes a
 * generation in the store. Each failing step returns early as a RetailImportResult, whose
 * constructor derives a player-facing error through ToError and a status through
 * RetailContentStatus.FromReadiness. VerifyRuntimeContract is a separate static path that checks
 * the app bundle against a manifest.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ZenlaTec.Mods.RA2.Content;

/// <summary>What the player is told about a failed import.</summary>
public enum RetailImportError
{
	Generic, Cancelled, UnsupportedContent, ExecutableContent, InsufficientSpace, IncompleteBaseContent, DuplicateFileName, IoFailure
}

public enum ContentState { Ready, Incomplete, Unsupported, Missing }

/// <summary>The player-facing state of the imported content, read from a generation's readiness groups.</summary>
public sealed record RetailContentStatus(ContentState Base, ContentState Yuri, ContentState Audio, ContentState Maps)
{
	public static RetailContentStatus FromReadiness(RetailReadinessResult readiness)
	{
		if (readiness is null)
			throw new ArgumentNullException(nameof(readiness));
		// Maps one group's validation. Invalid becomes Incomplete only when the recorded failure
		// is PartialYuri; every other Invalid, and any value not listed, becomes Unsupported.
		// Groups is indexed directly, so every group queried is expected to be present.
		ContentState State(RetailContentGroup group) => readiness.Groups[group].Validation switch
		{
			RetailGroupValidation.Ready => ContentState.Ready,
			RetailGroupValidation.Missing => ContentState.Missing,
			RetailGroupValidation.Invalid when readiness.GroupFailures.TryGetValue(group, out var failure) &&
				failure.Code == RetailImportErrorCode.PartialYuri => ContentState.Incomplete,
			_ => ContentState.Unsupported,
		};

		// Music is Ready when Ra2Music is Ready and YuriMusic is Ready or Missing, and Incomplete
		// when only one of them is Ready; otherwise it takes Ra2Music's state. For example,
		// Ra2Music Missing with YuriMusic Ready gives Incomplete.
		var music = new[] { State(RetailContentGroup.Ra2Music), State(RetailContentGroup.YuriMusic) };
		// Base and Yuri show Ready only when the readiness as a whole says so. A group that
		// validated Ready on its own but is not ready overall shows Incomplete.
		return new RetailContentStatus(
			readiness.BaseReady ? ContentState.Ready : State(RetailContentGroup.Base) == ContentState.Ready ? ContentState.Incomplete : State(RetailContentGroup.Base),
			readiness.YuriReady ? ContentState.Ready : State(RetailContentGroup.Yuri) == ContentState.Ready ? ContentState.Incomplete : State(RetailContentGroup.Yuri),
			music[0] == ContentState.Ready && music[1] is ContentState.Ready or ContentState.Missing ? ContentState.Ready
				: music.Contains(ContentState.Ready) ? ContentState.Incomplete : music[0],
			State(RetailContentGroup.Maps));
	}
}

/// <summary>The outcome of one import as the app shows it, over the store's <see cref="RetailGenerationImportResult"/>.</summary>
public sealed class RetailImportResult
{
	public RetailGenerationImportResult Generation { get; }
	public bool Published => Generation.Published;
	/// <summary>Null when the import was published.</summary>
	public RetailImportError? Error { get; }
	/// <summary>The content now active, when the import was published.</summary>
	public RetailContentStatus? Status { get; }

	RetailImportResult(RetailGenerationImportResult generation)
	{
		// Error is null exactly when the generation carries no failure, and Status is set only
		// when an active readiness exists; both are computed once here.
		Generation = generation ?? throw new ArgumentNullException(nameof(generation));
		Error = generation.Failure is null ? null : ToError(generation.Failure);
		Status = generation.ActiveReadiness is null ? null : RetailContentStatus.FromReadiness(generation.ActiveReadiness);
	}

	internal static RetailImportResult From(RetailGenerationImportResult generation) => new(generation);

	/// <summary>
	/// Wraps a bare failure in a failed generation result, so every early return in ImportAsync has
	/// the same shape.
	/// </summary>
	internal static RetailImportResult Failed(RetailImportFailure failure) => new(RetailGenerationImportResult.Failed(failure));

	public static RetailImportError ToError(RetailImportFailure failure)
	{
		// The capacity diagnostic is checked before the code and wins over it. For example, a
		// SanitizedIoFailure with an InsufficientCapacity diagnostic reports InsufficientSpace,
		// not IoFailure.
		if (failure.Diagnostic == RetailImportDiagnosticCode.InsufficientCapacity)
			return RetailImportError.InsufficientSpace;
		// Any code not listed here falls to Generic.
		return failure.Code switch
		{
			RetailImportErrorCode.Cancelled => RetailImportError.Cancelled,
			RetailImportErrorCode.SourceIsExecutable => RetailImportError.ExecutableContent,
			RetailImportErrorCode.DuplicateConflict => RetailImportError.DuplicateFileName,
			RetailImportErrorCode.IncompleteBase or RetailImportErrorCode.MissingNestedBasePackage => RetailImportError.IncompleteBaseContent,
			RetailImportErrorCode.SourceArchitectureMismatch or RetailImportErrorCode.CorruptArchive or RetailImportErrorCode.InvalidAudio
				or RetailImportErrorCode.PartialYuri or RetailImportErrorCode.ProfileUnavailable or RetailImportErrorCode.UpdateRequired
				or RetailImportErrorCode.SourceLimitExceeded or RetailImportErrorCode.EmptySelection => RetailImportError.UnsupportedContent,
			RetailImportErrorCode.SanitizedIoFailure or RetailImportErrorCode.SourcePermissionDenied or RetailImportErrorCode.SourceChanged
				or RetailImportErrorCode.StoragePolicyFailure or RetailImportErrorCode.CorruptJournal
				or RetailImportErrorCode.ReceiptMismatch => RetailImportError.IoFailure,
			_ => RetailImportError.Generic,
		};
	}
}

/// <summary>
/// Runs an import of picked files into the generation store: discovery, archive graph, map
/// evidence, profile choice, then a staged generation that is published as the active one.
/// </summary>
public sealed class RetailContentImporter
{
	/// <summary>
	/// One budget covers validation. The deadline ImportAsync starts from it is shared by
	/// discovery, graph validation and profile validation, and each VerifyRuntimeContract call
	/// starts its own deadline.
	/// </summary>
	static readonly TimeSpan ValidationBudget = TimeSpan.FromMinutes(10);

	readonly string storeRoot;
	readonly Func<Ra2RuntimeProfileId, RetailOperationResult<Ra2RuntimeContract>> contractFor;
	readonly IRetailMonotonicClock clock;

	/// <param name="storeRoot">The absolute folder of the generation store; created when missing.</param>
	/// <param name="contractFor">The verified runtime contract of the app build for a profile.</param>
	public RetailContentImporter(string storeRoot, Func<Ra2RuntimeProfileId, RetailOperationResult<Ra2RuntimeContract>> contractFor,
		IRetailMonotonicClock? clock = null)
	{
		// Only a fully qualified path is accepted, so the store location does not depend on the
		// working directory.
		if (string.IsNullOrEmpty(storeRoot) || !Path.IsPathFullyQualified(storeRoot))
			throw new ArgumentException("The store root must be an absolute path.", nameof(storeRoot));
		this.storeRoot = storeRoot;
		this.contractFor = contractFor ?? throw new ArgumentNullException(nameof(contractFor));
		// Without a clock the shared stopwatch clock is used.
		this.clock = clock ?? RetailStopwatchClock.Instance;
	}

	/// <summary>
	/// Creates the store folder on every call before opening it, with the owner-only policy for
	/// both policy arguments; the caller disposes the returned store.
	/// </summary>
	public RetailOperationResult<RetailGenerationStore> OpenStore()
	{
		Directory.CreateDirectory(storeRoot);
		return RetailGenerationStore.Open(storeRoot, RetailOwnerOnlyStoragePolicy.Instance, RetailOwnerOnlyStoragePolicy.Instance);
	}

	/// <summary>The status of the active generation; null when nothing usable is imported.</summary>
	public RetailContentStatus? ReadStatus()
	{
		// Any failure to open the store or its active generation reads as nothing imported, and
		// both are disposed before returning.
		var store = OpenStore();
		if (!store.Succeeded)
			return null;
		using (store.Value)
		{
			var opened = store.Value.OpenActive();
			if (!opened.Succeeded)
				return null;
			using var result = opened.Value;
			return result.Readiness is null ? null : RetailContentStatus.FromReadiness(result.Readiness);
		}
	}

	/// <param name="progress">Told after each of the four steps: discovery, validation, copy, publication.</param>
	public async Task<RetailImportResult> ImportAsync(IReadOnlyList<string> pickedPaths, CancellationToken cancellationToken,
		IProgress<RetailImportProgress>? progress = null)
	{
		// Progress is reported only after a phase succeeds, as step (int)phase + 1 of 4; a failing
		// phase returns without reporting.
		void Report(RetailImportPhase phase) =>
			progress?.Report(new RetailImportProgress(phase, null, (int)phase + 1, 4, 0, null, null));
		try
		{
			var session = new RetailFolderImportSourceSession(pickedPaths);
			var deadline = RetailValidationDeadline.Start(clock, ValidationBudget);
			// Discovery runs under the shared deadline and the token; a failed plan is returned
			// before any archive is opened.
			var plan = await RetailSourceDiscovery.DiscoverAsync(session, clock, deadline, cancellationToken);
			if (!plan.Succeeded)
				return RetailImportResult.Failed(plan.Failure!);
			Report(RetailImportPhase.Discovery);
			// Map candidates are left out of the archive list. Each other candidate is read once
			// here for its length and SHA-256, and keeps a delegate that reopens the same path
			// later.
			var archives = plan.Value.Candidates.Where(candidate => candidate.Group != RetailContentGroup.Maps)
				.Select(candidate => Measure(candidate, session.ResolvePath(candidate.SourceId))).ToImmutableArray();
			// Two archives with the same logical name under ordinal comparison fail the whole
			// import as a duplicate conflict, before the archives are reopened for validation.
			if (archives.Select(archive => archive.LogicalName).Distinct(StringComparer.Ordinal).Count() != archives.Length)
				return RetailImportResult.Failed(new RetailImportFailure(RetailImportErrorCode.DuplicateConflict));
			// Each archive is opened again here, and its stream is paired with the measured
			// descriptor and passed to TakeOwnership, both per archive and for the batch.
			var inputs = RetailArchiveInputBatch.TakeOwnership(archives.Select(archive => RetailOwnedArchiveInput.TakeOwnership(
				new RetailArchiveInputDescriptor(archive.LogicalName, archive.Group, archive.Length, archive.Sha256),
				archive.OpenRead())).ToImmutableArray());
			var graph = new RetailArchiveGraphValidator(RetailArchiveGraphValidator.IosV1Policy, clock, RetailFilenameCatalog.V1)
				.ValidateOwned(inputs, deadline, cancellationToken);
			if (!graph.Succeeded)
				return RetailImportResult.Failed(graph.Failure!);
			// The validated graph is disposed when the method returns, after maps and profile have
			// been read from it and the generation has been published.
			using var archiveGraph = graph.Value;
			var maps = RetailEmbeddedMapEvidence.ReadMaps(archiveGraph, cancellationToken);
			var profile = new RetailProfileValidator(clock).Validate(archiveGraph, maps.Select(map => map.Evidence).ToImmutableArray(),
				deadline, cancellationToken);
			if (!profile.Succeeded)
				return RetailImportResult.Failed(profile.Failure!);
			Report(RetailImportPhase.Validation);
			// contractFor is called only after profile validation, with the profile it selected.
			var contract = contractFor(profile.Value.SelectedProfile);
			if (!contract.Succeeded)
				return RetailImportResult.Failed(contract.Failure!);
			var store = OpenStore();
			if (!store.Succeeded)
				return RetailImportResult.Failed(store.Failure!);
			// The store is disposed on every path out of this block, including the early failure
			// returns.
			using (store.Value)
			{
				var prepared = store.Value.Prepare(profile.Value, contract.Value, archives, maps, cancellationToken);
				if (!prepared.Succeeded)
					return RetailImportResult.Failed(prepared.Failure!);
				Report(RetailImportPhase.Copy);
				using var generation = prepared.Value;
				using var published = store.Value.Publish(generation, cancellationToken);
				// Any disposition other than Published is reported through the publish result's
				// failure.
				if (published.Disposition != RetailPublishDisposition.Published)
					return RetailImportResult.Failed(published.Failure!);
				Report(RetailImportPhase.Publication);
				return RetailImportResult.From(RetailGenerationImportResult.PublishedSuccess(published.Readiness!));
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Cancellation is reported only when this import's token requested it; an
			// OperationCanceledException from any other source is not caught here and propagates.
			return RetailImportResult.Failed(new RetailImportFailure(RetailImportErrorCode.Cancelled));
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
		{
			// I/O, access and argument errors from any step are collapsed into one sanitized
			// failure; other exception types propagate.
			return RetailImportResult.Failed(new RetailImportFailure(RetailImportErrorCode.SanitizedIoFailure));
		}
	}

	static RetailValidatedArchive Measure(RetailPlannedCandidate candidate, string path)
	{
		// The whole file is read once for the hash, written as 64 lowercase hex characters. This
		// stream is closed on return, and the reopen delegate keeps only the path.
		using var stream = File.OpenRead(path);
		return new RetailValidatedArchive(candidate.SafeBasename, candidate.Group, stream.Length,
			Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), () => File.OpenRead(path));
	}

	/// <summary>
	/// The app build's runtime contract for a profile: framed from the bundle's inventory, build
	/// identity and manifest, then every bundled file it names leased and hashed.
	/// </summary>
	public static RetailOperationResult<Ra2RuntimeContract> VerifyRuntimeContract(RuntimeContractInputs inputs, ZenlaTec.Manifest manifest,
		Ra2RuntimeProfileId profile, string bundleDirectory, int mapFormatVersion, CancellationToken cancellationToken)
	{
		var clock = RetailStopwatchClock.Instance;
		var deadline = RetailValidationDeadline.Start(clock, ValidationBudget);
		// Builds the expected contract from the inputs, the profile's manifest selection and the
		// manifest under a fresh deadline; a failure here is returned before the bundle folder is
		// touched.
		var expectation = new Ra2RuntimeContractBuilder(inputs).BuildExpected(profile, profile.ManifestSelection(), manifest,
			RetailFilenameCatalog.V1.DigestSha256, mapFormatVersion, 1, 1, deadline, clock, cancellationToken);
		if (!expectation.Succeeded)
			return RetailOperationResult<Ra2RuntimeContract>.Failed(expectation.Failure!);
		var root = IosRuntimeResourceRoot.Open(bundleDirectory);
		// Any failure to open the bundle folder is reported as a missing runtime, whatever failure
		// Open itself returned.
		if (!root.Succeeded)
			return RetailOperationResult<Ra2RuntimeContract>.Failed(RetailRuntimeContractFailures.RuntimeMissing());
		using (root.Value)
		{
			// The preflight reads the bundle through the opened root, and the root is disposed
			// once the check returns.
			var verified = new IosRuntimeResourcePreflight(inputs).Check(expectation.Value, manifest, root.Value, deadline, clock, cancellationToken);
			return verified.Succeeded
				? RetailOperationResult<Ra2RuntimeContract>.Success(verified.Value.Contract)
				: RetailOperationResult<Ra2RuntimeContract>.Failed(verified.Failure!);
		}
	}
}
