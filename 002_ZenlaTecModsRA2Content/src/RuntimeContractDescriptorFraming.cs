/*
 * Provides byte-level helpers for runtime contract descriptors: a lowercase SHA-256 hex check, an
 * ordering by UTF-8 bytes, and a digest of descriptor shape. The digest writes a length-prefixed
 * magic string, the schema version and the count, then one size-prefixed record per descriptor,
 * with all integers as little-endian UInt32, and hashes the result with SHA-256.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZenlaTec.Mods.RA2.Content
{
	internal static class RuntimeContractDescriptorFraming
	{
		private const string ShapeMagic = "ZenlaTec.RuntimeContractDescriptorShape";
		/// <summary>
		/// Throws on invalid input such as a lone surrogate instead of substituting a replacement
		/// character, and writes no byte order mark.
		/// </summary>
		private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

		public static bool IsLowerHexSha256(string value)
		{
			return value != null && value.Length == 64 && value.All(character => (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));
		}

		/// <summary>
		/// Byte-wise unsigned comparison, which orders by code point; a proper prefix sorts first,
		/// so "ab" comes before "abc".
		/// </summary>
		public static int CompareUtf8(string left, string right)
		{
			var leftBytes = StrictUtf8.GetBytes(left);
			var rightBytes = StrictUtf8.GetBytes(right);
			var count = Math.Min(leftBytes.Length, rightBytes.Length);
			for (var i = 0; i < count; i++)
			{
				var comparison = leftBytes[i].CompareTo(rightBytes[i]);
				if (comparison != 0) return comparison;
			}

			return leftBytes.Length.CompareTo(rightBytes.Length);
		}

		/// <summary>
		/// Length and Sha256 are not written, so the digest covers names, paths, profiles and
		/// purpose only; a negative schema version throws from the checked cast.
		/// </summary>
		public static string ShapeDigest(int schemaVersion, ImmutableArray<RuntimeContractResourceDescriptor> descriptors)
		{
			using var stream = new MemoryStream();
			WriteLengthPrefixed(stream, ShapeMagic);
			WriteUInt32(stream, checked((uint)schemaVersion));
			WriteUInt32(stream, checked((uint)descriptors.Length));
			for (var ordinal = 0; ordinal < descriptors.Length; ordinal++)
			{
				using var record = new MemoryStream();
				var descriptor = descriptors[ordinal];
				WriteUInt32(record, checked((uint)ordinal));
				WriteLengthPrefixed(record, descriptor.LogicalName);
				WriteLengthPrefixed(record, descriptor.CanonicalBundleRelativePath);
				WriteUInt32(record, checked((uint)descriptor.Profiles.Length));
				foreach (var profile in descriptor.Profiles) WriteLengthPrefixed(record, profile.ToString());
				WriteLengthPrefixed(record, descriptor.Purpose.ToString());
				// Prefixing each record with its byte count keeps field boundaries unambiguous
				// across records.
				WriteUInt32(stream, checked((uint)record.Length));
				record.WriteTo(stream);
			}

			return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
		}

		private static void WriteLengthPrefixed(Stream output, string value)
		{
			var bytes = StrictUtf8.GetBytes(value);
			WriteUInt32(output, checked((uint)bytes.Length));
			output.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Little-endian: 0x01020304 is written as 04 03 02 01.
		/// </summary>
		private static void WriteUInt32(Stream output, uint value)
		{
			output.WriteByte((byte)value);
			output.WriteByte((byte)(value >> 8));
			output.WriteByte((byte)(value >> 16));
			output.WriteByte((byte)(value >> 24));
		}
	}
}
