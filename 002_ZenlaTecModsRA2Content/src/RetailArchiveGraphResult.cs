/*
 * Validates and holds the outcome of classifying retail archive content groups: a status for every
 * content group, one failure record per Invalid group, and the embedded map handles the result
 * takes ownership of. The constructor checks every group status and failure against fixed allowed
 * combinations, removes map handles whose digests repeat, and keeps the rest. If any check throws,
 * it disposes the handles it was given before rethrowing, so the caller gives up ownership whether
 * or not construction succeeds. Dispose then releases whatever handles were kept.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace ZenlaTec.Mods.RA2.Content
{
	public sealed class RetailArchiveGraphResult : IDisposable
	{
		/// <summary>
		/// Kept as a field rather than a get-only property so Dispose can swap it atomically by
		/// reference.
		/// </summary>
		ImmutableArray<ValidatedEmbeddedMapSource> ownedEmbeddedMaps;

		public ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> Groups { get; }
		public ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure> GroupFailures { get; }
		public ImmutableArray<ValidatedEmbeddedMapSource> EmbeddedMaps => ownedEmbeddedMaps;

		internal RetailArchiveGraphResult(
			ImmutableSortedDictionary<RetailContentGroup, RetailGroupStatus> groups,
			ImmutableSortedDictionary<RetailContentGroup, RetailImportFailure> groupFailures,
			ImmutableArray<ValidatedEmbeddedMapSource> ownedEmbeddedMaps)
		{
			try
			{
				var expectedGroups = Enum.GetValues<RetailContentGroup>();
				// The sorted dictionary's keys must match every enum value in ascending order, so
				// a missing, extra or unsorted group set is rejected.
				if (groups is null || groups.Count != expectedGroups.Length
					|| !groups.Keys.SequenceEqual(expectedGroups.OrderBy(group => group)))
					throw new ArgumentException("The graph result must contain exactly the five content groups.", nameof(groups));
				// Recognition must still be NotApplicable, and only an Invalid group may carry a
				// diagnostic.
				if (groups.Any(pair => pair.Value is null || !IsAllowedStatus(pair.Key, pair.Value) ||
					pair.Value.Recognition != RetailEditionRecognition.NotApplicable ||
					(pair.Value.Validation != RetailGroupValidation.Invalid && pair.Value.Diagnostic != RetailImportDiagnosticCode.None)))
					throw new ArgumentException("Task 2 group states must use the closed structural status matrix.", nameof(groups));

				if (groupFailures is null)
					throw new ArgumentNullException(nameof(groupFailures));
				// The Invalid groups are collected in the groups' sorted key order, so the failure
				// keys must list the same groups in the same order.
				var invalidGroups = groups.Where(pair => pair.Value.Validation == RetailGroupValidation.Invalid).Select(pair => pair.Key).ToArray();
				// Each failure must name its own key as its group and carry the same diagnostic as
				// that group's status.
				if (!groupFailures.Keys.SequenceEqual(invalidGroups) || groupFailures.Any(pair => pair.Value is null ||
					pair.Value.Group != pair.Key || groups[pair.Key].Diagnostic != pair.Value.Diagnostic || !IsAllowedFailure(pair.Key, pair.Value)))
					throw new ArgumentException("Invalid groups and group failures must have an exact one-to-one mapping.", nameof(groupFailures));

				if (ownedEmbeddedMaps.IsDefault || ownedEmbeddedMaps.Any(source => source is null))
					throw new ArgumentException("The embedded map array is invalid.", nameof(ownedEmbeddedMaps));
				// Handles are compared by reference, so passing one handle twice is an error. Two
				// separate handles with equal content are allowed and are merged below.
				var transferred = new HashSet<ValidatedEmbeddedMapSource>(MapSourceReferenceComparer.Instance);
				foreach (var source in ownedEmbeddedMaps)
				{
					if (!transferred.Add(source))
						throw new ArgumentException("The same embedded map handle was transferred more than once.", nameof(ownedEmbeddedMaps));
				}

				// Sorting by name and then digest fixes which handle survives each digest. For
				// example, handles named "b" and "a" with one digest keep "a" and dispose "b".
				var ordered = ownedEmbeddedMaps.OrderBy(source => source.SafeName, StringComparer.Ordinal)
					.ThenBy(source => source.SourceSha256, StringComparer.Ordinal)
					.ToArray();
				var unique = ImmutableArray.CreateBuilder<ValidatedEmbeddedMapSource>();
				var first = new Dictionary<string, ValidatedEmbeddedMapSource>(StringComparer.Ordinal);
				foreach (var source in ordered)
				{
					if (first.TryGetValue(source.SourceSha256, out var existing))
					{
						// Equal digests with different lengths mean the data is inconsistent. This
						// throws, and the catch block below disposes all the handles.
						if (existing.Length != source.Length)
							throw new InvalidDataException("Equal embedded-map digests have inconsistent lengths.");
						source.Dispose();
						continue;
					}
					first.Add(source.SourceSha256, source);
					unique.Add(source);
				}

				Groups = groups;
				GroupFailures = groupFailures;
				this.ownedEmbeddedMaps = unique.ToImmutable();
			}
			catch
			{
				// Handles are disposed once each by reference, including any already disposed as
				// duplicates above.
				if (!ownedEmbeddedMaps.IsDefault)
					RetailOwnershipCleanup.DisposeAll(ownedEmbeddedMaps.Where(source => source is not null)
						.Distinct(MapSourceReferenceComparer.Instance));
				throw;
			}
		}

		/// <summary>
		/// The Maps group can never be Invalid, which matches IsAllowedFailure always rejecting a
		/// Maps failure.
		/// </summary>
		static bool IsAllowedStatus(RetailContentGroup group, RetailGroupStatus status) => group switch
		{
			RetailContentGroup.Base or RetailContentGroup.Yuri => status.Validation is RetailGroupValidation.Missing
				or RetailGroupValidation.Invalid or RetailGroupValidation.Ready,
			RetailContentGroup.Ra2Music or RetailContentGroup.YuriMusic => status.Validation is RetailGroupValidation.Missing
				or RetailGroupValidation.Invalid or RetailGroupValidation.Ready,
			RetailContentGroup.Maps => status.Validation is RetailGroupValidation.Missing or RetailGroupValidation.Ready,
			_ => false
		};

		/// <summary>
		/// Accepts only fixed combinations of group, error code, diagnostic and archive basename.
		/// Any other combination makes the constructor throw.
		/// </summary>
		static bool IsAllowedFailure(RetailContentGroup group, RetailImportFailure failure)
		{
			if (group == RetailContentGroup.Maps)
				return false;
			if (failure.Code == RetailImportErrorCode.CorruptArchive && (failure.Diagnostic == RetailImportDiagnosticCode.MalformedEnvelope ||
				failure.Diagnostic == RetailImportDiagnosticCode.ArithmeticOverflow))
			{
				return group switch
				{
					RetailContentGroup.Base => failure.SafeBasename is "ra2.mix" or "language.mix",
					RetailContentGroup.Ra2Music => failure.SafeBasename == "theme.mix",
					RetailContentGroup.Yuri => failure.SafeBasename is "ra2md.mix" or "langmd.mix",
					RetailContentGroup.YuriMusic => failure.SafeBasename == "thememd.mix",
					_ => false
				};
			}
			if (group == RetailContentGroup.Base && failure.Code == RetailImportErrorCode.IncompleteBase &&
				failure.Diagnostic == RetailImportDiagnosticCode.MissingRequiredArchive)
			{
				return failure.SafeBasename is "ra2.mix" or "language.mix";
			}
			if (group == RetailContentGroup.Base && failure.Code == RetailImportErrorCode.MissingNestedBasePackage &&
				failure.Diagnostic == RetailImportDiagnosticCode.MissingRequiredArchive)
			{
				return failure.SafeBasename == "language.mix";
			}
			if (group == RetailContentGroup.Yuri && failure.Code == RetailImportErrorCode.PartialYuri &&
				failure.Diagnostic == RetailImportDiagnosticCode.MissingRequiredArchive)
			{
				return failure.SafeBasename is "ra2md.mix" or "langmd.mix";
			}
			// An InvalidAudio failure is accepted only for Base with "language.mix" or Yuri with
			// "langmd.mix", and only with one of the four listed diagnostics.
			return (group == RetailContentGroup.Base || group == RetailContentGroup.Yuri) &&
				failure.Code == RetailImportErrorCode.InvalidAudio &&
				failure.SafeBasename == (group == RetailContentGroup.Base ? "language.mix" : "langmd.mix") &&
				failure.Diagnostic is RetailImportDiagnosticCode.MalformedEnvelope or RetailImportDiagnosticCode.MalformedAudio
					or RetailImportDiagnosticCode.ArithmeticOverflow or RetailImportDiagnosticCode.MissingRequiredArchive;
		}

		public void Dispose()
		{
			// The atomic swap to Empty means a repeated or concurrent Dispose gets the empty array
			// and disposes nothing twice.
			var owned = ImmutableInterlocked.InterlockedExchange(ref ownedEmbeddedMaps, ImmutableArray<ValidatedEmbeddedMapSource>.Empty);
			if (!owned.IsDefault)
				RetailOwnershipCleanup.DisposeAll(owned);
			GC.SuppressFinalize(this);
		}

		sealed class MapSourceReferenceComparer : IEqualityComparer<ValidatedEmbeddedMapSource>
		{
			MapSourceReferenceComparer() { }
			public static MapSourceReferenceComparer Instance { get; } = new();
			public bool Equals(ValidatedEmbeddedMapSource? x, ValidatedEmbeddedMapSource? y) => ReferenceEquals(x, y);
			/// <summary>
			/// Uses the identity hash so that an overridden GetHashCode cannot make two distinct
			/// handles collide as equal.
			/// </summary>
			public int GetHashCode(ValidatedEmbeddedMapSource obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
		}
	}
}
