/*
 * Registers the --covenant-check-assets utility command; this part supplies its name and argument
 * check.
 */
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.FileSystem;
using ZenlaTec.GameRules;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Mods.Covenant.Traits;
using ZenlaTec.Traits;
using ZenlaTec.Video;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant
{
	public partial class CovenantAssetCheckCommand : IUtilityCommand
	{
		string IUtilityCommand.Name { get { return "--covenant-check-assets"; } }

		bool IUtilityCommand.ValidateArguments(string[] args)
		{
			// Only two or three arguments pass; any other count is rejected.
			return args.Length == 2 || args.Length == 3;
		}
	}
}
