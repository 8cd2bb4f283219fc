/*
 * Keeps retail archive streams under explicit ownership. RetailArchiveInputDescriptor checks an
 * archive's root name, content group, length and digest, and RetailOwnedArchiveInput binds one
 * readable, seekable stream to such a descriptor. RetailArchiveInputBatch gathers distinct inputs
 * into a sorted set. Each TakeOwnership disposes what it was given if it throws, so the caller
 * gives up ownership as soon as it makes the call. A detach hands the owned objects on; after
 * that, Dispose releases nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ZenlaTec.Mods.Cnc.FileSystem;

namespace ZenlaTec.Mods.RA2.Content;

internal sealed record RetailArchiveInputDescriptor
{
	/// <summary>
	/// The fixed set of root archive names, each tied to one content group; names compare
	/// ordinally, so case must match exactly.
	/// </summary>
	private static readonly ImmutableDictionary<string, RetailContentGroup> Roots = new Dictionary<string,
		RetailContentGroup>(StringComparer.Ordinal)
	{
		{ "ra2.mix", RetailContentGroup.Base },
		{ "language.mix", RetailContentGroup.Base },
		{ "theme.mix", RetailContentGroup.Ra2Music },
		{ "ra2md.mix", RetailContentGroup.Yuri },
		{ "langmd.mix", RetailContentGroup.Yuri },
		{ "thememd.mix", RetailContentGroup.YuriMusic }
	}.ToImmutableDictionary(StringComparer.Ordinal);

	public string CanonicalLogicalName { get; }
	public RetailContentGroup Group { get; }
	public long Length { get; }
	public string Sha256 { get; }

	internal RetailArchiveInputDescriptor(string canonicalLogicalName, RetailContentGroup group,
		long length, string sha256)
	{
		// Null becomes an empty key because the dictionary lookup rejects null keys; no root is
		// empty, so the lookup fails like any unknown name.
		if (!Roots.TryGetValue(canonicalLogicalName ?? string.Empty, out var expectedGroup) ||
		    expectedGroup != group)
		{
			throw new ArgumentException(
				"The archive root name and content group do not match.", nameof(canonicalLogicalName));
		}
		// Accepts 0 through 2147483648 inclusive, which is one more than int.MaxValue.
		if (length is < 0 or > 2147483648)
			throw new ArgumentOutOfRangeException(nameof(length));
		// The digest must be exactly 64 lowercase hex characters; uppercase is rejected, not
		// folded.
		if (sha256 is null || sha256.Length != 64 || sha256.Any(
			character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
		{
			throw new ArgumentException(
				"The source digest must be canonical lowercase SHA-256.", nameof(sha256));
		}

		CanonicalLogicalName = canonicalLogicalName;
		Group = group;
		Length = length;
		Sha256 = sha256;
	}
}

internal sealed class RetailOwnedArchiveInput : IDisposable
{
	private Stream? stream;

	public RetailArchiveInputDescriptor Descriptor { get; }

	private RetailOwnedArchiveInput(RetailArchiveInputDescriptor descriptor,
		Stream ownedPinnedStream)
	{
		Descriptor = descriptor;
		stream = ownedPinnedStream;
	}

	internal static RetailOwnedArchiveInput TakeOwnership(RetailArchiveInputDescriptor descriptor,
		Stream ownedPinnedStream)
	{
		// A null stream throws before the try, since there is nothing to dispose; after this
		// point, any failure disposes the stream and rethrows.
		if (ownedPinnedStream is null)
			throw new ArgumentNullException(nameof(ownedPinnedStream));
		try
		{
			if (descriptor is null)
				throw new ArgumentNullException(nameof(descriptor));
			if (!ownedPinnedStream.CanRead || !ownedPinnedStream.CanSeek)
			{
				throw new ArgumentException(
					"The owned archive stream must be readable and seekable.",
					nameof(ownedPinnedStream));
			}
			// The stream must be at its start and exactly as long as the descriptor says.
			if (ownedPinnedStream.Position != 0 || ownedPinnedStream.Length != descriptor.Length)
			{
				throw new ArgumentException(
					"The owned archive stream does not match its descriptor.",
					nameof(ownedPinnedStream));
			}
			return new RetailOwnedArchiveInput(descriptor, ownedPinnedStream);
		}
		catch
		{
			RetailOwnershipCleanup.Dispose(ownedPinnedStream);
			throw;
		}
	}

	/// <summary>
	/// The atomic exchange lets only one caller take the stream; a second detach throws, and
	/// Dispose then has nothing to release.
	/// </summary>
	internal Stream DetachOwnedPinnedStream() =>
		Interlocked.Exchange(ref stream, null) ??
		throw new InvalidOperationException("The archive input ownership was already detached.");

	public void Dispose()
	{
		// The exchange means repeated or concurrent Dispose calls release the stream only once.
		RetailOwnershipCleanup.Dispose(Interlocked.Exchange(ref stream, null));
		GC.SuppressFinalize(this);
	}
}

internal sealed class RetailArchiveInputBatch : IDisposable
{
	/// <summary>
	/// Guards inputs and detached together, so detach and dispose always see them as a consistent
	/// pair.
	/// </summary>
	private readonly object sync = new();
	private ImmutableArray<RetailOwnedArchiveInput> inputs;
	private bool detached;

	internal ImmutableArray<RetailOwnedArchiveInput> Inputs
	{
		get
		{
			lock (sync)
				return inputs;
		}
	}

	private RetailArchiveInputBatch(ImmutableArray<RetailOwnedArchiveInput> ownedInputs)
	{
		inputs = ownedInputs;
	}

	internal static RetailArchiveInputBatch TakeOwnership(
		ImmutableArray<RetailOwnedArchiveInput> ownedInputs)
	{
		// Enumerating a default ImmutableArray throws, so an empty array is used for cleanup when
		// the argument itself is default.
		var cleanupBuffer = ownedInputs.IsDefault ? Array.Empty<RetailOwnedArchiveInput>()
			: (IEnumerable<RetailOwnedArchiveInput>)ownedInputs;
		try
		{
			if (ownedInputs.IsDefault)
				throw new ArgumentException("A default archive input array is invalid.", nameof(ownedInputs));
			// Rejects null entries, the same object passed twice (found by reference) and two
			// inputs that share a root name.
			var identities = new HashSet<RetailOwnedArchiveInput>(ReferenceComparer.Instance);
			var roots = new HashSet<string>(StringComparer.Ordinal);
			foreach (var input in ownedInputs)
			{
				if (input is null)
					throw new ArgumentException("The archive input array contains null.", nameof(ownedInputs));
				if (!identities.Add(input))
				{
					throw new ArgumentException(
						"The same owned archive input was transferred twice.",
						nameof(ownedInputs));
				}
				if (!roots.Add(input.Descriptor.CanonicalLogicalName))
				{
					throw new ArgumentException(
						"The archive input batch contains a duplicate root name.",
						nameof(ownedInputs));
				}
			}
			// Sorts by the group's enum value, then by root name ordinally, so the caller's order
			// does not affect the batch order.
			var ordered = ownedInputs.OrderBy(input => input.Descriptor.Group)
				.ThenBy(input => input.Descriptor.CanonicalLogicalName, StringComparer.Ordinal)
				.ToImmutableArray();
			return new RetailArchiveInputBatch(ordered);
		}
		catch
		{
			// Each distinct non-null input is disposed once, then the original exception is
			// rethrown.
			RetailOwnershipCleanup.DisposeAll(cleanupBuffer.Where(input => input is not null)
				.Distinct(ReferenceComparer.Instance));
			throw;
		}
	}

	internal ImmutableArray<RetailOwnedArchiveInput> DetachOwnedInputs()
	{
		lock (sync)
		{
			// Only one detach succeeds; Dispose also sets detached, so detaching a disposed batch
			// throws.
			if (detached)
				throw new InvalidOperationException("The archive input batch ownership was already consumed.");
			detached = true;
			var result = inputs;
			inputs = ImmutableArray<RetailOwnedArchiveInput>.Empty;
			return result;
		}
	}

	public void Dispose()
	{
		ImmutableArray<RetailOwnedArchiveInput> current;
		lock (sync)
		{
			// The inputs are swapped out under the lock but disposed after it is released.
			current = inputs;
			inputs = ImmutableArray<RetailOwnedArchiveInput>.Empty;
			detached = true;
		}
		RetailOwnershipCleanup.DisposeAll(current);
		GC.SuppressFinalize(this);
	}

	private sealed class ReferenceComparer : IEqualityComparer<RetailOwnedArchiveInput>
	{
		public static ReferenceComparer Instance { get; } = new();

		/// <summary>
		/// Compares by identity; RuntimeHelpers.GetHashCode ignores any overridden GetHashCode.
		/// </summary>
		public bool Equals(RetailOwnedArchiveInput? x, RetailOwnedArchiveInput? y) => ReferenceEquals(x, y);
		public int GetHashCode(RetailOwnedArchiveInput obj) =>
			RuntimeHelpers.GetHashCode(obj);
	}
}
