/*
 * Declares compile-time constants for the registry: a descriptor schema version of 1, a descriptor
 * count of 296, and two hex digest strings.
 */
namespace ZenlaTec.iOS
{
	internal static partial class GeneratedAotObjectRegistryRegistration
	{
		internal const int RuntimeContractDescriptorSchemaVersion = 1;
		internal const int RuntimeContractDescriptorCount = 296;
		internal const string RuntimeContractDescriptorShapeDigest = "4fe820475ee4d6ef843320f406b5db3fd414fd106c953b4a7b4a05020fb3614d";
		internal const string AotRegistryIdentity = "47e17a7805a60e65d868c5ffbf264f5382e97b06ed3586b0edcfd05d212b7a27";
	}
}
