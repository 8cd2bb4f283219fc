/*
 * Holds the shared vocabulary of the retail import: content groups, error and diagnostic codes,
 * profiles and status enums, plus the types that carry outcomes. RetailImportFailure and
 * RetailGroupStatus check every enum with Enum.IsDefined in their constructors, so values cast
 * from stored numbers can't enter them undefined. RetailOperationResult and its generic form count
 * as succeeded exactly when they carry no failure, and reading the value of a failed generic
 * result throws. RetailSafeBasename sets the rules for any name shown or stored, and the clock and
 * source interfaces let callers time validation and enumerate picked sources.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ZenlaTec.Mods.RA2.Content;

// Numbers are persisted as int or byte: keep the order.
public enum RetailContentGroup { Base, Ra2Music, Yuri, YuriMusic, Maps }

/// <summary>
/// Failures built with an undefined code are rejected by RetailImportFailure's constructor.
/// </summary>
public enum RetailImportErrorCode
{
	Cancelled, CorruptArchive, CorruptJournal, DuplicateConflict, EmptySelection, IncompleteBase, InvalidAudio,
	MissingNestedBasePackage, PartialYuri, ProfileContextFailure, ProfileUnavailable, ReceiptMismatch,
	RuntimeResourcesMissing, SanitizedIoFailure, SourceArchitectureMismatch, SourceChanged, SourceIsExecutable,
	SourceLimitExceeded, SourcePermissionDenied, StoragePolicyFailure, UpdateRequired, ValidationTimedOut
}

public enum RetailImportDiagnosticCode
{
	/// <summary>
	/// None is 0, the default diagnostic of a failure built without one.
	/// </summary>
	None = 0, ArithmeticOverflow, AudioMetadataInvalid, AudioPayloadInvalid, DeadlineExceeded, HashMismatch,
	InsufficientCapacity, InvalidMapPackage, InvalidSpawnLayout, JournalInvalid, LengthMismatch, MalformedAudio,
	MalformedEnvelope, MissingRequiredArchive, PointerMismatch, ProfileMetadataMismatch, SecurityScopeDenied
}

public enum Ra2RuntimeProfileId { Base, Yuri }

[Flags]
public enum Ra2MapCompatibleProfiles { Base = 1, Yuri = 2, ClassicAndDevelopment = 3 }

public enum RetailGroupValidation { Initialized, Missing, Invalid, Partial, Ready, Unavailable }

public enum RetailEditionRecognition { NotApplicable, Unrecognized, CompatibleUnrecognized, Recognized }

/// <summary>A file the player picked by itself, or one found while crawling a picked folder.</summary>
public enum RetailSourceKind { SelectedFile, DirectoryDiscoveredFile }

public enum RetailSourceReadKind { Entry, Complete }

public enum RetailImportPhase { Discovery, Validation, Copy, Publication }

/// <summary>Typed, sanitized failure: a code, the group and archive basename it concerns, and a diagnostic.</summary>
public sealed class RetailImportFailure
{
	public RetailImportErrorCode Code { get; }
	public RetailContentGroup? Group { get; }
	public string? SafeBasename { get; }
	public RetailImportDiagnosticCode Diagnostic { get; }

	public RetailImportFailure(RetailImportErrorCode code, RetailContentGroup? group = null, string? safeBasename = null,
		RetailImportDiagnosticCode diagnostic = RetailImportDiagnosticCode.None)
	{
		// Each enum is checked because a cast from an int can hold a value with no name.
		if (!Enum.IsDefined(code))
			throw new ArgumentOutOfRangeException(nameof(code));
		if (group is { } value && !Enum.IsDefined(value))
			throw new ArgumentOutOfRangeException(nameof(group));
		if (!Enum.IsDefined(diagnostic))
			throw new ArgumentOutOfRangeException(nameof(diagnostic));
		// allowEmpty lets a failure carry no basename, as null or empty.
		RetailSafeBasename.Validate(safeBasename, nameof(safeBasename), allowEmpty: true);
		Code = code;
		Group = group;
		SafeBasename = safeBasename;
		Diagnostic = diagnostic;
	}
}

public class RetailOperationResult
{
	/// <summary>
	/// Success is defined by the absence of a failure; there is no separate flag.
	/// </summary>
	public bool Succeeded => Failure is null;
	public RetailImportFailure? Failure { get; }

	protected RetailOperationResult(RetailImportFailure? failure) => Failure = failure;

	public static RetailOperationResult Success() => new(null);

	/// <summary>
	/// Rejecting null keeps every failed result carrying a failure.
	/// </summary>
	public static RetailOperationResult Failed(RetailImportFailure failure) =>
		new(failure ?? throw new ArgumentNullException(nameof(failure)));
}

public sealed class RetailOperationResult<T> : RetailOperationResult
{
	/// <summary>
	/// Holds default on a failed result; only reachable through Value when succeeded.
	/// </summary>
	readonly T value;

	/// <summary>Reading the value of a failed result throws.</summary>
	public T Value => Succeeded ? value : throw new InvalidOperationException("A failed result has no value.");

	RetailOperationResult(T value, RetailImportFailure? failure)
		: base(failure) => this.value = value;

	public static RetailOperationResult<T> Success(T value) => new(value, null);

	/// <summary>
	/// Hides the base Failed so the generic type returns a typed result; the value is left as
	/// default.
	/// </summary>
	public static new RetailOperationResult<T> Failed(RetailImportFailure failure) =>
		new(default!, failure ?? throw new ArgumentNullException(nameof(failure)));
}

public sealed class RetailGroupStatus
{
	public RetailGroupValidation Validation { get; }
	public RetailEditionRecognition Recognition { get; }
	public RetailImportDiagnosticCode Diagnostic { get; }

	public RetailGroupStatus(RetailGroupValidation validation, RetailEditionRecognition recognition,
		RetailImportDiagnosticCode diagnostic)
	{
		// Any undefined value throws, but the exception always names validation.
		if (!Enum.IsDefined(validation) || !Enum.IsDefined(recognition) || !Enum.IsDefined(diagnostic))
			throw new ArgumentOutOfRangeException(nameof(validation));
		Validation = validation;
		Recognition = recognition;
		Diagnostic = diagnostic;
	}
}

/// <summary>A single file name as shown to the player: no path separators, control characters or dot names.</summary>
public static class RetailSafeBasename
{
	public static void Validate(string? value, string parameterName, bool allowEmpty = false)
	{
		if (string.IsNullOrEmpty(value))
		{
			if (allowEmpty)
				return;
			throw new ArgumentException("A basename is required.", parameterName);
		}

		// Trim comparison rejects leading or trailing whitespace, for example " a" trims to length
		// 1 against 2. Also rejected are names over 255 UTF-16 characters, "." and "..", control
		// characters, '/', '\\', ':' and the line and paragraph separators U+2028 and U+2029.
		if (value.Length > 255 || value is "." or ".." || value.Trim().Length != value.Length ||
			value.Any(character => char.IsControl(character) || character is '/' or '\\' or ':' or '\u2028' or '\u2029'))
			throw new ArgumentException("The basename is not safe to show or store.", parameterName);
	}
}

public interface IRetailMonotonicClock
{
	long GetTimestamp();
	TimeSpan GetElapsedTime(long startingTimestamp, long endingTimestamp);
}

/// <summary>The program's monotonic clock.</summary>
public sealed class RetailStopwatchClock : IRetailMonotonicClock
{
	public static RetailStopwatchClock Instance { get; } = new();

	public long GetTimestamp() => Stopwatch.GetTimestamp();

	/// <summary>
	/// Converts the tick difference with Stopwatch's frequency, so both timestamps must come from
	/// GetTimestamp.
	/// </summary>
	public TimeSpan GetElapsedTime(long startingTimestamp, long endingTimestamp) =>
		Stopwatch.GetElapsedTime(startingTimestamp, endingTimestamp);
}

public interface IRa2MapSourceHandle : IDisposable
{
	string SafeName { get; }
	long Length { get; }
	string SourceSha256 { get; }
	System.IO.Stream OpenVerifiedRead();
}

/// <summary>The picked sources. Each entry is accepted by the budget before it is handed out.</summary>
public interface IRetailImportSourceSession
{
	ValueTask<RetailOperationResult<IRetailSourceEnumeration>> OpenEnumerationAsync(RetailDiscoveryBudget budget,
		CancellationToken cancellationToken);
}

public interface IRetailSourceEnumeration : IAsyncDisposable
{
	ValueTask<RetailOperationResult<RetailSourceRead>> ReadNextAsync(CancellationToken cancellationToken);
}

public static class IosImportEnvelopePolicyV1
{
	/// <summary>Budget for one root archive, started when its validation begins.</summary>
	public static TimeSpan ArchiveTimeout { get; } = TimeSpan.FromMinutes(2);
}
