// Stand-in for the engine members the covenant skirmish harness, its probes and observers read: player colour,
// statistics and conquest victory, armament attack notifications, the squad manager's answer to an
// attack, selection and control groups (empty: the text-mode stand-in has no mouse), hotkeys and the sync hash.
using ZenlaTec.GameRules;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec
{
	public partial class Player
	{
		/// <summary>The colour of the lobby client in this slot, else the map's colour for it.</summary>
		public Color Color => World.LobbyInfo.ClientInSlot(InternalName)?.Color ?? PlayerReference.Color;
	}

	public partial class World
	{
		public readonly Selection Selection = new();
		public readonly ControlGroups ControlGroups = new();

		/// <summary>A CRC-32 over the tick and each live actor's id, type, owner, cell and hit points: the same in every run of the same game.</summary>
		public int SyncHash() => (int)System.IO.Hashing.Crc32.HashToUInt32(System.Text.Encoding.UTF8.GetBytes(string.Join(";", Actors.Where(a => a.IsInWorld).OrderBy(a => a.ActorID)
			.Select(a => $"{a.ActorID} {a.Info.Name} {a.Owner?.InternalName} {a.Location} {a.TraitOrDefault<Health>()?.HP}").Prepend(WorldTick.ToString()))));
	}

	public partial class Selection { public readonly HashSet<Actor> Actors = new(); }

	public partial class ControlGroups
	{
		readonly List<Actor>[] groups = Enumerable.Range(0, 10).Select(_ => new List<Actor>()).ToArray();
		public readonly string[] Groups = Enumerable.Range(1, 10).Select(i => (i % 10).ToString()).ToArray();
		public IEnumerable<Actor> GetActorsInControlGroup(int index) => groups[index].Where(a => !a.IsDead);
	}

	public partial class ModData
	{
		HotkeyManager hotkeys;
		public HotkeyManager Hotkeys => hotkeys ??= new HotkeyManager(Manifest);
	}

	/// <summary>Hotkeys named in mod.yaml's `Hotkeys` node (`Name: Key`); an unnamed one is unbound.</summary>
	public partial class HotkeyManager
	{
		readonly Dictionary<string, string> keys;
		public HotkeyManager(Manifest manifest) =>
			keys = manifest.Yaml.TryGetValue("Hotkeys", out var y) ? y.Nodes.ToDictionary(n => n.Key, n => n.Value.Value) : new();
		public HotkeyReference this[string name] => new(keys.GetValueOrDefault(name) ?? "None");
	}

	public partial class HotkeyReference
	{
		readonly string key;
		public HotkeyReference(string key) { this.key = key; }
		public string GetValue() => key;
	}

	public partial interface ISound { bool Complete => false; }

	public static partial class Exts
	{
		public static bool IsTraitEnabled<T>(T trait) => trait is not ConditionalTraitBase c || !c.Disabled;
	}
}

namespace ZenlaTec.GameRules
{
	public partial class WeaponInfo
	{
		public readonly WDist MinRange = WDist.Zero;

		/// <summary>A live actor with health whose owner one of the warheads may hit.</summary>
		public bool IsValidAgainst(in Target target, World world, Actor firedBy)
		{
			if (target.Type != TargetType.Actor || !target.Actor.IsInWorld || target.Actor.IsDead || !target.Actor.Info.HasTraitInfo<HealthInfo>())
				return false;
			var relationship = firedBy.Owner.RelationshipWith(target.Actor.Owner);
			return Warheads.OfType<ZenlaTec.Mods.Common.Warheads.Warhead>().Any(w => w.ValidRelationships.HasFlag(relationship));
		}
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class ArmamentInfo
	{
		public readonly string Name = "primary";
		public readonly int FireDelay = 0;
	}

	/// <summary>The stand-in's armaments do not switch with conditions; reload is the attack's countdown.</summary>
	public partial class Armament
	{
		readonly List<INotifyAttack> notifyAttacks = new();
		internal int ReloadRemaining;
		internal IEnumerable<INotifyAttack> NotifyAttacks => notifyAttacks;
		public bool IsTraitDisabled => false;
		public bool IsTraitPaused => false;
		public bool IsReloading => ReloadRemaining > 0;
		public void AddNotifyAttacks(Actor self, INotifyAttack[] notifications) => notifyAttacks.AddRange(notifications);
		public void RemoveNotifyAttacks(INotifyAttack[] notifications) => notifyAttacks.RemoveAll(notifications.Contains);
	}

	public partial class MustBeDestroyedInfo { public readonly bool RequiredForShortGame = false; }

	[TraitLocation(SystemActors.Player)]
	public partial class PlayerStatisticsInfo : TraitInfo<PlayerStatistics> { }

	public partial class PlayerStatistics
	{
		public int UnitsKilled, UnitsDead, BuildingsKilled, BuildingsDead, KillsCost, DeathsCost;
	}

	/// <summary>Counts the actor's death for its owner and its killer's owner.</summary>
	public partial class UpdatesPlayerStatisticsInfo : TraitInfo<UpdatesPlayerStatistics> { }

	public partial class UpdatesPlayerStatistics : INotifyKilled
	{
		void INotifyKilled.Killed(Actor self, AttackInfo e)
		{
			var cost = self.Info.TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0;
			var building = self.Info.HasTraitInfo<BuildingInfo>();
			var dead = self.Owner.PlayerActor.TraitOrDefault<PlayerStatistics>();
			if (dead != null)
			{
				if (building) dead.BuildingsDead++; else dead.UnitsDead++;
				dead.DeathsCost += cost;
			}

			var killer = e.Attacker?.Owner?.PlayerActor.TraitOrDefault<PlayerStatistics>();
			if (killer != null && e.Attacker.Owner.RelationshipWith(self.Owner) == PlayerRelationship.Enemy)
			{
				if (building) killer.BuildingsKilled++; else killer.UnitsKilled++;
				killer.KillsCost += cost;
			}
		}
	}

	[TraitLocation(SystemActors.Player)]
	public partial class ConquestVictoryConditionsInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) => new ConquestVictoryConditions(init.Self);
	}

	/// <summary>A player with no MustBeDestroyed actor left loses; the last side with one wins.</summary>
	public partial class ConquestVictoryConditions : ITick
	{
		readonly Player player;
		public ConquestVictoryConditions(Actor self) { player = self.Owner; }

		static bool HasObjectives(Player p) => p.World.Actors.Any(a => a.Owner == p && a.IsInWorld && !a.IsDead && a.Info.HasTraitInfo<MustBeDestroyedInfo>());

		void ITick.Tick(Actor self)
		{
			if (player.WinState != WinState.Undefined || player.NonCombatant || self.World.WorldTick < 2)
				return;
			if (!HasObjectives(player))
			{
				player.WinState = WinState.Lost;
				self.World.Log($"LOST {player.InternalName}");
				return;
			}

			var enemies = self.World.Players.Where(p => !p.NonCombatant && p.RelationshipWith(player) == PlayerRelationship.Enemy).ToArray();
			if (enemies.Length > 0 && enemies.All(p => p.WinState == WinState.Lost || !HasObjectives(p)))
			{
				player.WinState = WinState.Won;
				self.World.Log($"WON {player.InternalName}");
			}
		}
	}

	public partial interface IBotRespondToAttack { void RespondToAttack(IBot bot, Actor self, AttackInfo e); }

	/// <summary>An enemy attack on an own actor gathers every own squad fighter of the protection types into the protection squad.</summary>
	public partial class SquadManagerBotModule : IBotRespondToAttack
	{
		void IBotRespondToAttack.RespondToAttack(IBot bot, Actor self, AttackInfo e)
		{
			if (IsTraitDisabled || e.Attacker == null || self.Owner != player || e.Attacker.Owner.RelationshipWith(player) != PlayerRelationship.Enemy)
				return;
			var protection = Squads.FirstOrDefault(s => s.Type == SquadType.Protection);
			if (protection == null)
				Squads.Add(protection = new Squad(bot, this, SquadType.Protection, (e.Attacker, WVec.Zero)));
			protection.TargetActor = e.Attacker;
			var recruits = world.Actors.Where(a => a.Owner == player && a.IsInWorld && !a.IsDead && !protection.Units.Contains(a) &&
				a.Info.HasTraitInfo<AttackBaseInfo>() && a.Info.HasTraitInfo<MobileInfo>() &&
				!Info.ExcludeFromSquadsTypes.Contains(a.Info.Name) && (Info.ProtectionTypes.Count == 0 || Info.ProtectionTypes.Contains(a.Info.Name))).ToArray();
			foreach (var s in Squads.Where(s => s != protection))
				s.Units.RemoveAll(recruits.Contains);
			Squads.RemoveAll(s => s != protection && !s.IsValid);
			AssignUnitsToSquad(protection, recruits);
		}
	}
}

namespace ZenlaTec.Graphics
{
	public partial class Viewport { public int2 CenterLocation => new(CenterPosition.X, CenterPosition.Y); }
}

namespace ZenlaTec.Primitives
{
	public readonly partial struct Color { public override string ToString() => $"{R:X2}{G:X2}{B:X2}"; }
}
