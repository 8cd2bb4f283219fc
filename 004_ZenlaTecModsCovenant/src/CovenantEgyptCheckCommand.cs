/*
 * Declares a utility command named --covenant-check-egypt that accepts exactly one argument, with
 * a helper that raises InvalidDataException when a check fails.
 */
using System.IO;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.FileSystem;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.AudioLoaders;
using ZenlaTec.Mods.Common.Graphics;
using ZenlaTec.Mods.Common.Projectiles;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant
{
	public partial class CovenantEgyptCheckCommand : IUtilityCommand
	{
		string IUtilityCommand.Name => "--covenant-check-egypt";
		bool IUtilityCommand.ValidateArguments(string[] args) => args.Length == 1;

		/// <summary>
		/// A true value returns silently, while a false one stops execution at the first failed
		/// condition by throwing.
		/// </summary>
		internal static void Assert(bool value, string message)
		{
			if (!value)
				throw new InvalidDataException(message);
		}
	}
}
