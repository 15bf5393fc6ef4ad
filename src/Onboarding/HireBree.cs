/*
 * Guides the player to the tavern and then to its hero-hire area, and limits hiring to one forced
 * archetype until the step ends. The step's state machine drives the flow. While the machine is
 * Inactive, Update watches the party and fame level to fire events. OnStateMachineStateChange sets
 * up each state with a god-ray effect, pulses, camera locks and conversations, and many of those
 * send "OK" to move the machine on. Once the machine leaves Inactive, the tavern stays enabled,
 * tavern heroes are restricted, and quest-screen and map events are claimed by this step.
 */
using UnityEngine;
using System;

namespace Onboarding
{
	public class HireBree : OnboardingStep, IOverrideTavernHeroes, IDisableMapItems
	{
		protected class HireBreeConfig : OnboardingStepConfig
		{
			public string forcedArchetype;
			public string hireBreeQuestId;
		}

		public Archetype ForcedArchetype;
		public Quest hireBreeQuest;

		public GameObject GodRayPrefab;
		GameObject GodRay;

		public HireBree() { }

		/// <summary>
		/// The base call runs only after o is replaced with a HireBreeConfig, so the shared fields
		/// land in the subclass instance. ForcedArchetype and hireBreeQuest must be non-null here,
		/// or reading their Id throws.
		/// </summary>
		public override void GetConfig(ref ConfigBase o)
		{
			o = new HireBreeConfig();
			base.GetConfig(ref o);

			var config = o as HireBreeConfig;
			config.forcedArchetype = ForcedArchetype.Id;
			config.hireBreeQuestId = hireBreeQuest.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);

			// The archetype is resolved through ConfigResourceManager, but the quest goes through
			// ConfigBase.Load.
			var config = o as HireBreeConfig;
			ForcedArchetype = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(config.forcedArchetype);
			hireBreeQuest = ConfigBase.Load<Quest>(config.hireBreeQuestId);
		}

		#region ConfigPatch

		public override void ApplyConfigPatches()
		{
			if (ConfigPatchManager.Instance != null)
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HireBreeConfig>(this, false);
			}
		}

		#endregion

		/// <summary>
		/// Returns true only when the current state has a transition for e, so callers can tell
		/// whether the step took the event.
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

		/// <summary>
		/// Only the Tavern location is affected: it stays disabled while the step is Inactive and
		/// is enabled from the first active state on.
		/// </summary>
		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			if (location == FrontEnd.MapLocation.Tavern)
			{
				if (this.SM.CurrentState == "Inactive")
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		public Archetype GetAllowedArchetype(bool hiring)
		{
			// Returns ForcedArchetype whatever the state or hiring flag; RestrictTavernHeroes
			// decides when it applies.
			return ForcedArchetype;
		}

		public bool RestrictTavernHeroes(bool hiring)
		{
			return this.SM.CurrentState != "Inactive";
		}

		/// <summary>
		/// Used as the callback for Invoke and for conversation completion to move the machine on.
		/// </summary>
		public void OnClickOk()
		{
			SM.SendEvent("OK");
		}

		protected override void Update()
		{
			base.Update();

			// The return value of SendEvent is ignored, so if the current state has no
			// "BreeInParty" transition, nothing happens.
			if (SM.CurrentState == "Inactive" && Session.Instance.Player.HasArchetype(ForcedArchetype))
			{
				SendEvent("BreeInParty");
			}
			else if (SM.CurrentState == "Inactive" && FrontEnd.Instance && Session.Instance.Player.FameLevel > 0)
			{
				// The quest UI state is read again on every Update, so if it has not reached
				// Inactive yet, the tavern objective is retried on a later frame.
				if (QuestUI.Instance && QuestUI.Instance.GetComponent<StateMachine>().CurrentState == "QuestList")
				{
					QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Back");
				}

				if(QuestUI.Instance && QuestUI.Instance.GetComponent<StateMachine>().CurrentState == "Inactive")
				{
					OnboardingManager.Instance.SendEvent("ObjectiveOpenTavernScreen");
				}
			}
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			// The god ray is created only once, 9 units above the tavern, and eased down onto it
			// over 1 second. "OK" is sent 1.5 seconds later, after the tween has ended.
			if (change.To == "PulseTavern" && LetterBox.Instance)
			{
				LetterBox.Instance.TurnOn(false);
				MapLocation mapLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Tavern);
				if (mapLocation)
				{
					if (GodRay == null)
					{
						GodRay = Instantiate(GodRayPrefab);
						GodRay.transform.position = mapLocation.transform.position + new Vector3(0, 9, 0);
					}
					iTween.MoveTo(GodRay, iTween.Hash("position", mapLocation.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));
					AddPulse(mapLocation.gameObject);
				}

				WorldMap.Instance.TouchCamera.DisableMovement = true;
				this.Invoke("OnClickOk", 1.5f);
			}
			// This is a separate if, not part of the chain above. The conversation keeps the
			// letterbox on and sends "OK" when it ends. The god ray rises 9 units over 0.5 seconds
			// and is destroyed after 1 second, so the tween finishes first.
			if (change.To == "Intro")
			{
				CreateNextConversation(OnClickOk).LeaveLetterboxed = true;
				MapLocation mapLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Tavern);
				RemovePulse(mapLocation.gameObject);
				if (GodRay)
				{
					iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0, 9, 0), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
					Destroy(GodRay, 1);
				}
				WorldMap.Instance.TouchCamera.DisableMovement = true;
				WorldMap.Instance.TouchCamera.ApplyOverride("MapZoomIn", mapLocation.gameObject, iTween.EaseType.easeOutCubic);
			}
			else if (change.To == "ShowTavern")
			{
				// Opens the tavern as if it were clicked, then advances at once.
				MapLocation mapLocation = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Tavern);
				mapLocation.OnClickFromCode(true);
				OnClickOk();
			}
			// Repeats the god-ray pattern on the HeroHire sub-location. Nothing happens without a
			// LetterBox, and here the conversation, not a timer, moves the machine on.
			if (change.To == "PulseHeroHire")
			{
				if (LetterBox.Instance)
				{
					LetterBox.Instance.TurnOn(false);
					PathedMapLocation pathedMapLocation = WorldMap.Instance.tavernSubLocations.Find(x => x.location == FrontEnd.MapLocation.HeroHire);
					if (pathedMapLocation)
					{
						if (GodRay == null)
						{
							GodRay = Instantiate(GodRayPrefab);
							GodRay.transform.position = pathedMapLocation.transform.position + new Vector3(0, 9, 0);
						}
						iTween.MoveTo(GodRay, iTween.Hash("position", pathedMapLocation.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));
						AddPulse(pathedMapLocation.gameObject);
					}

					WorldMap.Instance.TouchCamera.DisableMovement = true;
					CreateNextConversation(() => { SM.SendEvent("OK"); }).LeaveLetterboxed = true;
				}
			}
			else if(change.To == "IntroHeroHire")
			{
				// Clears the pulse and god ray left by PulseHeroHire, then advances at once.
				var pathedMapLocation = WorldMap.Instance.tavernSubLocations.Find(x => x.location == FrontEnd.MapLocation.HeroHire);
				RemovePulse(pathedMapLocation.gameObject);
				if (GodRay)
				{
					iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0, 9, 0), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
					Destroy(GodRay, 1);
				}
				WorldMap.Instance.TouchCamera.DisableMovement = true;
				SM.SendEvent("OK");
			}
			else if(change.To == "ShowHeroHire")
			{
				// The back button, dimmer and hero board are hidden so that the pulsed train
				// button is the way forward. The camera is unlocked here.
				CreateNextConversation();

				var pathedMapLocation = WorldMap.Instance.tavernSubLocations.Find(x => x.location == FrontEnd.MapLocation.HeroHire);

				pathedMapLocation.OnClickFromCode(true);
				WorldMap.Instance.TouchCamera.DisableMovement = false;

				if (TavernUI.Instance != null)
				{
					TavernUI.Instance.backButton.gameObject.SetActive(false);
					TavernUI.Instance.dimmerButton.interactable = false;
					TavernUI.Instance.heroBoard.SetActive(false);
				}

				var trainArchetypeDialog = TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>();
				if (trainArchetypeDialog)
				{
					AddPulse(trainArchetypeDialog.trainButton.gameObject);
				}
			}
			else if(change.To == "Finished")
			{
				// Restores the tavern controls hidden in ShowHeroHire. Object.Destroy is deferred
				// until the end of the frame, so the lines after it still run.
				if (TavernUI.Instance != null)
				{
					TavernUI.Instance.backButton.gameObject.SetActive(true);
					TavernUI.Instance.dimmerButton.interactable = true;
					TavernUI.Instance.heroBoard.SetActive(true);
				}

				OnboardingManager.Instance.CompleteStep(this);
				DestroyUIElement();
				UnityEngine.Object.Destroy(this.gameObject);
				if (WorldMap.Instance != null)
				{
					WorldMap.Instance.TouchCamera.DisableMovement = false;
				}
				TavernUI.Instance.SM.SendEvent("Back");
				CreateNextConversation();
			}
		}

		/// <summary>
		/// While active, the step claims "CanShowQuestScreen" and "InteractWithMap"; it claims
		/// nothing while Inactive.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if (e == "CanShowQuestScreen" && this.SM.CurrentState != "Inactive")
			{
				return true;
			}
			else if (this.SM.CurrentState != "Inactive" && e == "InteractWithMap")
			{
				return true;
			}
			return false;
		}
	}
}
