/*
 * Plays a start sound when the trait's condition enables it. When the condition drops while the
 * actor is still alive and in the world, it stops that sound and plays a completion sound. Actors
 * created with SkipMakeAnimsInit get neither sound, and removal, death, selling or transformation
 * cancel the pending completion. The started, finished and cancelled flags allow each sound at
 * most once per actor, and public counters and flags record what was played.
 */
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("One-shot Foley following the native building make condition; does not control construction.")]
	public class CovenantConstructionSoundsInfo : ConditionalTraitInfo, Requires<WithMakeAnimationInfo>
	{
		public readonly string StartSound = "cc-build-handtools-v1.wav";
		public readonly string CompletedSound = "cc-build-finished-v1.wav";

		public override object Create(ActorInitializer init)
		{
			return new CovenantConstructionSounds(init, this);
		}
	}

	public sealed class CovenantConstructionSounds : ConditionalTrait<CovenantConstructionSoundsInfo>,
		INotifyRemovedFromWorld, INotifySold, INotifyKilled, INotifyTransform
	{
		readonly bool skipMake;
		bool started, finished, cancelled;
		ISound construction;
		public int Starts { get; private set; }
		public int Completions { get; private set; }
		public bool StartPlaybackAccepted { get; private set; }
		public bool CompletionPlaybackAccepted { get; private set; }

		public CovenantConstructionSounds(ActorInitializer init, CovenantConstructionSoundsInfo info)
			: base(info)
		{
			// Checked once at creation, so an actor placed already built never plays either sound.
			skipMake = init.Contains<SkipMakeAnimsInit>(info);
		}

		protected override void TraitEnabled(Actor self)
		{
			if (skipMake || started || finished || cancelled)
				return;
			started = true;
			Starts++;
			construction = Game.Sound.PlayToPlayer(SoundType.World, self.Owner, Info.StartSound, self.CenterPosition);
			// True only when PlayToPlayer returned a sound handle.
			StartPlaybackAccepted = construction != null;
		}

		protected override void TraitDisabled(Actor self)
		{
			// Stops the start sound on every disable, even when no completion follows.
			Stop();
			if (started && !finished && !cancelled && !self.IsDead && self.IsInWorld)
			{
				finished = true;
				Completions++;
				CompletionPlaybackAccepted = Game.Sound.PlayToPlayer(
					SoundType.World, self.Owner, Info.CompletedSound, self.CenterPosition) != null;
			}
		}

		void Stop()
		{
			Game.Sound.StopSound(construction);
			construction = null;
		}

		void Cancel()
		{
			// Setting cancelled before stopping makes any later TraitDisabled skip the completion
			// sound.
			cancelled = true;
			Stop();
		}

		void INotifyRemovedFromWorld.RemovedFromWorld(Actor self) { Cancel(); }
		void INotifyKilled.Killed(Actor self, AttackInfo e) { Cancel(); }
		void INotifySold.Selling(Actor self) { Cancel(); }
		void INotifySold.Sold(Actor self) { Cancel(); }
		void INotifyTransform.BeforeTransform(Actor self) { Cancel(); }
		void INotifyTransform.OnTransform(Actor self) { }
		void INotifyTransform.AfterTransform(Actor toActor) { }
	}
}
