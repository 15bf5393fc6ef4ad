/*
 * Limits tavern hiring to a forced archetype once a configured quest is active. The tavern asks
 * GetAllowedArchetype and RestrictTavernHeroes. When hiring with QuestThatActivates among the
 * active quests, each of them sends "ObjectiveOpenTavernScreen" to the step's machine. Any state
 * other than Inactive keeps the restriction on. Reaching Finished backs out of the tavern,
 * completes the step and destroys it.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Xml.Serialization;

namespace Onboarding
{
	public class HireBrom : OnboardingStep, IOverrideTavernHeroes
	{
		protected class HireBromConfig : OnboardingStepConfig
		{
			public string forcedArchetype;
			public string questThatActivates;
		}

		public Archetype ForcedArchetype;
		public Quest QuestThatActivates;

		public HireBrom() : base() { }

		public override void GetConfig(ref ConfigBase o)
		{
			o = new HireBromConfig();
			base.GetConfig(ref o);

			var config = o as HireBromConfig;
			config.forcedArchetype = ForcedArchetype.Id;
			config.questThatActivates = QuestThatActivates.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);

			var config = o as HireBromConfig;
			ForcedArchetype = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(config.forcedArchetype);
			// Unlike HireBree, this step resolves the quest through ConfigResourceManager.
			QuestThatActivates = Singleton<ConfigResourceManager>.Instance.GetResource<Quest>(config.questThatActivates);
		}

		#region ConfigPatch

		public override void ApplyConfigPatches()
		{
			if (ConfigPatchManager.Instance != null)
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HireBromConfig>(this, false);
			}
		}

		#endregion

		public override bool SendEvent(string e)
		{
			// "Map" disables the inventory side button whether or not the machine accepts the
			// event.
			if (e == "Map")
			{
				DisableButton(FrontEnd.Instance.inventorySideButton);
			}

			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);

				// A consumed "ObjectiveOpenTavernScreen" still returns false, so callers treat it
				// as unhandled.
				return e != "ObjectiveOpenTavernScreen";
			}

			return false;
		}

		public Archetype GetAllowedArchetype(bool hiring)
		{
			if (hiring)
			{
				List<Quest> activeQuests = QuestManager.Instance.ActiveQuests;
				// For example, with hiring true, the quest active and the state Inactive, the
				// event is sent and ForcedArchetype is returned, whether or not a transition
				// exists.
				if (QuestThatActivates && activeQuests.Find(x => x.Id == QuestThatActivates.Id) != null)
				{
					SM.SendEvent("ObjectiveOpenTavernScreen");
					return ForcedArchetype;
				}

				if (SM.CurrentState == "Inactive")
				{
					return null;
				}
				else
				{
					return ForcedArchetype;
				}
			}
			else
			{
				return null;
			}
		}

		public bool RestrictTavernHeroes(bool hiring)
		{
			if (hiring)
			{
				List<Quest> activeQuests = QuestManager.Instance.ActiveQuests;
				// This uses the same activation check, but the result comes from the state read
				// after the event is sent.
				if (QuestThatActivates && activeQuests.Find(x => x.Id == QuestThatActivates.Id) != null)
				{
					SM.SendEvent("ObjectiveOpenTavernScreen");
				}

				if (SM.CurrentState != "Inactive")
				{
					return true;
				}
			}

			return false;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "Finished")
			{
				TavernUI.Instance.SM.SendEvent("Back");
				OnboardingManager.Instance.CompleteStep(this);
				Destroy(this.gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			// Never claims an event.
			return false;
		}
	}
}
