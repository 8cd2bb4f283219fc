/*
 * Enumerates retail source entries under a discovery budget and turns them into a candidate plan.
 * Before each read it checks cancellation and the budget. The budget accepts each entry by its
 * directory depth and length. The loop keeps its own entry count and byte total, and these must
 * equal the budget's tallies after every entry and at completion, or the source is treated as
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace ZenlaTec.Mods.RA2.Content;

public static class RetailSourceDiscovery
{
	public static async Task<RetailOperationResult<RetailCandidatePlan>> DiscoverAsync(
		IRetailImportSourceSession sources,
		IRetailMonotonicClock clock,
		RetailValidationDeadline deadline,
		CancellationToken cancellationToken)
	{
		if (sources is null)
			throw new ArgumentNullException(nameof(sources));
		if (clock is null)
			throw new ArgumentNullException(nameof(clock));
		cancellationToken.ThrowIfCancellationRequested();
		// The limits are fixed here, and the same budget instance is handed to
		// OpenEnumerationAsync below.
		var budget = new RetailDiscoveryBudget(
			24,
			100000,
			34359738368L,
			clock,
			deadline);
		try
		{
			var checkpoint = budget.Checkpoint();
			if (!checkpoint.Succeeded)
				return RetailOperationResult<RetailCandidatePlan>.Failed(checkpoint.Failure);
			var openedEnumeration = await sources.OpenEnumerationAsync(budget, cancellationToken);
			if (!openedEnumeration.Succeeded)
				return RetailOperationResult<RetailCandidatePlan>.Failed(openedEnumeration.Failure);

			var entries = new List<RetailSourceEntry>();
			long knownBytes = 0;
			var enumeration = openedEnumeration.Value;
			try
			{
				while (true)
				{
					cancellationToken.ThrowIfCancellationRequested();
					checkpoint = budget.Checkpoint();
					if (!checkpoint.Succeeded)
						return RetailOperationResult<RetailCandidatePlan>.Failed(checkpoint.Failure);
					var readResult = await enumeration.ReadNextAsync(cancellationToken);
					if (!readResult.Succeeded)
						return RetailOperationResult<RetailCandidatePlan>.Failed(readResult.Failure);
					var read = readResult.Value;
					if (read.Kind == RetailSourceReadKind.Complete)
					{
						var complete = budget.VerifyComplete();
						if (!complete.Succeeded)
							return RetailOperationResult<RetailCandidatePlan>.Failed(complete.Failure);
						if (entries.Count != budget.AcceptedEntries || knownBytes != budget.AcceptedKnownBytes)
							return Failed(RetailImportErrorCode.SourceChanged,
								RetailImportDiagnosticCode.LengthMismatch);
						break;
					}
					// Any read kind other than Complete or Entry is treated as a changed source.
					if (read.Kind != RetailSourceReadKind.Entry)
						return Failed(RetailImportErrorCode.SourceChanged,
							RetailImportDiagnosticCode.MalformedEnvelope);

					var entry = read.Entry;
					var accepted = budget.VerifyAcceptedEntry(
						DirectoryDepth(entry.Id.CanonicalRelativePath), entry.Length);
					if (!accepted.Succeeded)
						return RetailOperationResult<RetailCandidatePlan>.Failed(accepted.Failure);
					entries.Add(entry);
					// An entry without a length counts toward the entry tally but adds no bytes;
					// the checked sum turns an overflow into a limit failure.
					if (entry.Length is { } length)
					{
						try
						{
							knownBytes = checked(knownBytes + length);
						}
						catch (OverflowException)
						{
							return Failed(RetailImportErrorCode.SourceLimitExceeded,
								RetailImportDiagnosticCode.ArithmeticOverflow);
						}
					}
					if (entries.Count != budget.AcceptedEntries || knownBytes != budget.AcceptedKnownBytes)
						return Failed(RetailImportErrorCode.SourceChanged,
							RetailImportDiagnosticCode.LengthMismatch);
				}
			}
			finally
			{
				// Runs on every exit from the loop, including early returns and exceptions, so the
				// enumeration is disposed before the result is built or the error is mapped.
				if (enumeration is not null)
					await enumeration.DisposeAsync();
			}
			return RetailCandidatePlan.Create(ImmutableArray.CreateRange(entries));
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Only cancellation of the caller's token is rethrown; other cancellations and every
			// other exception become a sanitized I/O failure.
			throw;
		}
		catch (OperationCanceledException)
		{
			return Failed(RetailImportErrorCode.SanitizedIoFailure);
		}
		catch (Exception)
		{
			return Failed(RetailImportErrorCode.SanitizedIoFailure);
		}
	}

	/// <summary>
	/// Counts '/' separators, so "a/b/c.mix" has depth 2 and a top-level name has depth 0.
	/// </summary>
	private static int DirectoryDepth(string canonicalRelativePath)
	{
		var count = 0;
		foreach (var character in canonicalRelativePath)
			if (character == '/')
				count++;
		return count;
	}

	private static RetailOperationResult<RetailCandidatePlan> Failed(
		RetailImportErrorCode code, RetailImportDiagnosticCode diagnostic = RetailImportDiagnosticCode.None) =>
		RetailOperationResult<RetailCandidatePlan>.Failed(
			new RetailImportFailure(code, diagnostic: diagnostic));
}
