/*
 * Onboarding step that steers the player from the world map to the campaign map and then to the
 * tutorial dungeon, marking each target with a god ray and a pulse. The state machine drives these
 * visuals through OnStateMachineStateChange, while IsDisabled keeps the campaign location locked
 * while the machine is Inactive. The step completes on reaching Finished or, from Update, as soon
 * as the quest named in its config is completed. GetConfig and LoadConfig carry that quest as its
 * Id.
 */
using UnityEngine;
using System;

namespace Onboarding
{
	public class CampaignIntro : OnboardingStep, IDisableMapItems
	{
		public GameObject GodRayPrefab;
		/// <summary>
		/// Created from GodRayPrefab on the first entry to WorldMap and reused after that, moved
		/// between targets, and destroyed on Finished.
		/// </summary>
		public GameObject GodRay;

		public Quest QuestCompletesStep;

		public CampaignIntro()
		{
		}

		#region Configuration
		protected class CampaignIntroConfig : OnboardingStepConfig
		{
			public string questCompletesStep;
		}

		/// <summary>
		/// The derived config is created here so that base.GetConfig fills its shared fields and
		/// this method can then add the quest Id.
		/// </summary>
		public override void GetConfig(ref ConfigBase o)
		{
			o = new CampaignIntroConfig();

			base.GetConfig(ref o);

			var co = o as CampaignIntroConfig;
			co.questCompletesStep = QuestCompletesStep.Id;
		}

		/// <summary>
		/// Resolves the quest back from its stored Id through the resource manager.
		/// </summary>
		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);

			var co = o as CampaignIntroConfig;
			QuestCompletesStep = ConfigResourceManager.Instance.GetResource<Quest>(co.questCompletesStep);
		}
		#endregion

		#region Patching
		public override void ApplyConfigPatches()
		{
			if (ConfigPatchManager.Instance != null)
			{
				// go through all the patches and see if there are any with our id
				ConfigPatchManager.Instance.ApplyConfigPatches<CampaignIntroConfig>(this, false);
			}
		}
		#endregion

		/// <summary>
		/// Forwards only events the current state has a transition for, and reports whether it did.
		/// </summary>
		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			if (location == FrontEnd.MapLocation.Campaign)
			{
				if (SM.CurrentState == "Inactive")
				{
					return true;
				}
			}

			return false;
		}

		void OnClickOk()
		{
			SM.SendEvent("OK");
		}

		protected override void Update()
		{
			base.Update();

			// Checked every frame, so completing the quest ends the step from any state.
			if (QuestManager.Instance.CompletedQuests.Contains(QuestCompletesStep.Id))
			{
				OnboardingManager.Instance.CompleteStep(this);
				Destroy(gameObject);
				return;
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "WorldMap")
			{
				DisableButton(FrontEnd.Instance.missionsSideButton);
				RemovePulse(FrontEnd.Instance.missionsSideButton);

				// The tutorial dungeon is the map entry whose dungeon sequence matches the first
				// open sequence; the [0] index requires at least one open sequence.
				DungeonSequenceLocation tutorialDungeon = WorldMap.Instance.dungeonSequenceLocations.Find(
					x => (x.dungeonSequence != null && DungeonManager.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id));

				MapLocation campLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
				// Every location but the campaign gets the Disappear trigger, leaving the campaign
				// as the only target.
				foreach (MapLocation location in WorldMap.Instance.mapLocations)
				{
					if (location != campLocation)
					{
						location.SetTrigger("Disappear");
					}
				}

				if(campLocation)
				{
					if (GodRay == null)
					{
						GodRay = GameObject.Instantiate(GodRayPrefab);
						// Spawned 9 units above the campaign location so that the one-second tween
						// drops it onto the location.
						GodRay.transform.position = campLocation.transform.position + new Vector3(0f, 9f, 0f);
					}

					iTween.MoveTo(GodRay, iTween.Hash("position", campLocation.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1.0f));
					iTween.ScaleTo(GodRay, new Vector3(1f, 1f, 1f), 1.0f);

					UIPulse pulse = campLocation.gameObject.GetComponent<UIPulse>();
					if (pulse == null)
					{
						pulse = campLocation.gameObject.AddComponent<UIPulse>();
					}

					// This reuses the variable to clear any pulse on the tutorial dungeon; it
					// skips the lookup when the Find returned null.
					pulse = tutorialDungeon ? tutorialDungeon.gameObject.GetComponent<UIPulse>() : null;
					if (pulse != null)
					{
						pulse.Remove();
					}
				}
			}

			if (change.To == "CampaignMap")
			{
				DungeonSequenceLocation tutorialDungeon = WorldMap.Instance.dungeonSequenceLocations.Find(
					x => (x.dungeonSequence != null && DungeonManager.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id));
				MapLocation campLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);

				if (GodRay && tutorialDungeon)
				{
					iTween.MoveTo(GodRay, iTween.Hash("position", tutorialDungeon.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1.0f));
					// Halves the ray's x and z while it moves onto the tutorial dungeon, and the
					// pulse moves from the campaign to the dungeon.
					iTween.ScaleTo(GodRay, new Vector3(0.5f, 1f, 0.5f), 1.0f);
				}

				UIPulse pulse = tutorialDungeon ? tutorialDungeon.gameObject.GetComponent<UIPulse>() : null;
				if (pulse == null && tutorialDungeon)
				{
					pulse = tutorialDungeon.gameObject.AddComponent<UIPulse>();
				}

				pulse = campLocation.gameObject.GetComponent<UIPulse>();
				if (pulse != null)
				{
					pulse.Remove();
				}
			}

			if (change.To == "Finished")
			{
				DungeonSequenceLocation tutorialDungeon = WorldMap.Instance.dungeonSequenceLocations.Find(
					x => (x.dungeonSequence != null && DungeonManager.Instance.OpenDungeonSequences[0].Id == x.dungeonSequence.Id));

				UIPulse pulse = tutorialDungeon ? tutorialDungeon.gameObject.GetComponent<UIPulse>() : null;
				if (pulse != null)
				{
					pulse.Remove();
				}

				DestroyUIElement();

				if (GodRay)
				{
					// Lifts the ray back up 9 units over half a second; the one-second delayed
					// Destroy lets that tween finish.
					iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0f, 9f, 0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
					Destroy(GodRay, 1f);
				}

				OnboardingManager.Instance.CompleteStep(this);
				Destroy(gameObject);
			}
		}
	}
}
