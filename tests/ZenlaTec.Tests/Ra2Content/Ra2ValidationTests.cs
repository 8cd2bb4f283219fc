/*
 * Covers the validation stages that run before an import is stored: source discovery, archive
 * graph checks, profile choice, filename catalog lookup, and map scanning. Each test writes its
 * content folder with the shared fixtures, then alters it one step at a time, so a later assertion
 * depends on the files the earlier steps left behind.
 */
using System.Collections.Immutable;
using ZenlaTec.Mods.Cnc.FileSystem;
using ZenlaTec.Mods.RA2.Content;
using static ZenlaTec.Tests.Ra2Content.Ra2ContentFixtures;

namespace ZenlaTec.Tests.Ra2Content;

public class Ra2ValidationTests
{
	static async Task<RetailOperationResult<RetailCandidatePlan>> Discover(params string[] paths)
	{
		var clock = RetailStopwatchClock.Instance;
		// Every discovery gets a fresh one-minute deadline.
		return await RetailSourceDiscovery.DiscoverAsync(new RetailFolderImportSourceSession(paths), clock,
			RetailValidationDeadline.Start(clock, TimeSpan.FromMinutes(1)), default);
	}

	[Fact]
	public async Task Discovery_plans_a_folder_and_refuses_executables_and_links()
	{
		var folder = TempFolder();
		WriteContentFolder(folder);
		Directory.CreateDirectory(Path.Combine(folder, "Maps"));
		File.WriteAllText(Path.Combine(folder, "Maps", "Dune.MAP"), "x");
		// readme.txt is not in the candidate list, and its bytes are not counted below.
		File.WriteAllText(Path.Combine(folder, "readme.txt"), "skipped");

		var plan = await Discover(folder);
		Assert.True(plan.Succeeded);
		Assert.Equal(new[] { ("Dune.MAP", RetailContentGroup.Maps), ("language.mix", RetailContentGroup.Base), ("ra2.mix", RetailContentGroup.Base) },
			plan.Value.Candidates.Select(candidate => (candidate.SafeBasename, candidate.Group)));
		// The 1 is the one-byte Dune.MAP written above, added to the sizes of the two base
		// archives.
		Assert.Equal(1 + new FileInfo(Path.Combine(folder, "ra2.mix")).Length + new FileInfo(Path.Combine(folder, "language.mix")).Length,
			plan.Value.KnownSourceBytes);

		var setup = Path.Combine(folder, "Setup.exe");
		// Only the "MZ" content and the .exe name are written, and that is enough to refuse this
		// path as a source.
		File.WriteAllText(setup, "MZ");
		var executable = await Discover(setup);
		Assert.Equal(RetailImportErrorCode.SourceIsExecutable, executable.Failure!.Code);

		// A symbolic link to an existing archive is refused by name, even though its target is
		// valid.
		File.CreateSymbolicLink(Path.Combine(folder, "theme.mix"), Path.Combine(folder, "ra2.mix"));
		var linked = await Discover(folder);
		Assert.Equal((RetailImportErrorCode.SourcePermissionDenied, "theme.mix"), (linked.Failure!.Code, linked.Failure.SafeBasename));
	}

	[Fact]
	public void Archive_graph_accepts_a_base_set_and_reports_damage_per_group()
	{
		var folder = TempFolder();
		WriteContentFolder(folder);
		using (var graph = ValidateArchives(folder).Value)
		{
			Assert.Equal(RetailGroupValidation.Ready, graph.Groups[RetailContentGroup.Base].Validation);
			Assert.Equal(RetailGroupValidation.Ready, graph.Groups[RetailContentGroup.Maps].Validation);
			Assert.Equal(RetailGroupValidation.Missing, graph.Groups[RetailContentGroup.Yuri].Validation);
			var map = Assert.Single(graph.EmbeddedMaps);
			Assert.Equal(("tour.map", Sha256(MapText("Tour"))), (map.SafeName, map.SourceSha256));
			using var read = new StreamReader(map.OpenVerifiedRead());
			Assert.StartsWith("[Basic]", read.ReadToEnd());
		}

		// The override returns an expected hash of 64 zeros for ra2.mix only, which is a mismatch
		// against the real file.
		var changed = ValidateArchives(folder, name => name == "ra2.mix" ? new string('0', 64) : null);
		Assert.Equal((RetailImportErrorCode.SourceChanged, RetailImportDiagnosticCode.HashMismatch, "ra2.mix"),
			(changed.Failure!.Code, changed.Failure.Diagnostic, changed.Failure.SafeBasename));

		var ra2 = File.ReadAllBytes(Path.Combine(folder, "ra2.mix"));
		// ra2.mix loses its last four bytes, and language.mix becomes a mix holding only an empty
		// cameo.mix. Base is now invalid and its embedded map is gone.
		File.WriteAllBytes(Path.Combine(folder, "ra2.mix"), ra2[..^4]);
		File.WriteAllBytes(Path.Combine(folder, "language.mix"), Mix(("cameo.mix", Mix())));
		using (var damaged = ValidateArchives(folder).Value)
		{
			Assert.Equal(RetailGroupValidation.Invalid, damaged.Groups[RetailContentGroup.Base].Validation);
			Assert.Equal((RetailImportErrorCode.CorruptArchive, "ra2.mix"),
				(damaged.GroupFailures[RetailContentGroup.Base].Code, damaged.GroupFailures[RetailContentGroup.Base].SafeBasename));
			Assert.Empty(damaged.EmbeddedMaps);
		}

		// Putting back the full ra2.mix while language.mix keeps its replacement moves the Base
		// failure to a missing nested package.
		File.WriteAllBytes(Path.Combine(folder, "ra2.mix"), ra2);
		using var noAudio = ValidateArchives(folder).Value;
		Assert.Equal(RetailImportErrorCode.MissingNestedBasePackage, noAudio.GroupFailures[RetailContentGroup.Base].Code);
	}

	static RetailOperationResult<RetailProfileValidation> ChooseProfile(string folder)
	{
		// The graph is disposed when this method returns, after Validate has used it.
		using var graph = ValidateArchives(folder).Value;
		var clock = RetailStopwatchClock.Instance;
		return new RetailProfileValidator(clock).Validate(graph, RetailEmbeddedMapEvidence.Read(graph, default),
			RetailValidationDeadline.Start(clock, TimeSpan.FromMinutes(1)), default);
	}

	[Fact]
	public void Profile_choice_takes_Yuri_only_with_Yuri_content_and_needs_a_base_map()
	{
		var baseOnly = TempFolder();
		WriteContentFolder(baseOnly);
		var chosen = ChooseProfile(baseOnly).Value;
		Assert.Equal(Ra2RuntimeProfileId.Base, chosen.SelectedProfile);
		// Root archives are listed in mount order, which is ra2.mix first.
		Assert.Equal(new[] { "ra2.mix", "language.mix" }, chosen.MountContract.RootArchives);

		var withYuri = TempFolder();
		WriteContentFolder(withYuri, withYuri: true);
		var yuri = ChooseProfile(withYuri).Value;
		Assert.Equal(Ra2RuntimeProfileId.Yuri, yuri.SelectedProfile);
		Assert.Equal(RetailGroupValidation.Ready, yuri.Groups[RetailContentGroup.Yuri].Validation);
		// Two maps: the base tour map and the Yuri map.
		Assert.Equal(2, yuri.Maps.Length);

		var noMaps = TempFolder();
		WriteContentFolder(noMaps, withMaps: false);
		// Without maps, base content alone gives no usable profile.
		Assert.Equal(RetailImportErrorCode.ProfileUnavailable, ChooseProfile(noMaps).Failure!.Code);
	}

	[Fact]
	public void Filename_catalog_V1_resolves_known_names_under_both_hash_types()
	{
		var catalog = RetailFilenameCatalog.V1;
		// Lookup works from hashes. The uppercase name hashed under CRC32 still resolves to the
		// lowercase catalog name.
		Assert.True(catalog.TryResolve(PackageEntry.HashFilename("LANGUAGE.MIX", PackageHashType.CRC32), PackageHashType.CRC32, out var name));
		Assert.Equal("language.mix", name);
		Assert.True(catalog.TryResolve(PackageEntry.HashFilename("local mix database.dat", PackageHashType.Classic), PackageHashType.Classic, out name));
		Assert.Equal("local mix database.dat", name);
		// tour.map is not in the catalog, so its hash does not resolve.
		Assert.False(catalog.TryResolve(PackageEntry.HashFilename("tour.map", PackageHashType.CRC32), PackageHashType.CRC32, out _));
		Assert.Equal(1, catalog.Version);
	}

	[Fact]
	public void Map_scanner_finds_the_maps_named_inside_imported_archives()
	{
		var folder = TempFolder();
		WriteContentFolder(folder, withYuri: true);
		var maps = new RetailCompatibleMapSourceScanner().Scan(folder, null, default);
		Assert.Equal(new[] { "psychic.yrm", "tour.map" }, maps.Select(map => map.SafeName));
		// The results are psychic.yrm then tour.map, so index 1 is the tour map.
		using var read = new StreamReader(maps[1].OpenVerifiedRead());
		Assert.Contains("Name=Tour", read.ReadToEnd());
	}
}
