/*
 * Runs the missions window. A StateMachine drives it, and an ActivationController shows the window
 * and the alert badge. Entering "Active" pulls missions from the player's session and rebuilds the
 * rows a frame later. Entering "Inactive" clears them and notifies onboarding. While no missions
 * remain, the empty message counts down to the next batch.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using TMPro;

public class MissionsUI : MonoBehaviour
{
    public GameObject ui;
    public GameObject missionContent;

    public VerticalLayoutGroup list;
    public Button closeButton;
    public TextMeshProUGUI rewardText;

    public GameObject noMissions;
    public GameObject alertBadge;

    ActivationController activation = new ActivationController();
    
    void Start()
    {
        closeButton.onClick.AddListener(() => { Close(); });

        // The window is shown only in the "Active" state, and the badge only while some active
        // mission is complete.
        activation.Add(ui, () => { return GetComponent<StateMachine>().CurrentState == "Active"; }, false);
        activation.Add(alertBadge, () => { return HasRewardToCollect(); }, false);
    }

    void Update()
    {
        activation.Update();

        if (noMissions.activeInHierarchy)
        {
            // The seconds become a TimeSpan shown with the "c" format, so 3725 seconds reads
            // "01:02:05".
            System.TimeSpan timeSpan = new System.TimeSpan(0, 0, Singleton<Session>.Instance.Player.SecondsToMoreMissions);
            noMissions.GetComponent<TextMeshProUGUI>().text = string.Format(Singleton<LocalisationManager>.Instance.GetLocalisedText("You have completed all your missions!\nYou will get new ones in {0:c}"), timeSpan);
        }
    }

    public void Close()
    {
        GetComponent<StateMachine>().SendEvent("Deactivate");
    }

    bool HasRewardToCollect()
    {
        foreach (Mission mission in Singleton<MissionManager>.Instance.ActiveMissions)
        {
            if (mission.Complete)
            {
                return true;
            }
        }

        return false;
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        if (change.To == "Active")
        {
            Session session = Singleton<Session>.Instance;

            // The list is built only after the pull's callback runs, so the rows reflect the
            // missions it returns.
            session.Player.PullMissions(() =>
                {
                    StartCoroutine(BuildUIAtEndOfFrame());
                });
        }
        else if (change.To == "Inactive")
        {
            Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("MissionWindowClosed");

            ClearMissionList();
        }
    }

    IEnumerator BuildUIAtEndOfFrame()
    {
        ClearMissionList();

        // Destroy takes effect only at the end of the frame, so waiting keeps the old rows out of
        // the new list.
        yield return new WaitForEndOfFrame();

        BuildMissionList();

        // With no active missions, the reward text is replaced by the countdown message.
        if (Singleton<MissionManager>.Instance.ActiveMissions.Count == 0)
        {
            rewardText.gameObject.SetActive(false);
            noMissions.SetActive(true);
        }
        else
        {
            rewardText.gameObject.SetActive(true);
            noMissions.SetActive(false);
        }

        Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("MissionWindowOpened");
    }

    public void ClearMissionList()
    {
        foreach (Transform t in list.transform)
        {
            Destroy(t.gameObject);
        }
    }

    public void BuildMissionList()
    {
        var missions = new System.Collections.Generic.List<Mission>(Singleton<MissionManager>.Instance.ActiveMissions);

        // Sorting on !Complete puts false, the complete missions, first. OrderBy keeps the
        // original order within each group.
        missions = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(missions, x => !x.Complete));

        int shown = 0;

        foreach (Mission m in missions)
        {
            // At most maxActiveMissions rows are built, even if more missions are active.
            if (shown >= Singleton<MissionManager>.Instance.maxActiveMissions)
            {
                break;
            }

            GameObject row = Instantiate(missionContent);
            row.transform.SetParent(list.transform, false);

            row.GetComponent<MissionButton>().Mission = m;

            shown++;
        }
    }
}
