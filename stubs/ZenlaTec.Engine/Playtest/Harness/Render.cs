// Stand-in for the engine's rendering surface that the playtest probes read: sprite bodies whose
// animation plays a named sequence frame by frame (idle, or damaged-idle below half health),
// the map's sequence set (sequences that mod.yaml lists; none here), effects, the viewport and
// chrome images. The text-mode stand-in draws nothing.
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Graphics
{
	public partial interface ISpriteSequence
	{
		string Name { get; }
		int Length { get; }
	}

	public partial class SpriteSequence : ISpriteSequence
	{
		public string Name { get; init; }
		public int Length { get; init; } = 1;
	}

	/// <summary>Image sequences by image and name.</summary>
	public partial class SequenceSet
	{
		readonly Dictionary<(string, string), ISpriteSequence> sequences = new();
		public bool HasSequence(string image, string sequence) => sequences.ContainsKey((image, sequence));
		public ISpriteSequence GetSequence(string image, string sequence) => sequences[(image, sequence)];
	}

	public partial class Animation
	{
		public ISpriteSequence CurrentSequence { get; private set; } = new SpriteSequence { Name = "idle" };
		public int CurrentFrame { get; private set; }

		public void PlayRepeating(ISpriteSequence sequence)
		{
			if (sequence.Name == CurrentSequence.Name)
				return;
			CurrentSequence = sequence;
			CurrentFrame = 0;
		}

		public void Tick() => CurrentFrame = (CurrentFrame + 1) % Math.Max(1, CurrentSequence.Length);

		/// <summary>One cell around the position, in world pixels (1024 world units a cell, 24 pixels a cell).</summary>
		public Rectangle ScreenBounds(WorldRenderer wr, WPos pos, WVec offset) =>
			new((pos.X + offset.X) * 24 / 1024 - 12, (pos.Y + offset.Y) * 24 / 1024 - 12, 24, 24);
	}

	public static partial class ChromeProvider
	{
		/// <summary>The text-mode stand-in has no chrome images.</summary>
		public static object GetImage(string collection, string image) => null;
	}

	public partial class Viewport
	{
		/// <summary>World pixels relative to the view's top-left (the view is 640×480 pixels around its center).</summary>
		public int2 WorldToViewPx(int2 world) => new(world.X - (CenterPosition.X * 24 / 1024 - 320), world.Y - (CenterPosition.Y * 24 / 1024 - 240));
	}
}

namespace ZenlaTec.Mods.Common.Traits.Render
{
	public partial class RenderSpritesInfo
	{
		public override object Create(ActorInitializer init) => new RenderSprites(this);
	}

	public partial class RenderSprites
	{
		readonly RenderSpritesInfo info;
		public RenderSprites(RenderSpritesInfo info) { this.info = info; }
		public string GetImage(Actor self) => (info.Image ?? self.Info.Name).ToLowerInvariant();
	}

	public partial class WithSpriteBodyInfo : ConditionalTraitInfo
	{
		public override object Create(ActorInitializer init) => new WithSpriteBody(this);
	}

	/// <summary>Plays idle, or damaged-idle below half health.</summary>
	public partial class WithSpriteBody : ConditionalTrait<WithSpriteBodyInfo>, ITick
	{
		public readonly Animation DefaultAnimation = new();
		public WithSpriteBody(WithSpriteBodyInfo info) : base(info) { }

		void ITick.Tick(Actor self)
		{
			var health = self.TraitOrDefault<Health>();
			DefaultAnimation.PlayRepeating(new SpriteSequence { Name = health != null && health.HP * 2 < health.MaxHP ? "damaged-idle" : "idle" });
			DefaultAnimation.Tick();
		}
	}

	public partial class WithInfantryBodyInfo : ConditionalTraitInfo
	{
		public override object Create(ActorInitializer init) => new WithInfantryBody(this);
	}

	public partial class WithInfantryBody : ConditionalTrait<WithInfantryBodyInfo>, ITick
	{
		readonly Animation DefaultAnimation = new();
		public WithInfantryBody(WithInfantryBodyInfo info) : base(info) { }
		void ITick.Tick(Actor self) => DefaultAnimation.Tick();
	}
}

namespace ZenlaTec.Mods.Common.Effects
{
	public partial class SpriteEffect : ZenlaTec.Effects.IEffect
	{
		readonly Animation anim = new();
	}
}

namespace ZenlaTec
{
	public partial class Map
	{
		public SequenceSet Sequences { get; } = new();
	}

	public partial class Order
	{
		public Order(string orderString, Actor subject) : this(orderString, subject, false) { }
	}

	public partial class Sound
	{
		public bool DisableAllSounds, DisableWorldSounds;

		public ISound Play(SoundType type, string name)
		{
			if (DisableAllSounds || Game.ModData?.DefaultFileSystem.Exists(name) == false)
				return null;
			Log.Add(name);
			Game.World?.Log($"SOUND {name}");
			return new Played { Name = name };
		}
	}

	public partial class GameSettings
	{
		public partial class SoundSettings { public float SoundVolume = 0.5f; }
		public readonly SoundSettings Sound = new();
	}

	public static partial class Game
	{
		public static GameSettings Settings = new();
	}
}

namespace ZenlaTec.Mods.Common.Traits
{
	public partial class ProductionQueue
	{
		/// <summary>Every actor of this queue type that the owner's faction can ever build: its faction prerequisites (~faction.x) name the owner's faction.</summary>
		public IEnumerable<ActorInfo> AllItems() => Actor.World.Map.Rules.Actors.Values.Where(a => a.TraitInfoOrDefault<BuildableInfo>() is { } b && b.Queue.Contains(Info.Type) &&
			b.Prerequisites.Select(p => p.TrimStart('~')).Where(p => p.StartsWith("faction.", StringComparison.Ordinal)).All(p => p == "faction." + Actor.Owner.Faction.InternalName));
	}
}

// The unit probe imports the common widgets' namespace without calling into it.
namespace ZenlaTec.Mods.Common.Widgets { public partial class LabelWidget { } }
