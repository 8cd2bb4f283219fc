/*
 * Checks how the bot forms a protection squad when an owned granary is reported as attacked. The
 * constructor removes the player's mobile units, spawns a priest, a healer and four spearmen on
 * hold fire next to one enemy spearman, and activates the bot pilot. At tick 100 Tick sends the
 * bot a one-damage attack notification and records the protection squad's member types, its center
 * unit and target check; Passed expects only the four spearmen.
 */
namespace ZenlaTec.Mods.Covenant.Traits
{
	using System.Linq;
	using ZenlaTec;
	using ZenlaTec.Mods.Common.Traits;
	using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
	using ZenlaTec.Traits;
	internal sealed class CovenantProtectionProbe
	{
		readonly World world;
		readonly Player player;
		readonly Actor attacker;
		string[] members;
		string centerType;
		bool targetValid;
		/// <summary>
		/// The spawned units are the only mobile ones the player owns, so the squad can draw only
		/// on the priest, healer and spearmen.
		/// </summary>
		public CovenantProtectionProbe(World world, Player player, Player enemy)
		{
			this.world = world; this.player = player;
			foreach (var unit in world.Actors.Where(a => a.Owner == player && a.Info.HasTraitInfo<MobileInfo>()).ToArray())
				unit.Dispose();
			Create("ju_priest", player, new CPos(14, 34));
			Create("ju_healer", player, new CPos(14, 36));
			foreach (var pos in new[] { new CPos(13, 33), new CPos(15, 33), new CPos(13, 35), new CPos(15, 35) })
				Create("ju_spearman", player, pos);
			attacker = Create("ju_spearman", enemy, new CPos(19, 34));
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
		}
		Actor Create(string type, Player owner, CPos cell)
		{
			var init = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) };
			// Hold fire applies only to types with auto-targeting and keeps the units from
			// fighting on their own.
			if (world.Map.Rules.Actors[type].TraitInfoOrDefault<AutoTargetInfo>() is { } auto)
				init.Add(new StanceInit(auto, Common.Traits.UnitStance.HoldFire));
			return world.CreateActor(type, init);
		}
		public void Tick(int tick)
		{
			if (tick != 100) return;
			// Single requires exactly one enabled squad manager module.
			var squads = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
			var granary = world.Actors.First(a => a.Owner == player && a.Info.Name == "ju_granary");
			((IBotRespondToAttack)squads).RespondToAttack(player.PlayerActor.Trait<ModularBot>(), granary,
				new AttackInfo { Attacker = attacker, Damage = new Damage(1) });
			var protection = squads.Squads.SingleOrDefault(s => s.Type == SquadType.Protection);
			members = protection?.Units.Select(a => a.Info.Name).OrderBy(n => n).ToArray() ?? System.Array.Empty<string>();
			centerType = protection?.CenterUnit()?.Info.Name;
			targetValid = protection?.IsTargetValid(protection.CenterUnit()) == true;
		}
		/// <summary>
		/// members stays null before tick 100, so Passed is false until then; four spearmen means
		/// the priest and healer were left out.
		/// </summary>
		public bool Passed => members?.Length == 4 && members.All(n => n == "ju_spearman")
			&& centerType == "ju_spearman" && targetValid;
		public object Report => new {
			members, centerType, targetValid,
			note = "Native defensive recruitment and target validation after a diagnostic attack notification; no damage is applied and this is not a full match."
		};
	}
}
