/*
 * Blocks entry to one configured dungeon until a configured quest is done, acting as an
 * IPreventDungeonEntry check. GetConfig stores the quest and dungeon references as string ids, and
 * LoadConfig resolves those ids back through ConfigResourceManager. Quest completion is checked in
 * CanEnterDungeon, in SendEvent on "QuestComplete", and on entering "Active". Each of these checks
 * sends "Deactivate" to the state machine once the quest is done. Reaching "Finished" completes
 * the step and destroys its game object.
 */
using UnityEngine;

namespace Onboarding
{
	public class LockDungeonUntilQuestComplete : OnboardingStep, IPreventDungeonEntry
	{
		protected class LockDungeonUntilQuestCompleteConfig : OnboardingStepConfig
		{
			public string dungeonToLock;

			public string questToComplete;
		}

		public Dungeon DungeonToLock;

		public Quest QuestToComplete;

		public override void GetConfig(ref ConfigBase o)
		{
			// The derived config object is created first so that base.GetConfig fills the shared
			// fields on it and the cast below finds the right type.
			o = new LockDungeonUntilQuestCompleteConfig();
			base.GetConfig(ref o);
			LockDungeonUntilQuestCompleteConfig obj = o as LockDungeonUntilQuestCompleteConfig;
			obj.questToComplete = this.QuestToComplete.Id;
			obj.dungeonToLock = this.DungeonToLock.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);
			LockDungeonUntilQuestCompleteConfig obj = o as LockDungeonUntilQuestCompleteConfig;
			this.QuestToComplete = Singleton<ConfigResourceManager>.Instance.GetResource<Quest>(obj.questToComplete);
			this.DungeonToLock = Singleton<ConfigResourceManager>.Instance.GetResource<Dungeon>(obj.dungeonToLock);
		}

		public override void ApplyConfigPatches()
		{
			if (Singleton<ConfigPatchManager>.Instance != null)
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<LockDungeonUntilQuestCompleteConfig>(this, false);
			}
		}

		public override bool SendEvent(string e)
		{
			// The completion check runs before the transition check, so a "QuestComplete" event
			// can deactivate the step and still be forwarded if it has its own transition.
			if (e == "QuestComplete" && Singleton<QuestManager>.Instance.CompletedQuests.Contains(this.QuestToComplete.Id))
			{
				SM.SendEvent("Deactivate");
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Allows every dungeon once the quest is in CompletedQuests or is an active quest flagged
		/// Complete, and deactivates the step as a side effect; otherwise it refuses only the
		/// dungeon whose Id matches the configured one.
		/// </summary>
		public bool CanEnterDungeon(DungeonBase d)
		{
			if (Singleton<QuestManager>.Instance.CompletedQuests.Contains(this.QuestToComplete.Id))
			{
				SM.SendEvent("Deactivate");
				return true;
			}
			Quest quest = Singleton<QuestManager>.Instance.ActiveQuests.Find((Quest x) => x.Id == this.QuestToComplete.Id);
			if (quest != null && quest.Complete)
			{
				SM.SendEvent("Deactivate");
				return true;
			}
			if (d.Id == this.DungeonToLock.Id)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Replaces any current UI with message 0, which removes itself when dismissed.
		/// </summary>
		public void ShowMessage()
		{
			DestroyUIElement();
			CreateMessageUI(0, DismissMessage);
		}

		public void DismissMessage()
		{
			DestroyUIElement();
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			// Handles a quest completed before the step became active, so the step deactivates as
			// soon as it starts.
			if (change.To == "Active" && Singleton<QuestManager>.Instance.CompletedQuests.Contains(this.QuestToComplete.Id))
			{
				SM.SendEvent("Deactivate");
			}
			if (change.To == "Finished")
			{
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
				Object.Destroy(gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			return false;
		}
	}
}
