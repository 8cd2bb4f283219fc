/*
 * Defines immutable value types that describe a retail content import: progress snapshots,
 * relative paths, source identities and staging targets, directory entries, and reads that yield
 * either an entry or a completion marker. Source IDs and staging targets send their paths through
 * one shared canonical-path validator, and each entry checks its basename against the last segment
 * of its ID. A monotonic deadline, tied by reference to one clock, feeds a per-crawl discovery
 * budget. The budget enforces caps on depth, entry count and known bytes, requires each accepted
 * entry to be verified before the next one is accepted, and keeps the first failure it hits. Map
 * evidence pairs a 40-character lowercase hex UID with a non-empty profile mask.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZenlaTec.Mods.RA2.Content
{
	/// <summary>
	/// Every count must be non-negative. A total may be null when it is not yet known.
	/// </summary>
	public readonly struct RetailImportProgress : IEquatable<RetailImportProgress>
	{
		public RetailImportPhase Phase { get; }
		public RetailContentGroup? Group { get; }

		public int CompletedItems { get; }
		public int? TotalItems { get; }

		public long CompletedBytes { get; }
		public long? TotalBytes { get; }

		public string? SafeBasename { get; }

		/// <summary>
		/// Byte totals take priority over item totals. Decimal arithmetic keeps 100 times a large
		/// long from overflowing. The cast truncates and the result is clamped: 999 of 1000 bytes
		/// gives 99, and 1200 of 1000 gives 100. The result is null when neither total is positive,
		/// including a total of zero.
		/// </summary>
		public int? Percentage
		{
			get
			{
				if (TotalBytes is > 0)
					return (int)Math.Min(100, (100m * CompletedBytes) / TotalBytes.Value);

				if (TotalItems is > 0)
					return (int)Math.Min(100, (100m * CompletedItems) / TotalItems.Value);

				return null;
			}
		}

		public RetailImportProgress(
			RetailImportPhase phase,
			RetailContentGroup? group,
			int completedItems,
			int? totalItems,
			long completedBytes,
			long? totalBytes,
			string? safeBasename)
		{
			// Enum.IsDefined rejects integers cast to the enum that match no declared member.
			if (!Enum.IsDefined(typeof(RetailImportPhase), phase))
				throw new ArgumentOutOfRangeException(nameof(phase));
			if (group is not null && !Enum.IsDefined(typeof(RetailContentGroup), group.Value))
				throw new ArgumentOutOfRangeException(nameof(group));
			if (completedItems < 0)
				throw new ArgumentOutOfRangeException(nameof(completedItems));
			// With a null total the lifted comparison is false, so an unknown total passes.
			if (totalItems < 0)
				throw new ArgumentOutOfRangeException(nameof(totalItems));
			if (completedBytes < 0)
				throw new ArgumentOutOfRangeException(nameof(completedBytes));
			if (totalBytes < 0)
				throw new ArgumentOutOfRangeException(nameof(totalBytes));

			// An empty basename is allowed here, unlike in RetailSourceEntry, which passes
			// allowEmpty: false.
			RetailSafeBasename.Validate(safeBasename, nameof(safeBasename), allowEmpty: true);

			Phase = phase;
			Group = group;
			CompletedItems = completedItems;
			TotalItems = totalItems;
			CompletedBytes = completedBytes;
			TotalBytes = totalBytes;
			SafeBasename = safeBasename;
		}

		/// <summary>
		/// Nullable totals compare equal when both are null. The basename is compared ordinally, so
		/// names that differ only in case are different progress values.
		/// </summary>
		public bool Equals(RetailImportProgress other) =>
			Phase == other.Phase &&
			Group == other.Group &&
			CompletedItems == other.CompletedItems &&
			TotalItems == other.TotalItems &&
			CompletedBytes == other.CompletedBytes &&
			TotalBytes == other.TotalBytes &&
			StringComparer.Ordinal.Equals(SafeBasename, other.SafeBasename);

		public override bool Equals([NotNullWhen(true)] object? obj) =>
			obj is RetailImportProgress other && Equals(other);

		public override int GetHashCode() =>
			HashCode.Combine(
				Phase,
				Group,
				CompletedItems,
				TotalItems,
				CompletedBytes,
				TotalBytes,
				SafeBasename);

		public static bool operator ==(RetailImportProgress left, RetailImportProgress right) =>
			left.Equals(right);

		public static bool operator !=(RetailImportProgress left, RetailImportProgress right) =>
			!left.Equals(right);
	}

	// Purpose: validate one immutable RA2 artefact path vocabulary shared by all retail values.
	internal static class RetailCanonicalPath
	{
		/// <summary>
		/// A path passes only if it is non-empty, does not start with '/', and has no backslash or
		/// NUL. After that, every '/'-separated segment must be non-empty and not "." or "..". For
		/// example, "data/ra2.mix" passes, while "data//ra2.mix", "data/" (trailing empty segment)
		/// and "a/../b" throw. The input string is returned unchanged.
		/// </summary>
		public static string ValidateRelative(string? value, string parameterName)
		{
			if (string.IsNullOrEmpty(value) || value[0] == '/' || value.IndexOf('\\') >= 0 || value.IndexOf('\0') >= 0)
				throw new ArgumentException("The path must be a canonical relative path.", parameterName);

			// Exact segments remain significant; keep rejection rules in one place for all value types.
			var segments = value.Split('/');
			foreach (var segment in segments)
				if (segment.Length == 0 || segment == "." || segment == "..")
					throw new ArgumentException("The path must be a canonical relative path.", parameterName);

			return value;
		}

		/// <summary>
		/// Returns the text after the last '/', so "a/b/c.ini" gives "c.ini". A path with no slash
		/// is returned whole.
		/// </summary>
		public static string Basename(string path)
		{
			var separator = path.LastIndexOf('/');
			return separator < 0 ? path : path[(separator + 1)..];
		}
	}

	/// <summary>
	/// Identifies a source file by the index of its root plus a validated relative path. Ordering
	/// compares the root index first.
	/// </summary>
	public readonly struct RetailSourceId : IEquatable<RetailSourceId>, IComparable<RetailSourceId>
	{
		public int RootIndex { get; }
		public string CanonicalRelativePath { get; }

		public RetailSourceId(int rootIndex, string canonicalRelativePath)
		{
			if (rootIndex < 0)
				throw new ArgumentOutOfRangeException(nameof(rootIndex));
			RootIndex = rootIndex;
			CanonicalRelativePath = RetailCanonicalPath.ValidateRelative(
				canonicalRelativePath,
				nameof(canonicalRelativePath));
		}

		/// <summary>
		/// The ordinal comparison gives a culture-independent order in which uppercase sorts before
		/// lowercase, so "B.ini" comes before "a.ini".
		/// </summary>
		public int CompareTo(RetailSourceId other)
		{
			var comparison = RootIndex.CompareTo(other.RootIndex);
			return comparison != 0
				? comparison
				: StringComparer.Ordinal.Compare(CanonicalRelativePath, other.CanonicalRelativePath);
		}

		public bool Equals(RetailSourceId other) =>
			RootIndex == other.RootIndex &&
			StringComparer.Ordinal.Equals(CanonicalRelativePath, other.CanonicalRelativePath);

		public override bool Equals([NotNullWhen(true)] object? obj) =>
			obj is RetailSourceId other && Equals(other);

		/// <summary>
		/// A default(RetailSourceId) skips the constructor and has a null path, so hashing falls
		/// back to the empty string instead of throwing.
		/// </summary>
		public override int GetHashCode() =>
			HashCode.Combine(RootIndex, StringComparer.Ordinal.GetHashCode(CanonicalRelativePath ?? string.Empty));

		public static bool operator ==(RetailSourceId left, RetailSourceId right) => left.Equals(right);
		public static bool operator !=(RetailSourceId left, RetailSourceId right) => !left.Equals(right);
	}

	/// <summary>
	/// Holds a destination path under the staging area, checked by the same rules as source paths.
	/// </summary>
	public readonly struct RetailStagingTarget : IEquatable<RetailStagingTarget>
	{
		public string CanonicalRelativePath { get; }

		public RetailStagingTarget(string canonicalRelativePath)
		{
			CanonicalRelativePath = RetailCanonicalPath.ValidateRelative(
				canonicalRelativePath,
				nameof(canonicalRelativePath));
		}

		public bool Equals(RetailStagingTarget other) =>
			StringComparer.Ordinal.Equals(CanonicalRelativePath, other.CanonicalRelativePath);

		public override bool Equals([NotNullWhen(true)] object? obj) =>
			obj is RetailStagingTarget other && Equals(other);

		public override int GetHashCode() =>
			StringComparer.Ordinal.GetHashCode(CanonicalRelativePath ?? string.Empty);

		public static bool operator ==(RetailStagingTarget left, RetailStagingTarget right) =>
			left.Equals(right);

		public static bool operator !=(RetailStagingTarget left, RetailStagingTarget right) =>
			!left.Equals(right);
	}

	/// <summary>
	/// Describes one listed source item. A null Length means the size is unknown.
	/// </summary>
	public sealed record RetailSourceEntry
	{
		public RetailSourceId Id { get; }
		public string Basename { get; }
		public RetailSourceKind Kind { get; }
		public long? Length { get; }
		public bool IsSymbolicLink { get; }

		public RetailSourceEntry(RetailSourceId id, string basename, RetailSourceKind kind, long? length, bool isSymbolicLink)
		{
			// A default source ID bypasses constructor validation, and its null path marks it as
			// unusable.
			if (id.CanonicalRelativePath is null)
				throw new ArgumentException("A default source ID is not valid.", nameof(id));
			if (!Enum.IsDefined(typeof(RetailSourceKind), kind))
				throw new ArgumentOutOfRangeException(nameof(kind));

			RetailSafeBasename.Validate(basename, nameof(basename), allowEmpty: false);
			// The basename must equal the ID's final segment exactly. An ID path "data/ra2.mix"
			// accepts only "ra2.mix", not "RA2.MIX".
			if (!StringComparer.Ordinal.Equals(RetailCanonicalPath.Basename(id.CanonicalRelativePath), basename))
				throw new ArgumentException("The basename must exactly match the stable relative path.", nameof(basename));
			// A null length makes the lifted comparison false, so an unknown length is accepted.
			if (length < 0)
				throw new ArgumentOutOfRangeException(nameof(length));

			Id = id;
			Basename = basename;
			Kind = kind;
			Length = length;
			IsSymbolicLink = isSymbolicLink;
		}
	}

	/// <summary>
	/// Either carries one entry or marks the end of a listing. Entry can be read only when Kind is
	/// Entry.
	/// </summary>
	public sealed record RetailSourceRead
	{
		readonly RetailSourceEntry? entry;

		public RetailSourceReadKind Kind { get; }
		public RetailSourceEntry Entry =>
			Kind == RetailSourceReadKind.Entry
				? entry!
				: throw new InvalidOperationException("A completed read has no entry.");

		private RetailSourceRead(RetailSourceReadKind kind, RetailSourceEntry? entry)
		{
			Kind = kind;
			this.entry = entry;
		}

		/// <summary>
		/// Rejecting null here is what makes the null-forgiving access in Entry sound.
		/// </summary>
		public static RetailSourceRead Item(RetailSourceEntry entry) =>
			new(RetailSourceReadKind.Entry, entry ?? throw new ArgumentNullException(nameof(entry)));

		public static RetailSourceRead Complete() =>
			new(RetailSourceReadKind.Complete, null);
	}

	// Purpose: measure one explicitly owned monotonic deadline without consulting wall-clock time.
	public readonly struct RetailValidationDeadline : IEquatable<RetailValidationDeadline>
	{
		/// <summary>
		/// Null only in a default-constructed deadline. MatchesClock then returns false, so
		/// Remaining throws for any clock.
		/// </summary>
		readonly IRetailMonotonicClock? owningClock;

		public long StartTimestamp { get; }
		public TimeSpan Budget { get; }

		RetailValidationDeadline(
			IRetailMonotonicClock owningClock,
			long startTimestamp,
			TimeSpan budget)
		{
			if (owningClock is null)
				throw new ArgumentNullException(nameof(owningClock));
			if (startTimestamp < 0)
				throw new ArgumentOutOfRangeException(nameof(startTimestamp));
			if (budget <= TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(nameof(budget));

			this.owningClock = owningClock;
			StartTimestamp = startTimestamp;
			Budget = budget;
		}

		/// <summary>
		/// Reads the start timestamp from the same clock that will later measure elapsed time. The
		/// constructor rejects a zero or negative budget.
		/// </summary>
		public static RetailValidationDeadline Start(IRetailMonotonicClock clock, TimeSpan budget)
		{
			if (clock is null)
				throw new ArgumentNullException(nameof(clock));

			return new RetailValidationDeadline(
				clock,
				clock.GetTimestamp(),
				budget);
		}

		public bool MatchesClock(IRetailMonotonicClock clock) =>
			owningClock is not null && ReferenceEquals(owningClock, clock);

		/// <summary>
		/// With a 5 s budget, 2 s elapsed gives 3 s remaining, and 7 s elapsed gives zero rather
		/// than a negative span. A negative elapsed time throws, because it would otherwise extend
		/// the budget.
		/// </summary>
		public TimeSpan Remaining(IRetailMonotonicClock clock)
		{
			if (clock is null)
				throw new ArgumentNullException(nameof(clock));
			if (!MatchesClock(clock))
				throw new ArgumentException("The validation deadline belongs to a different clock.", nameof(clock));

			var elapsed = clock.GetElapsedTime(StartTimestamp, clock.GetTimestamp());
			if (elapsed < TimeSpan.Zero)
				throw new InvalidOperationException("A monotonic clock cannot move backwards.");
			if (elapsed >= Budget)
				return TimeSpan.Zero;
			return Budget - elapsed;
		}

		/// <summary>
		/// Expiry means elapsed time is at least the budget, since Remaining returns zero only in
		/// that case.
		/// </summary>
		public void ThrowIfExpired(IRetailMonotonicClock clock)
		{
			if (Remaining(clock) == TimeSpan.Zero)
				throw new TimeoutException("The validation deadline expired.");
		}

		/// <summary>
		/// Clocks are compared by reference, to match MatchesClock. The hash uses
		/// RuntimeHelpers.GetHashCode so that it follows reference identity even if the clock
		/// overrides GetHashCode.
		/// </summary>
		public bool Equals(RetailValidationDeadline other) =>
			ReferenceEquals(owningClock, other.owningClock) &&
			StartTimestamp == other.StartTimestamp &&
			Budget == other.Budget;

		public override bool Equals([NotNullWhen(true)] object? obj) =>
			obj is RetailValidationDeadline other && Equals(other);

		public override int GetHashCode() =>
			HashCode.Combine(
				owningClock is null ? 0 : RuntimeHelpers.GetHashCode(owningClock),
				StartTimestamp,
				Budget);

		public static bool operator ==(
			RetailValidationDeadline left,
			RetailValidationDeadline right) => left.Equals(right);

		public static bool operator !=(
			RetailValidationDeadline left,
			RetailValidationDeadline right) => !left.Equals(right);
	}

	// Purpose: count one content crawler's bounded work without sharing state with another crawler.
	public sealed class RetailDiscoveryBudget
	{
		/// <summary>
		/// Inclusive caps. A maximum depth of 0 allows depth 0 only.
		/// </summary>
		readonly int maximumDepth;
		readonly int maximumEntries;
		readonly long maximumKnownBytes;
		readonly IRetailMonotonicClock clock;
		readonly RetailValidationDeadline deadline;
		/// <summary>
		/// Once set, every public method returns this failure unchanged without doing further work.
		/// </summary>
		RetailImportFailure? terminalFailure;
		int verifiedEntries;
		/// <summary>
		/// Tracks the single accepted entry still awaiting verification, together with the depth
		/// and size that the verification must repeat.
		/// </summary>
		bool hasPendingAcceptance;
		int pendingDepth;
		long? pendingApparentBytes;

		public int AcceptedEntries { get; private set; }
		/// <summary>
		/// Sums only known sizes, so entries with a null length add nothing.
		/// </summary>
		public long AcceptedKnownBytes { get; private set; }

		internal RetailDiscoveryBudget(
			int maximumDepth,
			int maximumEntries,
			long maximumKnownBytes,
			IRetailMonotonicClock clock,
			RetailValidationDeadline deadline)
		{
			if (maximumDepth < 0)
				throw new ArgumentOutOfRangeException(nameof(maximumDepth));
			if (maximumEntries < 0)
				throw new ArgumentOutOfRangeException(nameof(maximumEntries));
			if (maximumKnownBytes < 0)
				throw new ArgumentOutOfRangeException(nameof(maximumKnownBytes));

			this.maximumDepth = maximumDepth;
			this.maximumEntries = maximumEntries;
			this.maximumKnownBytes = maximumKnownBytes;
			this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
			this.deadline = deadline;

			// A deadline from another clock is stored as a failure rather than thrown, so the
			// first Checkpoint or Try call reports it as a result.
			if (!deadline.MatchesClock(this.clock))
				terminalFailure = new RetailImportFailure(
					RetailImportErrorCode.ProfileContextFailure,
					diagnostic: RetailImportDiagnosticCode.ProfileMetadataMismatch);
		}

		/// <summary>
		/// Converts deadline expiry, and any overflow raised while measuring it, into latched
		/// failures, so callers see a result instead of an exception.
		/// </summary>
		public RetailOperationResult Checkpoint()
		{
			if (terminalFailure is not null)
				return RetailOperationResult.Failed(terminalFailure);
			try
			{
				deadline.ThrowIfExpired(clock);
				return RetailOperationResult.Success();
			}
			catch (TimeoutException)
			{
				return Fail(
					RetailImportErrorCode.ValidationTimedOut,
					RetailImportDiagnosticCode.DeadlineExceeded);
			}
			catch (OverflowException)
			{
				return Fail(
					RetailImportErrorCode.SourceLimitExceeded,
					RetailImportDiagnosticCode.ArithmeticOverflow);
			}
		}

		/// <summary>
		/// A depth equal to the maximum is allowed. A negative depth is a caller error and throws,
		/// but only when no failure is already latched.
		/// </summary>
		public RetailOperationResult TryEnterDirectory(int depth)
		{
			if (terminalFailure is not null)
				return RetailOperationResult.Failed(terminalFailure);
			if (depth < 0)
				throw new ArgumentOutOfRangeException(nameof(depth));

			var checkpoint = Checkpoint();
			if (!checkpoint.Succeeded)
				return checkpoint;
			if (depth > maximumDepth)
				return Fail(
					RetailImportErrorCode.SourceLimitExceeded,
					RetailImportDiagnosticCode.None);
			return RetailOperationResult.Success();
		}

		/// <summary>
		/// Checks run in this order: latched failure, deadline, pending verification, depth and
		/// size range, entry cap, byte cap. State changes only after all of them pass. For example,
		/// with a 100-byte cap and 90 bytes accepted, a 20-byte entry gives 110 and fails. With a
		/// cap of two entries and two accepted, the third entry fails.
		/// </summary>
		public RetailOperationResult TryAcceptEntry(int depth, long? apparentBytes)
		{
			if (terminalFailure is not null)
				return RetailOperationResult.Failed(terminalFailure);

			var checkpoint = Checkpoint();
			if (!checkpoint.Succeeded)
				return checkpoint;

			// A second listing before the first follow-up verification would hide real deletion.
			if (hasPendingAcceptance)
				return Fail(
					RetailImportErrorCode.SourceChanged,
					RetailImportDiagnosticCode.LengthMismatch);

			// A null size passes the lifted negative check.
			if (depth < 0 || depth > maximumDepth || apparentBytes < 0)
				return Fail(
					RetailImportErrorCode.SourceLimitExceeded,
					RetailImportDiagnosticCode.None);
			if (AcceptedEntries >= maximumEntries)
				return Fail(
					RetailImportErrorCode.SourceLimitExceeded,
					RetailImportDiagnosticCode.None);

			long proposedBytes;
			try
			{
				// Checked addition turns a wrap past long.MaxValue into an overflow failure
				// instead of a negative total that would pass the cap.
				proposedBytes = apparentBytes is { } bytes
					? checked(AcceptedKnownBytes + bytes)
					: AcceptedKnownBytes;
			}
			catch (OverflowException)
			{
				return Fail(
					RetailImportErrorCode.SourceLimitExceeded,
					RetailImportDiagnosticCode.ArithmeticOverflow);
			}

			if (proposedBytes > maximumKnownBytes)
				return Fail(
					RetailImportErrorCode.SourceLimitExceeded,
					RetailImportDiagnosticCode.None);

			AcceptedEntries++;
			AcceptedKnownBytes = proposedBytes;
			hasPendingAcceptance = true;
			pendingDepth = depth;
			pendingApparentBytes = apparentBytes;
			return RetailOperationResult.Success();
		}

		/// <summary>
		/// Succeeds only for the one pending acceptance whose depth and size match exactly, where
		/// null matches null. It then clears the pending slot so the next TryAcceptEntry can
		/// proceed.
		/// </summary>
		internal RetailOperationResult VerifyAcceptedEntry(int depth, long? apparentBytes)
		{
			if (terminalFailure is not null)
				return RetailOperationResult.Failed(terminalFailure);

			var checkpoint = Checkpoint();
			if (!checkpoint.Succeeded)
				return checkpoint;

			// A verification without one matching pending acceptance cannot be correlated safely.
			if (!hasPendingAcceptance ||
				AcceptedEntries != verifiedEntries + 1 ||
				depth != pendingDepth ||
				apparentBytes != pendingApparentBytes)
				return Fail(
					RetailImportErrorCode.SourceChanged,
					RetailImportDiagnosticCode.LengthMismatch);

			verifiedEntries++;
			hasPendingAcceptance = false;
			pendingApparentBytes = null;
			return RetailOperationResult.Success();
		}

		/// <summary>
		/// Succeeds only when every accepted entry has been verified. A crawl that accepted nothing
		/// also succeeds.
		/// </summary>
		internal RetailOperationResult VerifyComplete()
		{
			if (terminalFailure is not null)
				return RetailOperationResult.Failed(terminalFailure);

			var checkpoint = Checkpoint();
			if (!checkpoint.Succeeded)
				return checkpoint;

			if (hasPendingAcceptance ||
				AcceptedEntries != verifiedEntries)
				return Fail(
					RetailImportErrorCode.SourceChanged,
					RetailImportDiagnosticCode.LengthMismatch);

			return RetailOperationResult.Success();
		}

		RetailOperationResult Fail(
			RetailImportErrorCode code,
			RetailImportDiagnosticCode diagnostic)
		{
			// The first limit or clock failure remains the final result for this crawl.
			terminalFailure ??= new RetailImportFailure(
				code,
				diagnostic: diagnostic);
			return RetailOperationResult.Failed(terminalFailure);
		}
	}

	// Purpose: reserve map installation vocabulary without implementing any package or copy mutation.
	public sealed class RetailMapProfileEvidence
	{
		/// <summary>
		/// Instances come only from FromValidatedMap, because the constructor is private.
		/// </summary>
		public string CanonicalMapUid { get; }
		public Ra2MapCompatibleProfiles CompatibleProfiles { get; }

		RetailMapProfileEvidence(
			string canonicalMapUid,
			Ra2MapCompatibleProfiles compatibleProfiles)
		{
			CanonicalMapUid = ValidateUid(canonicalMapUid);
			// The mask must be non-zero and contain no bits outside ClassicAndDevelopment.
			if (compatibleProfiles == 0 ||
				(compatibleProfiles & ~Ra2MapCompatibleProfiles.ClassicAndDevelopment) != 0)
				throw new ArgumentOutOfRangeException(nameof(compatibleProfiles));
			CompatibleProfiles = compatibleProfiles;
		}

		internal static RetailMapProfileEvidence FromValidatedMap(
			string canonicalMapUid,
			Ra2MapCompatibleProfiles compatibleProfiles) =>
			new(canonicalMapUid, compatibleProfiles);

		/// <summary>
		/// Returns the same string so that the constructor can assign the result directly.
		/// </summary>
		static string ValidateUid(string? value)
		{
			if (value is null)
				throw new ArgumentNullException(nameof(value));
			// Exactly 40 characters from 0-9 and a-f are required, so uppercase hex is rejected.
			if (value.Length != 40 || value.Any(character =>
				(character < '0' || character > '9') &&
				(character < 'a' || character > 'f')))
				throw new ArgumentException(
					"The map UID must be 40 lowercase hexadecimal characters.",
					nameof(value));
			return value;
		}
	}
}
