using System.Linq;
using ZenlaTec.Mods.Common.Effects;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	internal sealed partial class CovenantAnimationProbe
	{
		const int FirstWave = 100, WaveLength = 250, RestAt = 120, DefeatAt = 190;

		/// <summary>
		/// Eight waves, one per direction, 250 ticks each from tick 100. In a wave the units act (the envoy starts a
		/// capture at +10 and is stopped at +60, which must cancel it without moving him); their action frames,
		/// facings and positions are recorded while the action sequence plays. At +120 they are stopped and their
		/// rest pose is recorded; at +190 each is defeated and the frames of its death effect are recorded.
		/// </summary>
		public void Tick(int tick)
		{
			if (tick < FirstWave || wave >= 7 && tick >= FirstWave + 8 * WaveLength)
				return;
			var phase = (tick - FirstWave) % WaveLength;
			if (phase == 0)
			{
				var direction = (tick - FirstWave) / WaveLength;
				world.AddFrameEndTask(_ => StartWave(direction));
				if (earlyActionCaptures)
					RecordFlight(tick, "wave " + direction);
				return;
			}

			var envoy = current.FirstOrDefault(c => c.Type == "ju_envoy")?.Actor;
			if (envoy != null && Alive(captureTarget))
			{
				if (phase == 10)
					world.IssueOrder(new Order("CaptureActor", envoy, Target.FromActor(captureTarget), false));
				captureStarted |= envoy.Trait<CovenantCaptureTelemetry>().Active;
				if (phase == 60)
				{
					envoyBeforeCancel = envoy.CenterPosition;
					world.IssueOrder(new Order("Stop", envoy, false));
				}

				if (phase == 70 && captureStarted && !captureCancelled)
				{
					captureCancelled = captureTarget.Owner == enemy && !envoy.Trait<CovenantCaptureTelemetry>().Active;
					captureMoved = envoy.CenterPosition != envoyBeforeCancel;
					if (captureCancelled && !captureMoved)
						captureCancellations++;
				}
			}

			foreach (var c in current)
			{
				if (phase < RestAt && Alive(c.Actor))
				{
					var animation = Animation(c.Actor);
					c.Rendered |= animation != null;
					if (animation?.CurrentSequence.Name == c.Sequence)
					{
						c.ActionFrames.Add(animation.CurrentFrame);
						c.ActionFacings.Add(c.Actor.Trait<IFacing>().Facing.Angle / 128);
						c.ActionPositions.Add(c.Actor.CenterPosition);
					}
				}

				if (phase == RestAt && Alive(c.Actor))
					world.IssueOrder(new Order("Stop", c.Actor, false));
				if (phase > RestAt + 20 && phase < DefeatAt && Alive(c.Actor))
				{
					c.RestPositions.Add(c.Actor.CenterPosition);
					c.RestFacings.Add(c.Actor.Trait<IFacing>().Facing.Angle);
					c.Restored |= c.Actor.IsIdle && Animation(c.Actor).CurrentSequence.Name is "idle" or "stand";
				}

				if (phase == DefeatAt && Alive(c.Actor))
					c.Actor.InflictDamage(enemy.PlayerActor, new Damage(c.Actor.Trait<Health>().MaxHP * 2));
				if (phase > DefeatAt)
				{
					c.Removed |= !c.Actor.IsInWorld;
					c.Released |= c.Actor.Disposed;
					foreach (var effect in world.Effects.OfType<SpriteEffect>())
					{
						var anim = (ZenlaTec.Graphics.Animation)effectAnimation.GetValue(effect);
						if (anim.CurrentSequence.Name == "die")
						{
							c.DeathFrames.Add(anim.CurrentFrame);
							c.DeathPositions.Add(c.Actor.CenterPosition);
						}
					}
				}
			}

			if (phase == RestAt + 30 || phase == DefeatAt + 5)
				Game.RunAfterTick(() =>
				{
					captures.Add(new { tick, wave, phase });
					Game.TakeScreenshot();
				});
		}
	}
}
