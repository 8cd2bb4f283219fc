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
		public void InflictDamage(Actor attacker, Damage damage) => TraitOrDefault<Health>()?.InflictDamage(this, attacker, damage, false);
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
		public static CVec operator *(CVec a, int k) => new(a.X * k, a.Y * k);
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
		public bool DisableWorldSounds { get; set; }
		public float SoundVolume { get; set; } = 1f;

		/// <summary>Plays a sound file for the local player: logged, null when sounds are off.</summary>
		public ISound Play(SoundType type, string name)
		{
			if (DisableAllSounds || string.IsNullOrEmpty(name))
				return null;
			Log.Add(name);
			Game.World?.Log($"SOUND {name}");
			return new Played { Name = name };
		}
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

	public partial class Viewport
	{
		/// <summary>Pixels relative to the top-left of a 1024x768 view centred on CenterPosition.</summary>
		public int2 WorldToViewPx(int2 screen) => new(screen.X - CenterPosition.X * 24 / 1024 + 512, screen.Y - CenterPosition.Y * 24 / 1024 + 384);
	}

	/// <summary>A sprite sequence: a name and a frame count.</summary>
	public partial class SpriteSequence
	{
		public string Name;
		public int Length = 1;
	}

	/// <summary>The animation a body shows: a sequence and its current frame.</summary>
	public partial class Animation
	{
		public SpriteSequence CurrentSequence = new() { Name = "idle" };
		public int CurrentFrame;
		public void PlayFetchIndex(string sequence, int length, int frame)
		{
			CurrentSequence = new SpriteSequence { Name = sequence, Length = length };
			CurrentFrame = frame;
		}
	}
}

namespace ZenlaTec.Traits
{
	public partial interface IStoresResources { int ContentsSum { get; } }
	public partial interface IPositionable { void SetPosition(Actor self, CPos cell, SubCell subCell = SubCell.Any); }
	public partial interface IMouseBounds { Rectangle MouseoverBounds(Actor self, WorldRenderer wr); }
}

namespace ZenlaTec.Mods.Common
{
	public static partial class Util
	{
		/// <summary>Applies each percentage in turn to the number.</summary>
		public static int ApplyPercentageModifiers(int number, IEnumerable<int> percentages) =>
			percentages.Aggregate(number, (n, p) => (int)((long)n * p / 100));
	}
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

namespace ZenlaTec.Mods.Common.Traits.Render
{
	public partial class WithSpriteBodyInfo : ConditionalTraitInfo
	{
		public readonly string Sequence = "idle";
		public override object Create(ActorInitializer init) => new WithSpriteBody(init.Self, this);
	}

	/// <summary>The sprite body: its animation; a gate's body shows the frame of the gate's position, a wall's the mask of its neighbours.</summary>
	public partial class WithSpriteBody : ConditionalTrait<WithSpriteBodyInfo>
	{
		readonly Actor self;
		readonly Animation animation = new();
		public WithSpriteBody(Actor self, WithSpriteBodyInfo info) : base(info) { this.self = self; }

		public Animation DefaultAnimation
		{
			get
			{
				var damaged = self.TraitOrDefault<Health>() is { } h && h.HP * 2 <= h.MaxHP;
				if (self.TraitOrDefault<Gate>() is { } gate)
					animation.PlayFetchIndex(damaged ? "damaged-idle" : "idle", gate.OpenPosition + 1, gate.Position);
				else if (self.Info.HasTraitInfo<LineBuildInfo>())
					animation.PlayFetchIndex(damaged ? "damaged-idle" : "idle", 16, WallMask());
				return animation;
			}
		}

		/// <summary>1 north, 2 east, 4 south, 8 west: neighbours of the same type.</summary>
		int WallMask()
		{
			var mask = 0;
			var sides = new[] { new CVec(0, -1), new CVec(1, 0), new CVec(0, 1), new CVec(-1, 0) };
			for (var i = 0; i < 4; i++)
				if (self.World.ActorMap.GetActorsAt(self.Location + sides[i]).Any(a => a.Info.Name == self.Info.Name && a.IsInWorld && !a.IsDead))
					mask |= 1 << i;
			return mask;
		}
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial interface IFirepowerModifier { int GetFirepowerModifier(); }
	public partial interface IDamageModifier { int GetDamageModifier(Actor attacker, Damage damage); }
	public partial interface ISpeedModifier { int GetSpeedModifier(); }
	public partial interface IReloadModifier { int GetReloadModifier(); }
	public partial interface IRevealsShroudModifier { int GetRevealsShroudModifier(); }

	public partial interface IResourceLayer
	{
		int ClearResources(CPos cell);
	}

	public partial class ResourceLayerInfo
	{
		/// <summary>The names of the map's resource types by their number in map.bin.</summary>
		public readonly string[] Types = { "", "Ore" };
	}

	/// <summary>The map's own resources are laid in the first time the layer is read.</summary>
	public partial class ResourceLayer
	{
		bool mapLoaded;

		public int ClearResources(CPos cell) => cells.Remove(cell, out var c) ? c.Density : 0;

		public IEnumerable<CPos> Cells
		{
			get
			{
				if (!mapLoaded)
				{
					mapLoaded = true;
					var map = self.World.Map;
					foreach (var c in map.AllCells)
						if (map.Resources[c] is { Type: > 0 } r && r.Type < info.Types.Length && !cells.ContainsKey(c))
							cells[c] = (info.Types[r.Type], r.Index);
				}

				return cells.Where(c => c.Value.Density > 0).Select(c => c.Key).ToArray();
			}
		}

		public int Take(CPos cell)
		{
			if (!cells.TryGetValue(cell, out var c) || c.Density == 0)
				return 0;
			cells[cell] = (c.Type, c.Density - 1);
			return 1;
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

	public partial class HarvesterInfo
	{
		public readonly int Capacity = 6;
		public readonly int HarvestTicks = 10;
		public readonly int ValuePerUnit = 25;
		public readonly HashSet<string> DeliveryBuildings = new();
	}

	/// <summary>
	/// Harvests on its own from creation until it is given another order: walks to the nearest
	/// resource cell, takes a unit every HarvestTicks until full, walks to the cell below its
	/// owner's nearest delivery building and turns the load into cash there.
	/// </summary>
	public partial class Harvester : ITick, IResolveOrder, IStoresResources
	{
		bool harvesting = true;
		int contents, wait;
		public int ContentsSum => contents;

		void IResolveOrder.ResolveOrder(Actor self, Order order) => harvesting = order.OrderString == "Harvest";

		void ITick.Tick(Actor self)
		{
			if (!harvesting || IsTraitDisabled || !self.IsIdle || self.IsDead)
				return;
			var info = Info;
			var mobile = self.Trait<Mobile>();
			var layer = self.World.WorldActor.TraitOrDefault<ResourceLayer>();
			var field = layer?.Cells.OrderBy(c => (c - self.Location).LengthSquared).Cast<CPos?>().FirstOrDefault();
			if (contents < info.Capacity && field is { } cell)
			{
				if (self.Location != cell)
					mobile.StepToward(cell);
				else if (++wait >= info.HarvestTicks)
				{
					wait = 0;
					contents += layer.Take(cell);
				}

				return;
			}

			var home = self.World.Actors.Where(a => a.Owner == self.Owner && a.IsInWorld && !a.IsDead && info.DeliveryBuildings.Contains(a.Info.Name))
				.OrderBy(a => (a.Location - self.Location).LengthSquared).FirstOrDefault();
			if (home == null || contents == 0)
				return;
			var dock = home.Location + new CVec(1, home.TraitOrDefault<Building>()?.Info.Height ?? 1);
			if (self.Location != dock)
				mobile.StepToward(dock);
			else
			{
				self.Owner.PlayerActor.Trait<PlayerResources>().GiveCash(contents * info.ValuePerUnit);
				self.World.Log($"DELIVERED {contents} by {self} to {home}");
				contents = 0;
			}
		}
	}
	public partial class ExitInfo : TraitInfo<Exit>
	{
		public readonly CVec ExitCell = default;
		public readonly HashSet<string> ProductionTypes = new();
	}

	public partial class Exit { }
	public partial class CapturesInfo : TraitInfo<Captures> { }
	public partial class Captures { }
	public partial class CapturableInfo : TraitInfo<Capturable> { }
	public partial class Capturable { }
	public partial class WithDeathAnimationInfo : TraitInfo<WithDeathAnimation> { }
	public partial class WithDeathAnimation { }
	public partial class SelectableInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) => new Selectable();
	}

	/// <summary>A square of one cell (24 pixels) around the actor's screen position.</summary>
	public partial class Selectable : IMouseBounds
	{
		public Rectangle MouseoverBounds(Actor self, WorldRenderer wr)
		{
			var p = wr.Viewport.WorldToViewPx(wr.ScreenPxPosition(self.CenterPosition));
			return new Rectangle(p.X - 12, p.Y - 12, 24, 24);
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
		public readonly int TransitionDelay = 1;
		public override object Create(ActorInitializer init) => new Gate(init.Self);
	}

	/// <summary>Opens a step a tick while a unit of its owner or an ally stands next to it, closes a step a tick otherwise; passable only when open.</summary>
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

		public bool Passable => Position == OpenPosition;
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

	public enum PowerState { Normal, Low, Critical }

	public partial class PowerManager
	{
		public PowerState PowerState => ExcessPower < 0 ? PowerState.Low : PowerState.Normal;
	}

	public partial class ProductionQueue
	{
		/// <summary>Every actor that names this queue in its Buildable and whose hidden (~) prerequisites the owner provides.</summary>
		public IEnumerable<ActorInfo> AllItems()
		{
			var provided = Owner.PlayerActor.TraitsImplementing<ProvidesPrerequisite>().Where(p => p.Provides(Owner)).Select(p => p.Info.Prerequisite).ToHashSet();
			return Owner.World.Map.Rules.Actors.Values.Where(a => a.TraitInfoOrDefault<BuildableInfo>() is { } b && b.Queue.Contains(Info.Type) &&
				b.Prerequisites.Where(p => p.StartsWith('~')).All(p => provided.Contains(p[1..])));
		}
	}

	public partial class Mobile : IPositionable
	{
		public SubCell ToSubCell => self.SubCell;

		/// <summary>The cell itself or the nearest within ten cells that the actor may stand in.</summary>
		public CPos NearestMoveableCell(CPos target) =>
			self.World.Map.FindTilesInCircle(target, 10).FirstOrDefault(c => Info.CanEnterCell(self.World, self, c), target);

		/// <summary>The facing of a step: 0 north, turning a quarter (256) toward west, south, east.</summary>
		public static WAngle FacingOf(CVec step) =>
			new(128 * Array.IndexOf(new[] { new CVec(0, -1), new CVec(-1, -1), new CVec(-1, 0), new CVec(-1, 1), new CVec(0, 1), new CVec(1, 1), new CVec(1, 0), new CVec(1, -1) },
				new CVec(Math.Sign(step.X), Math.Sign(step.Y))));
	}
}
