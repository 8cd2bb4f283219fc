/*
 * Maps each runtime profile to the manifest it loads; both profiles use mod id "ra2" with
 * different entry files, and any other value throws.
 */
using System;

namespace ZenlaTec.Mods.RA2.Content;

public static class Ra2RuntimeProfiles
{
	public static TrustedManifestSelection ManifestSelection(this Ra2RuntimeProfileId profile) =>
		profile switch
		{
			Ra2RuntimeProfileId.Base => new TrustedManifestSelection("ra2", "mod.ios-base.yaml"),
			Ra2RuntimeProfileId.Yuri => new TrustedManifestSelection("ra2", "mod.ios-yuri.yaml"),
			_ => throw new ArgumentOutOfRangeException(nameof(profile))
		};
}
