using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	sealed partial class CovenantWaterProbe
	{
		int recoveryTick, lastCartHp;

		/// <summary>
		/// The stages, in tick order: the reset leaves the base without wells (shortage); the first units, a well and
		/// a damaged cart's repair start in shortage, and the units' progress over 40 ticks is measured (slow). The
		/// well is placed when done; while it is being made it supplies nothing, and once it supplies, the units'
		/// progress is measured again (normal) and the cart's repair completes. At 600 the wells are destroyed, an
		/// enemy spearman walks up to the tower and the cart is damaged again: its second repair waits until a second
		/// well supplies. At 1000 an enemy envoy captures the well, at 1300 a Judah envoy takes it back. From 1600 the
		/// base builder is watched: a well it builds is destroyed and must be built again.
		/// </summary>
		public void Tick(int tick)
		{
			if (tick == 25)
				world.AddFrameEndTask(ResetFixture);
			if (tick == 30)
			{
				initialShortage = !Normal;
				StartUnits();
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_well", 1));
				world.AddFrameEndTask(SpawnDamagedCart);
			}

			if (tick == 40)
				Measure("slowStart");
			if (tick == 80)
				Measure("slowEnd");
			if (tick >= 30)
				PlaceWell(tick);
			if (cart == null)
				return;
			var hp = Alive(cart) ? cart.Trait<Health>().HP : 0;
			if (tick == 120)
				repairWaited = !Normal && hp < cart.Trait<Health>().MaxHP;
			supplyHeldDuringMake |= world.Actors.Any(a => IsStandingWell(a) && !IsSupplyingWell(a)) && !Normal;
			if (recoveryTick == 0 && world.Actors.Any(IsSupplyingWell) && Normal)
			{
				recoveryTick = tick;
				firstRecovery = true;
				Measure("normalStart");
			}

			if (recoveryTick > 0 && tick == recoveryTick + 40)
				Measure("normalEnd");
			if (firstCompleted == 0 && recoveryTick > 0 && hp == cart.Trait<Health>().MaxHP)
			{
				firstCompleted = tick;
				repaired = true;
			}

			if (tick == 600)
				world.AddFrameEndTask(w =>
				{
					foreach (var a in w.Actors.Where(IsOwnWell).ToArray())
						a.Kill(enemy.PlayerActor);
					ClearUnitsExceptCart(w);
					SpawnEnemySpearman(w);
					cart.InflictDamage(enemy.PlayerActor, new Damage(cart.Trait<Health>().MaxHP / 4));
				});
			if (tick == 610)
			{
				destroyedShortage = !Normal && WellCount == 0;
				RepairCart();
			}

			if (tick == 700)
			{
				secondRepairWaited = !Normal && hp < cart.Trait<Health>().MaxHP;
				lastCartHp = hp;
				world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_well", 1));
			}

			if (tick > 700)
			{
				secondRepairResumed |= Normal && hp > lastCartHp;
				if (secondCompleted == 0 && secondRepairResumed && hp == cart.Trait<Health>().MaxHP)
					secondCompleted = tick;
			}

			if (tick == 1000)
			{
				well = world.Actors.FirstOrDefault(IsOwnWell);
				if (well != null)
					world.AddFrameEndTask(EnemyCaptureWell);
			}

			if (well != null && captureTick == 0 && tick > 1000 && well.Owner == enemy)
			{
				captureTick = tick;
				captureAccounting = !world.Actors.Any(IsSupplyingWell) && enemyWater.PowerProvided >= well.Trait<Power>().Info.Amount;
			}

			if (tick == 1300 && well != null && well.Owner == enemy)
				world.AddFrameEndTask(PlayerRecaptureWell);
			if (captureTick > 0 && recaptureTick == 0 && tick > 1300 && well.Owner == player)
			{
				recaptureTick = tick;
				recaptureAccounting = IsSupplyingWell(well) && water.PowerProvided >= well.Trait<Power>().Info.Amount;
			}

			if (tick == 1600)
			{
				aiStart = tick;
				foreach (var a in world.Actors.Where(IsStandingWell).ToArray())
				{
					destroyedAiWells.Add(a.ActorID);
					a.Kill(enemy.PlayerActor);
				}
			}

			if (tick == 1610)
				aiWasShort = !Normal;
			if (aiStart > 0 && tick > aiStart)
			{
				uiChecked |= buildings.AllQueued().Any(i => i.Item == "ju_well");
				var built = world.Actors.FirstOrDefault(IsRemainingSupplyingWell);
				if (built != null && aiBuiltTick == 0)
				{
					aiBuiltTick = tick;
					destroyedAiWells.Add(built.ActorID);
					world.AddFrameEndTask(_ => built.Kill(enemy.PlayerActor));
				}
				else if (built != null && aiRebuiltTick == 0)
					aiRebuiltTick = tick;
			}

			if (tick % 100 == 0)
				samples.Add(new { tick, water = water.ExcessPower, enemyWater = enemyWater.ExcessPower, wells = WellCount, cartHp = hp });
		}
	}
}
