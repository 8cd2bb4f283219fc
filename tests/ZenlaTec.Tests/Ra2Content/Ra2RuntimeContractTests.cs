/*
 * Checks that the RA2 runtime contract digest depends on bundle file contents, and that the
 * importer's preflight rejects a bundle whose files no longer match. Bundle lays out a temporary
 * iOS-style bundle: a tab-separated row list, one small file per row, and a copy of the content
 * assembly. Inputs reads that bundle back into descriptor inventory and build identity. Digest
 * feeds those inputs through the contract builder for the Base profile. Each test builds a fresh
 * bundle, changes one file, and compares results from before and after the change.
 */
using System.Collections.Immutable;
using ZenlaTec.Mods.RA2.Content;
using static ZenlaTec.Tests.Ra2Content.Ra2ContentFixtures;

namespace ZenlaTec.Tests.Ra2Content;

public class Ra2RuntimeContractTests
{
	/// <summary>
	/// 296 rows as the build registers them: 12 base-only, 19 Yuri-only (7 contracts) and 265 shared
	/// (146 contracts), so Base applies to 277 rows and 146 contract files.
	/// </summary>
	static (Ra2RuntimeProfileId[] Profiles, RuntimeContractResourcePurpose Purpose, string Name) Row(int index) => (
		index < 12 ? [Ra2RuntimeProfileId.Base] : index < 31 ? [Ra2RuntimeProfileId.Yuri] : [Ra2RuntimeProfileId.Base, Ra2RuntimeProfileId.Yuri],
		index is >= 12 and < 19 or >= 31 and < 177 ? RuntimeContractResourcePurpose.Contract : RuntimeContractResourcePurpose.Resource,
		index switch
		{
			0 => "mods/ra2/mod.ios-base.yaml",
			1 => "mods/ra2/manifest/gameplay-base.yaml",
			2 => "mods/ra2/manifest/filesystem-ios-base.yaml",
			31 => "mods/ra2/manifest/common.yaml",
			_ => $"r/{index:D3}.bin",
		});

	/// <summary>
	/// The contract list is Row(31) through Row(176), the shared contract rows, so the manifest
	/// lines up with what the builder expects for Base.
	/// </summary>
	static readonly ZenlaTec.Manifest BaseManifest = new("ra2", "mod.ios-base.yaml",
		["manifest/common.yaml", "manifest/gameplay-base.yaml", "manifest/filesystem-ios-base.yaml"], ["zh-CN"],
		Enumerable.Range(31, 146).Select(index => Row(index).Name).ToImmutableArray(), ["ra2"]);

	static string Bundle()
	{
		var bundle = TempFolder();
		// Each line has four tab-separated columns: name, name again, profiles joined by commas,
		// purpose.
		var lines = Enumerable.Range(0, 296).Select(index => Row(index)).Select(row =>
			$"{row.Name}\t{row.Name}\t{string.Join(',', row.Profiles)}\t{row.Purpose}");
		File.WriteAllLines(Path.Combine(bundle, "contract.tsv"), lines);
		foreach (var index in Enumerable.Range(0, 296))
		{
			var path = Path.Combine(bundle, Row(index).Name);
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// The content "row {index}" differs per row, so every file has its own hash.
			File.WriteAllText(path, $"row {index}");
		}

		// The assembly is copied in so the managed-image source has an image inside the bundle to
		// identify.
		File.Copy(typeof(RetailContentImporter).Assembly.Location, Path.Combine(bundle, "ZenlaTec.Mods.RA2.Content.dll"));
		return bundle;
	}

	static RuntimeContractInputs Inputs(string bundle)
	{
		// These descriptors carry zero length and the hash of an empty input, so the only
		// differences between rows are name, profiles and purpose.
		var shape = RuntimeContractDescriptorFraming.ShapeDigest(1, Enumerable.Range(0, 296).Select(index => Row(index))
			.Select(row => new RuntimeContractResourceDescriptor(row.Name, row.Name, 0, Sha256([]), [.. row.Profiles], row.Purpose))
			.ToImmutableArray());
		var clock = RetailStopwatchClock.Instance;
		var identity = new RuntimeBuildIdentityReader(new IosRuntimeManagedImageSource(bundle), Sha256([7]))
			.Capture(RetailValidationDeadline.Start(clock, TimeSpan.FromMinutes(1)), clock, default);
		// The expected row count, 296, has to match the number of lines Bundle writes.
		return new RuntimeContractInputs(RuntimeContractDescriptorInventory.FromBundle(bundle, "contract.tsv", 1, 296, shape).Value, identity.Value);
	}

	static string Digest(RuntimeContractInputs inputs)
	{
		var clock = RetailStopwatchClock.Instance;
		return new Ra2RuntimeContractBuilder(inputs).BuildExpected(Ra2RuntimeProfileId.Base, Ra2RuntimeProfileId.Base.ManifestSelection(),
			BaseManifest, RetailFilenameCatalog.V1.DigestSha256, 1, 1, 1, RetailValidationDeadline.Start(clock, TimeSpan.FromMinutes(1)),
			clock, default).Value.Contract.ContractDigest;
	}

	[Fact]
	public void Contract_digest_is_stable_for_the_same_inputs_and_follows_a_changed_descriptor()
	{
		var bundle = Bundle();
		var inputs = Inputs(bundle);
		Assert.Equal(Digest(inputs), Digest(inputs));
		// r/040.bin is row 40, a shared contract row. The second Digest re-reads the bundle
		// through Inputs, otherwise it would reuse the old descriptors.
		File.WriteAllText(Path.Combine(bundle, "r/040.bin"), "changed");
		Assert.NotEqual(Digest(inputs), Digest(Inputs(bundle)));
	}

	[Fact]
	public void Preflight_verifies_the_bundle_and_reports_a_changed_file_as_missing()
	{
		var bundle = Bundle();
		var inputs = Inputs(bundle);
		var verified = RetailContentImporter.VerifyRuntimeContract(inputs, BaseManifest, Ra2RuntimeProfileId.Base, bundle, 1, default);
		Assert.Equal(Digest(inputs), verified.Value.ContractDigest);
		// "row 999" is the same length as the original "row 200", so only the bytes change and the
		// size does not. The inputs are not re-read, so preflight checks the old descriptors
		// against the new file.
		File.WriteAllText(Path.Combine(bundle, "r/200.bin"), "row 999");
		var changed = RetailContentImporter.VerifyRuntimeContract(inputs, BaseManifest, Ra2RuntimeProfileId.Base, bundle, 1, default);
		Assert.Equal(RetailImportErrorCode.RuntimeResourcesMissing, changed.Failure!.Code);
	}
}
