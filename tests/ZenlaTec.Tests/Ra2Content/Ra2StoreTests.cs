/*
 * Runs full imports into a temporary store and exercises the store's lifecycle: reopening the
 * active generation, replacing it by importing again, detecting damage, confirmed reset, recovery
 * from an interrupted publish, the process lock, and the metadata codec. Every importer uses a
 * fixed stub runtime contract, so none of these tests needs a real bundle. Most tests start from
 * Published, which imports a generated content folder into a fresh "store" directory. They then go
 * back through Reopen, which opens the store again and asks it for the active generation.
 */
using System.Collections.Immutable;
using ZenlaTec.Mods.RA2.Content;
using static ZenlaTec.Tests.Ra2Content.Ra2ContentFixtures;

namespace ZenlaTec.Tests.Ra2Content;

public class Ra2StoreTests
{
	/// <summary>
	/// The contract factory returns a contract built from the requested profile plus a constant
	/// hash, whatever the profile is.
	/// </summary>
	static RetailContentImporter Importer(string root) => new(root, profile =>
		RetailOperationResult<Ra2RuntimeContract>.Success(new Ra2RuntimeContract(profile, Sha256([1]), RetailFilenameCatalog.V1.DigestSha256, 1)));

	static async Task<(string Store, string Content)> Published(bool withYuri = true, string? content = null)
	{
		content ??= TempFolder();
		WriteContentFolder(content, withYuri: withYuri);
		var store = Path.Combine(TempFolder(), "store");
		Assert.True((await Importer(store).ImportAsync([content], default)).Published);
		return (store, content);
	}

	static RetailOperationResult<RetailActiveOpenResult> Reopen(string store)
	{
		// The store handle is disposed when this method returns, but the returned open result is
		// still used afterwards.
		using var reopened = Importer(store).OpenStore().Value;
		return reopened.OpenActive();
	}

	/// <summary>With ZENLATEC_RA2_SAMPLE_DIR set, the content folder imported first is written there, for trying the app's import by hand.</summary>
	[Fact]
	public async Task Published_import_reopens_with_verified_reads_and_a_second_import_replaces_it()
	{
		// An empty variable counts as unset, so the fixture falls back to a temporary folder.
		var (store, content) = await Published(content: Environment.GetEnvironmentVariable("ZENLATEC_RA2_SAMPLE_DIR") is { Length: > 0 } sample ? sample : null);
		using (var opened = Reopen(store).Value)
		{
			Assert.Equal(RetailActiveOpenDisposition.Ready, opened.Disposition);
			Assert.True(opened.Readiness!.YuriReady);
			using var snapshot = opened.TakeActiveSnapshot();
			using var read = snapshot.OpenVerifiedRead(snapshot.Catalog.Artifacts.Single(artifact => artifact.LogicalName == "ra2.mix"));
			var bytes = new MemoryStream();
			read.CopyTo(bytes);
			Assert.Equal(File.ReadAllBytes(Path.Combine(content, "ra2.mix")), bytes.ToArray());
			Assert.Equal(1, snapshot.Pointer.Epoch);
		}

		var baseOnly = TempFolder();
		WriteContentFolder(baseOnly);
		var steps = new List<int?>();
		// SynchronousProgress records each step on the calling thread. A standard Progress<T> can
		// post callbacks later, so the list might not be complete or in order when the assertion
		// runs.
		var second = await Importer(store).ImportAsync([baseOnly], default, new SynchronousProgress(step => steps.Add(step.Percentage)));
		Assert.Equal(new int?[] { 25, 50, 75, 100 }, steps);
		Assert.Equal(new RetailContentStatus(ContentState.Ready, ContentState.Missing, ContentState.Missing, ContentState.Ready), second.Status);
		using var replaced = Reopen(store).Value;
		using var active = replaced.TakeActiveSnapshot();
		// The second import is base-only, so the epoch moves from 1 to 2 and the profile drops to
		// Base.
		Assert.Equal((2L, Ra2RuntimeProfileId.Base), (active.Pointer.Epoch, active.Catalog.Profile));
		// Only one generation directory is left and it is the active one, so the generation from
		// the first import was removed.
		Assert.Equal(active.Pointer.GenerationId, Path.GetFileName(Assert.Single(Directory.GetDirectories(Path.Combine(store, "generations")))));
		Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(store, "pending", "items")));
	}

	sealed class SynchronousProgress(Action<RetailImportProgress> report) : IProgress<RetailImportProgress>
	{
		public void Report(RetailImportProgress value) => report(value);
	}

	static void FlipLastByte(string path)
	{
		var bytes = File.ReadAllBytes(path);
		// XOR with 0xFF always changes the byte. On an empty file this line would throw.
		bytes[^1] ^= 0xFF;
		File.WriteAllBytes(path, bytes);
	}

	[Fact]
	public async Task Damaged_generation_needs_repair_or_is_invalid_and_a_damaged_pointer_fails_to_open()
	{
		var (store, _) = await Published();
		string generation;
		using (var opened = Reopen(store).Value)
			generation = Path.Combine(store, "generations", opened.TakeActiveSnapshot().Pointer.GenerationId, "content");

		// The Yuri map is picked out by its text. The maps keep their names, so Psychic content
		// identifies it.
		var yuriMap = Directory.GetFiles(Path.Combine(generation, "maps")).Single(path =>
			File.ReadAllText(path).Contains("Psychic"));
		FlipLastByte(yuriMap);
		using (var repair = Reopen(store).Value)
		{
			Assert.Equal(RetailActiveOpenDisposition.RepairRequired, repair.Disposition);
			Assert.Equal(Path.GetFileNameWithoutExtension(yuriMap), Assert.Single(repair.Repair!.RemoveMapLogicalNames));
		}

		// The damage builds up: the map stays corrupted, and now the base archive is too, which
		// moves the result from repair to invalid.
		FlipLastByte(Path.Combine(generation, "base", "ra2.mix"));
		using (var invalid = Reopen(store).Value)
			Assert.Equal((RetailActiveOpenDisposition.Invalid, RetailContentGroup.Base), (invalid.Disposition, invalid.Failure!.Group));

		// Corrupting the pointer itself stops the open before any generation is checked, and it
		// reports a hash mismatch.
		FlipLastByte(Path.Combine(store, "active.ptr"));
		var damaged = Reopen(store);
		Assert.Equal((RetailImportErrorCode.ReceiptMismatch, RetailImportDiagnosticCode.HashMismatch),
			(damaged.Failure!.Code, damaged.Failure.Diagnostic));
	}

	[Fact]
	public async Task Confirmed_reset_leaves_an_empty_root()
	{
		var (store, _) = await Published(withYuri: false);
		using (var opened = Importer(store).OpenStore().Value)
			Assert.True(opened.ResetConfirmed(opened.AuthorizeConfirmedReset(), default).Succeeded);
		Assert.Empty(Directory.GetFileSystemEntries(store));
		using var missing = Reopen(store).Value;
		Assert.Equal(RetailActiveOpenDisposition.Missing, missing.Disposition);
	}

	[Fact]
	public async Task Recovery_removes_the_generation_of_an_interrupted_publication()
	{
		var (store, _) = await Published(withYuri: false);
		var policy = RetailOwnerOnlyStoragePolicy.Instance;
		// A generation id made from epoch 9, well ahead of the published epoch 1, with a Prepared
		// journal naming it. Together these look like a publish that stopped before the pointer
		// moved.
		var interrupted = RetailImportPaths.NewGenerationId(9);
		using (var fileSystem = RetailImportDurableFileSystem.Open(store, policy, policy).Value)
		using (var processLock = RetailImportProcessLock.Open(fileSystem).Value)
		using (var lease = processLock.TryAcquire().TakeLease())
		{
			Assert.True(fileSystem.EnsureDirectory(lease, RetailImportPaths.GenerationDirectoryPath(interrupted, 9), default).Succeeded);
			var journal = new RetailPublishJournal(1, RetailPublishState.Prepared, 9, false, null, interrupted,
				RetailImportPaths.NewCommitId(), null, [RetailContentGroup.Base], ["base/ra2.mix"]);
			Assert.True(fileSystem.WriteAtomic(lease, RetailImportPaths.PublishJournalPath(), RetailImportMetadataCodec.Encode(journal), default).Succeeded);
		}

		using (var reopened = Importer(store).OpenStore().Value)
			Assert.True(reopened.Recover(default).Succeeded);
		// Recover deletes the half-published generation, and the earlier active generation still
		// opens as Ready.
		Assert.False(Directory.Exists(Path.Combine(store, "generations", interrupted)));
		using var active = Reopen(store).Value;
		Assert.Equal(RetailActiveOpenDisposition.Ready, active.Disposition);
	}

	[Fact]
	public void Process_lock_refuses_a_second_holder()
	{
		var root = TempFolder();
		var policy = RetailOwnerOnlyStoragePolicy.Instance;
		using var first = RetailImportDurableFileSystem.Open(root, policy, policy).Value;
		// Two separate file-system handles on one root stand in for two processes competing for
		// the lock.
		using var second = RetailImportDurableFileSystem.Open(root, policy, policy).Value;
		using var firstLock = RetailImportProcessLock.Open(first).Value;
		using var secondLock = RetailImportProcessLock.Open(second).Value;
		using var held = firstLock.TryAcquire();
		Assert.Equal(RetailImportProcessLockAcquireDisposition.Acquired, held.Disposition);
		using (var refused = secondLock.TryAcquire())
			Assert.Equal(RetailImportProcessLockAcquireDisposition.Busy, refused.Disposition);
		// Disposing the held result frees the lock, so the second holder's next TryAcquire
		// succeeds.
		held.Dispose();
		using var after = secondLock.TryAcquire();
		Assert.Equal(RetailImportProcessLockAcquireDisposition.Acquired, after.Disposition);
	}

	static void RoundTrips<T>(byte[] encoded, Func<byte[], RetailOperationResult<T>> decode, Func<T, byte[]> encode)
	{
		// Decoding and then re-encoding must give back exactly the original bytes.
		Assert.Equal(encoded, encode(decode(encoded).Value));
		var flipped = (byte[])encoded.Clone();
		// Flipping the first byte after the header corrupts the body, which the codec has to
		// report as a hash mismatch.
		flipped[RetailImportMetadataCodec.HeaderLength] ^= 1;
		Assert.Equal(RetailImportDiagnosticCode.HashMismatch, decode(flipped).Failure!.Diagnostic);
	}

	[Fact]
	public async Task Metadata_codec_round_trips_each_document_and_rejects_a_flipped_byte()
	{
		var (store, _) = await Published();
		using var opened = Reopen(store).Value;
		using var snapshot = opened.TakeActiveSnapshot();
		RoundTrips(RetailImportMetadataCodec.Encode(snapshot.Pointer), RetailImportMetadataCodec.DecodeActiveGenerationPointer, RetailImportMetadataCodec.Encode);
		RoundTrips(RetailImportMetadataCodec.Encode(snapshot.Catalog), RetailImportMetadataCodec.DecodeRetailGenerationCatalog, RetailImportMetadataCodec.Encode);
		RoundTrips(RetailImportMetadataCodec.Encode(snapshot.Receipt), RetailImportMetadataCodec.DecodeRetailGenerationReceipt, RetailImportMetadataCodec.Encode);
		// The journal and seal have no stored copy in a published store, so they are built here
		// with placeholder ids.
		var journal = new RetailPublishJournal(1, RetailPublishState.Prepared, 3, true, snapshot.Pointer.GenerationId,
			RetailImportPaths.NewGenerationId(3), RetailImportPaths.NewCommitId(), null, [RetailContentGroup.Base], ["base/ra2.mix"]);
		RoundTrips(RetailImportMetadataCodec.Encode(journal), RetailImportMetadataCodec.DecodeRetailPublishJournal, RetailImportMetadataCodec.Encode);
		var seal = new RetailPendingSeal(1, RetailImportPaths.NewPendingId(), new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
			[new RetailPendingArtifact(0, "ra2.mix", "ra2.mix", RetailContentGroup.Base, 5, Sha256([2]))], 5);
		RoundTrips(RetailImportMetadataCodec.Encode(seal), RetailImportMetadataCodec.DecodeRetailPendingSeal, RetailImportMetadataCodec.Encode);
	}
}
