/*
 * Holds the identity of a managed image and validates all three parts on construction: the
 * filename through the shared validator, the hash by the canonical SHA-256 check, and a module
 * MVID that must not be empty.
 */
using System;

namespace ZenlaTec.Mods.RA2.Content;

public sealed class ManagedImageIdentity
{
	public string BundleFilename { get; }
	public string Sha256 { get; }
	public Guid ModuleMvid { get; }

	internal ManagedImageIdentity(string bundleFilename, string sha256, Guid moduleMvid)
	{
		BundleFilename = RuntimeContractValidation.ManagedImageFilename(bundleFilename, nameof(bundleFilename));
		if (!RuntimeContractDescriptorFraming.IsLowerHexSha256(sha256))
			throw new ArgumentException("The managed-image hash is not canonical SHA-256.", nameof(sha256));
		if (moduleMvid == Guid.Empty)
			throw new ArgumentException("The managed-image MVID must not be empty.", nameof(moduleMvid));
		Sha256 = sha256;
		ModuleMvid = moduleMvid;
	}
}
