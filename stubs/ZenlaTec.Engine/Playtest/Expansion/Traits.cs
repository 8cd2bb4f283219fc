// Stand-in for the engine's actor traits and helpers that the expansion and proving-ground fixtures
// read: gates, camouflage, capture, path finding, resources, modifiers, sprite bodies, selection.
// Each keeps the plain state its callers read and changes it in the plain way.
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec
{
	public partial class Actor
	{
		public void Kill(Actor attacker, BitSet<DamageType> damageTypes) => Kill(attacker);
	}

	public partial class DamageType { }

	public partial class Selection
	{
		public void Add(Actor a) => Actors.Add(a);
		public bool Contains(Actor a) => Actors.Contains(a);
	}

	public partial class Shroud
	{
		public void ExploreAll() { foreach (var c in player.World.Map.AllCells) explored.Add(c); }
	}

	public readonly partial struct CVec
	{
		public static readonly CVec[] Directions =
		{
			new(-1, -1), new(0, -1), new(1, -1), new(-1, 0), new(1, 0), new(-1, 1), new(0, 1), new(1, 1)
		};
	}

	public readonly partial struct int2
	{
		/// <summary>a + (b - a) * mul / div, in integers.</summary>
		public static int Lerp(int a, int b, int mul, int div) => a + (b - a) * mul / div;
		public static int2 operator +(int2 a, int2 b) => new(a.X + b.X, a.Y + b.Y);
	}

	public partial class Sound
	{
		public bool DummyEngine => false;
		public float SoundVolume => Game.Settings.Sound.SoundVolume;
	}
}

namespace ZenlaTec.Primitives
{
	public readonly partial struct Rectangle
	{
		public bool Contains(int2 p) => Contains(p.X, p.Y);
	}
}

namespace ZenlaTec.Graphics
{
	public partial class WorldRenderer
	{
		/// <summary>Screen pixels: a cell is 24 pixels, height is ignored.</summary>
		public int2 ScreenPxPosition(WPos pos) => new(pos.X * 24 / 1024, pos.Y * 24 / 1024);
		public int2 Screen3DPosition(WPos pos) => ScreenPxPosition(pos);
	}

}

namespace ZenlaTec.Traits
{
	public partial interface IMouseBounds { Rectangle MouseoverBounds(Actor self, WorldRenderer wr); }
}

namespace ZenlaTec.Mods.Common.Warheads
{
	public abstract partial class DamageWarhead
	{
		/// <summary>The target's owner stands in a relationship this warhead hits.</summary>
		public bool IsValidAgainst(Actor victim, Actor firedBy) =>
			ValidRelationships.HasFlag(firedBy.Owner.RelationshipWith(victim.Owner));
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial interface IFirepowerModifier { int GetFirepowerModifier(); }
	public partial interface ISpeedModifier { int GetSpeedModifier(); }
	public partial interface IReloadModifier { int GetReloadModifier(); }
	public partial interface IRevealsShroudModifier { int GetRevealsShroudModifier(); }

	public partial class RevealsShroudMultiplierInfo : ConditionalTraitInfo
	{
		public readonly int Modifier = 100;
		public override object Create(ActorInitializer init) => new RevealsShroudMultiplier(this);
	}

	/// <summary>Scales the actor's sight while its condition holds.</summary>
	public partial class RevealsShroudMultiplier : ConditionalTrait<RevealsShroudMultiplierInfo>, IRevealsShroudModifier
	{
		public RevealsShroudMultiplier(RevealsShroudMultiplierInfo info) : base(info) { }
		public int GetRevealsShroudModifier() => IsTraitDisabled ? 100 : Info.Modifier;
	}

	public partial class KillsSelfInfo : ConditionalTraitInfo
	{
		public readonly int Delay = 0;
		public override object Create(ActorInitializer init) => new KillsSelf(this);
	}

	/// <summary>Kills the actor once the trait has been enabled for Delay ticks.</summary>
	public partial class KillsSelf : ConditionalTrait<KillsSelfInfo>, ITick
	{
		int ticks;
		public KillsSelf(KillsSelfInfo info) : base(info) { }

		void ITick.Tick(Actor self)
		{
			if (IsTraitDisabled || ++ticks != Info.Delay)
				return;
			self.World.AddFrameEndTask(w =>
			{
				if (!self.Disposed && !self.IsDead)
					self.Kill(self);
			});
		}
	}

	public partial class DeveloperModeInfo : TraitInfo
	{
		public readonly bool FastCharge = false;
		public override object Create(ActorInitializer init) => new DeveloperMode(this);
	}

	public partial class DeveloperMode
	{
		public bool FastCharge;
		public DeveloperMode(DeveloperModeInfo info) { FastCharge = info.FastCharge; }
	}

	public partial class LineBuildInfo : TraitInfo<LineBuild>
	{
		public readonly int Range = 5;
	}

	public partial class LineBuild { }

	public partial class ExitInfo
	{
		public readonly HashSet<string> ProductionTypes = new();
	}

	public partial class WithDeathAnimationInfo : TraitInfo<WithDeathAnimation> { }
	public partial class WithDeathAnimation { }
	public partial class SelectableInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) => new Selectable();
	}

	/// <summary>The sprite's box in screen pixels: a cell (24 pixels) wide, standing a cell and a half above the actor's position.</summary>
	public partial class Selectable : IMouseBounds
	{
		public Rectangle MouseoverBounds(Actor self, WorldRenderer wr)
		{
			var p = wr.ScreenPxPosition(self.CenterPosition);
			return new Rectangle(p.X - 12, p.Y - 30, 24, 36);
		}
	}

	public partial class CaptureManagerInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) => new CaptureManager(init.Self);
	}

	/// <summary>Captures: an actor with Captures may take an actor with Capturable that is not its owner's.</summary>
	public partial class CaptureManager
	{
		readonly Actor self;
		public CaptureManager(Actor self) { this.self = self; }
		public bool CanTarget(CaptureManager target) => self.Info.HasTraitInfo<CapturesInfo>() &&
			target.self.Info.HasTraitInfo<CapturableInfo>() && target.self.Owner != self.Owner && !target.self.IsDead;
	}

	public partial class GateInfo
	{
		public override object Create(ActorInitializer init) => new Gate(init.Self);
	}

	/// <summary>Opens a step a tick while a unit of its owner or an ally stands next to it, closes a step a tick otherwise.</summary>
	public partial class Gate : ITick
	{
		readonly Actor self;
		public int Position { get; private set; }
		public readonly int OpenPosition = 8;
		public Gate(Actor self) { this.self = self; }

		void ITick.Tick(Actor self)
		{
			var wanted = self.World.Actors.Any(a => a.IsInWorld && !a.IsDead && a.Info.HasTraitInfo<MobileInfo>() &&
				a.Owner.RelationshipWith(self.Owner) == PlayerRelationship.Ally && Math.Abs(a.Location.X - self.Location.X) <= 2 && Math.Abs(a.Location.Y - self.Location.Y) <= 2);
			Position = Math.Clamp(Position + (wanted ? 1 : -1), 0, OpenPosition);
		}
	}

	public partial class SpawnActorPowerInfo
	{
		public override object Create(ActorInitializer init) => new SpawnActorPower(init.Self, this);
	}

	public partial class SpawnActorPower : SupportPower
	{
		public SpawnActorPower(Actor self, SpawnActorPowerInfo info) : base(self, info) { }

		/// <summary>A cell on the map that the owner sees, unless the power may target under shroud.</summary>
		public bool Validate(World world, SpawnActorPowerInfo info, CPos cell) =>
			world.Map.Contains(cell) && (info.AllowUnderShroud || Self.Owner.Shroud.IsVisible(cell));
	}

	public partial class Mobile
	{
		public SubCell ToSubCell => self.SubCell;
	}
}
