/*
 * Handles dungeon completion through its StateMachine. Entering "DungeonCrawling" clears the
 * monster and dungeon rewards and records the starting stars, zero kills and each team member's
 * fractional level. "ShowUI" either closes automatically for Pit and Catacombs or shows the
 * completion UI for those rewards. Returning to "Inactive" sends "Quit" to DungeonFlow.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class DungeonCompletion : Singleton<DungeonCompletion>
{
	public const string EventDeactivate = "Deactivate";

	public Dictionary<Archetype, float> StartingLevels;
	public int startingStars;
	public int kills;

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		if (change.To == "DungeonCrawling")
		{
            Singleton<ReceivedRewardsManager>.Instance.Clear("monster");
            Singleton<ReceivedRewardsManager>.Instance.Clear("dungeon");

			startingStars = Singleton<DungeonManager>.Instance.GetDungeonStars(Singleton<DungeonFlow>.Instance.Dungeon);
			kills = 0;

			StartingLevels = new Dictionary<Archetype, float>();
			foreach(CombatTeamMember member in Singleton<DungeonFlow>.Instance.PlayerTeam.Members)
			{
				// For example, level 4 with 50 of 200 experience gives 5.25. Dictionary.Add throws
				// if the same Archetype appears twice.
				float startingLevel = member.Archetype.Level + 1 + (float)member.Archetype.Experience / (float)member.Archetype.GetExperienceToNextLevel(member.Archetype.Level);
				StartingLevels.Add(member.Archetype, startingLevel);
			}
		}
        else if(change.To == "ShowUI")
		{
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("GiveDungeonRewards");

            // Autoclose
            if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit || Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Catacombs)
            {
                StartCoroutine(DelayDeactivation());
            }
            else
            {
                Game.Instance.completionUI.gameObject.SetActive(true);
                Game.Instance.completionUI.Show(new List<string>() { "monster", "dungeon" });
            }
        }
		else if (change.To == "Inactive" && change.From != string.Empty)
		{
			Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		}
	}

    private IEnumerator DelayDeactivation()
    {
        // Waits for the toast display time plus half a second only when toasts are pending.
        // Otherwise "Deactivate" is sent synchronously, inside StartCoroutine.
        if (ToastNotifier.Instance && ToastNotifier.Instance.HasMessagesReadyToDisplay())
        {
            yield return new WaitForSeconds(ToastNotificationBase.DisplayTime + 0.5f);
        }

        GetComponent<StateMachine>().SendEvent("Deactivate");
    }
}
