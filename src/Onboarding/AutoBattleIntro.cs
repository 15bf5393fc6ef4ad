/*
 * Runs the onboarding step that teaches auto battle. It completes and destroys itself once the
 * configured quest is finished. Until then, while the dungeon screen and team order window are
 * open for that quest's specific dungeon, it pulses the auto-play control and blocks entering
 * battle until auto battle is chosen. The onboarding manager reads that block, and whether the
 * prerequisite step is done, through NeedsToComplete.
 */
using System;
using UnityEngine;
using AdvancedInspector;
using System.Collections.Generic;

namespace Onboarding
{
	public class AutoBattleIntro : OnboardingStep
	{
		protected class AutoBattleIntroConfig : OnboardingStepConfig
		{
			public string autoBattleQuest;

			public string prerequisiteStep;

			public bool canEnterBattle = false;
		}

		public Quest autoBattleQuest;

		public bool CanEnterBattle;

		public OnboardingStep prerequisiteStep;

		/// <summary>
		/// The derived config is created before calling base, and the code then casts o back to
		/// that type, so the base fields and these two ids are expected to end up in one object.
		/// </summary>
		public override void GetConfig(ref ConfigBase o)
		{
			o = new AutoBattleIntroConfig();
			base.GetConfig(ref o);
			AutoBattleIntroConfig autoBattleIntroConfig = (AutoBattleIntroConfig)o;
			autoBattleIntroConfig.autoBattleQuest = autoBattleQuest.Id;
			autoBattleIntroConfig.prerequisiteStep = prerequisiteStep.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);
			AutoBattleIntroConfig autoBattleIntroConfig = (AutoBattleIntroConfig)o;
			autoBattleQuest = Singleton<ConfigResourceManager>.Instance.GetResource<Quest>(autoBattleIntroConfig.autoBattleQuest);
			prerequisiteStep = Singleton<ConfigResourceManager>.Instance.GetResource<OnboardingStep>(autoBattleIntroConfig.prerequisiteStep);
		}

		public override void ApplyConfigPatches()
		{
			if (Singleton<ConfigPatchManager>.Instance != null)
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<AutoBattleIntroConfig>(this);
			}
		}

		/// <summary>
		/// Returns false for every event, so no event advances this step.
		/// </summary>
		public override bool SendEvent(string e)
		{
			return false;
		}

		protected override void Update()
		{
			base.Update();
			// Reset every frame, so battle is blocked only on frames where the checks below decide
			// to block it.
			CanEnterBattle = true;
			if (Singleton<QuestManager>.Instance.CompletedQuests.Contains(autoBattleQuest.Id))
			{
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
				UnityEngine.Object.Destroy(base.gameObject);
			}
			else if ((bool)FrontEnd.Instance && FrontEnd.Instance.teamOrderWindow.IsOpen() && FrontEnd.Instance.dungeonsUI.GetComponent<StateMachine>().CurrentState != "Inactive")
			{
				Quest quest = Singleton<QuestManager>.Instance.ActiveQuests.Find((Quest x) => x.Id == autoBattleQuest.Id);
				if ((bool)quest)
				{
					ObjectiveCompleteDungeon dungeonObjective = quest.GetComponent<ObjectiveCompleteDungeon>();
					if ((bool)dungeonObjective && (bool)dungeonObjective.specificDungeon && dungeonObjective.specificDungeon.Id == FrontEnd.Instance.dungeonsUI.Dungeon.Id)
					{
						// Battle is blocked only while auto battle is available but not yet
						// chosen. Once the player chooses it, or it cannot be used, the pulse is
						// removed.
						if (!FrontEnd.Instance.dungeonsUI.WantsToAutoBattle && FrontEnd.Instance.dungeonsUI.CanAutoBattle())
						{
							CanEnterBattle = false;
							UIPulse pulse = FrontEnd.Instance.dungeonsUI.autoPlayDesaturate.gameObject.GetComponent<UIPulse>();
							// Checked before adding so repeated frames do not stack several pulse
							// components.
							if (pulse == null)
							{
                                FrontEnd.Instance.dungeonsUI.autoPlayDesaturate.gameObject.AddComponent<UIPulse>();
							}
						}
						else
						{
							UIPulse pulse = FrontEnd.Instance.dungeonsUI.autoPlayDesaturate.gameObject.GetComponent<UIPulse>();
							if ((bool)pulse)
							{
								pulse.Remove();
							}
						}
					}
					else
					{
						UIPulse pulse = FrontEnd.Instance.dungeonsUI.autoPlayDesaturate.gameObject.GetComponent<UIPulse>();
						if ((bool)pulse)
						{
							pulse.Remove();
						}
					}
				}
			}
		}

		public override bool NeedsToComplete(string e)
		{
			// Stays true until the player has completed the prerequisite step.
			if (e == "CanAutoBattle")
			{
				return !Session.Instance.Player.HasCompletedOnboardingStep(prerequisiteStep);
			}
			if (e == "CanEnterBattle")
			{
				return !CanEnterBattle;
			}
			return false;
		}
	}
}
