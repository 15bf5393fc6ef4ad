/*
 * Runs a milestone rewards screen through a state machine on the same GameObject: Initialise
 * stores the milestone list, previous score and maximum, and ActivateUI sends "Activate". On
 * entering "Count", OnStateMachineStateChange builds and configures the MilestoneRewardsUI and
 * tweens its counter from PreviousScore to Score, and OnCompleteCount then picks
 * "DisplayReceivedRewards" or "Finished". "ReceivedRewards" hands out or reports rewards and shows
 * the received-rewards panel, "Finished" destroys that panel and "Inactive" destroys the main UI.
 * The score fields, Milestones and the UI object are shared by every step, so Initialise has to
 * run before activation.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Command = CommandManager.Command;

public class MilestoneRewardsController : MonoBehaviour
{
    public GameObject uiPrefab;
    public GameObject rewardsReceivedPrefab;

    public GameObject UI { get; set; }
    public GameObject RewardsReceivedUI { get; set; }

    /// <summary>
    /// Start point of the count animation, set by Initialise and moved up to Score by
    /// OnCompleteCount, so NewMilestones is empty again after each count.
    /// </summary>
    public int PreviousScore { get; private set; }

    public int MaxScore { get; set; }

    public List<MilestoneReward> Milestones { get; private set; }
    
    /// <summary>
    /// One-shot callback: Deactivate invokes it once and then clears it, and Awake resets it to
    /// null.
    /// </summary>
    public System.Action OnDeactivate { get; set; }

    private int score = 0;
    /// <summary>
    /// When true, IncrementScore gives each milestone's rewards as the score reaches it; when
    /// false, every reached milestone is given at once on entering "ReceivedRewards".
    /// </summary>
    public bool giveRewardsAutomatically;
    public string rewardCategory;

    /// <summary>
    /// Set by ActivateUI and read only when deciding whether the bank button is shown.
    /// </summary>
    private bool AllowBanking { get; set; }
    
    public int Score
    {
        get { return  score; }
        set
        {
            score = value;
        }
    }

    void Awake()
    {
        OnDeactivate = null;
    }
    
    /// <summary>
    /// Returns the bar fill from 0 to 1 as (milestones reached + fraction of the way to the next
    /// one) / milestone count; with milestones 10, 20, 30 and counting 15 it is (1 +
    /// (15-10)/(20-10)) / 3 = 0.5, with counting 5 it is (0 + 5/10) / 3, and at 30 or more it is
    /// 3/3 = 1.
    /// </summary>
    public float GetProgress(float counting)
    {
        float previousMilestoneCompletion =
            Milestones.FindAll(x => x.score <= counting).Count;

        // What is the completion of the currently worked on milestone? None once all are reached.
        float counterToNextMilestone = previousMilestoneCompletion == Milestones.Count ? 0.0f :
            (counting - GetPreviousMilestoneScore((int) counting)) /
            (float) (GetNextMilestoneScore((int) counting) - GetPreviousMilestoneScore((int) counting));

        return (previousMilestoneCompletion + counterToNextMilestone) / Milestones.Count;
    }

    /// <summary>
    /// Steps the score one point at a time so that the exact-equality lookup sees every milestone
    /// passed; going from 8 by 3 hits 10 and gives the 10 milestone. Zero or negative s changes
    /// nothing, and with duplicate scores Find gives only the first match.
    /// </summary>
    public void IncrementScore(int s)
    {
        for (int i = 0; i < s; ++i)
        {
            ++Score;

            if (giveRewardsAutomatically)
            {
                MilestoneReward reward = Milestones.Find(x => x.score == score);
                if (reward != null)
                {
                    reward.GiveRewards(rewardCategory);
                }
            }
        }
    }

    /// <summary>
    /// Milestones with PreviousScore &lt; score &lt;= Score, the ones crossed by the current count;
    /// it is only meaningful before OnCompleteCount overwrites PreviousScore.
    /// </summary>
    List<MilestoneReward> NewMilestones
    {
        get { return Milestones.FindAll(x => x.score > PreviousScore && x.score <= Score); }
    }

    /// <summary>
    /// Highest milestone score at or below s, or 0 when none is; that 0 serves as the start of the
    /// first segment in GetProgress.
    /// </summary>
    int GetPreviousMilestoneScore(int s)
    {
        MilestoneReward closestMilestone = null;

        foreach (MilestoneReward m in Milestones)
        {
            if (m.score <= s)
            {
                if (closestMilestone == null || m.score > closestMilestone.score)
                {
                    closestMilestone = m;
                }
            }
        }

        return closestMilestone == null ? 0 : closestMilestone.score;
    }

    /// <summary>
    /// Lowest milestone score above s, or 0 when none is; GetProgress avoids that 0 case by not
    /// calling this once all milestones are reached.
    /// </summary>
    int GetNextMilestoneScore(int s)
    {
        MilestoneReward closestMilestone = null;

        foreach (MilestoneReward m in Milestones)
        {
            if (m.score > s)
            {
                if (closestMilestone == null || m.score < closestMilestone.score)
                {
                    closestMilestone = m;
                }
            }
        }

        return closestMilestone == null ? 0 : closestMilestone.score;
    }

    public int PreviousMilestoneScore
    {
        get { return GetPreviousMilestoneScore(score); }
    }

    /// <summary>
    /// Lowest milestone above the current score, falling back to the highest milestone once the
    /// score has passed all of them; it is null only for an empty list.
    /// </summary>
    public MilestoneReward CurrentMilestone
    {
        get
        {
            MilestoneReward closestMilestone = null;
            MilestoneReward highestMilestone = null;

            foreach (MilestoneReward m in Milestones)
            {
                if (m.score > score)
                {
                    if (closestMilestone == null || m.score < closestMilestone.score)
                    {
                        closestMilestone = m;
                    }
                }

                if (highestMilestone == null || highestMilestone.score < m.score)
                {
                    highestMilestone = m;
                }
            }

            // Return the highest milestone if we've got to the end of the list.
            if (closestMilestone == null)
            {
                return highestMilestone;
            }

            return closestMilestone;
        }
    }

    /// <summary>
    /// Counts milestones up to and including CurrentMilestone, so the one being worked on is
    /// counted: milestones 10, 20, 30 with score 15 give current 20 and a result of 2.
    /// </summary>
    public int CompletedMilestones
    {
        get
        {
            List<MilestoneReward> found = Milestones.FindAll(x => x.score <= CurrentMilestone.score);
            return found.Count;
        }
    }

    /// <summary>
    /// Picks a parent canvas in this order: the FrontEnd canvas, then the Game main canvas, then
    /// any canvas in the scene, and logs an error when none is found.
    /// </summary>
    GameObject InstantiateUI(GameObject prefab)
    {
        Canvas c = null;
        if (Singleton<FrontEnd>.Instance)
        {
            c = Singleton<FrontEnd>.Instance.FrontEndCanvas;
        }
        else if (Game.Instance)
        {
            c = Game.Instance.MainCanvas;
        }
        else
        {
            c = FindObjectOfType<Canvas>();
        }

        if (c == null)
            APPDebug.LogError("Couldn't find canvas to put rewards ui into");

        GameObject p = Instantiate(prefab);
        // Passing false keeps the prefab's local layout values relative to the new canvas instead
        // of preserving its world position.
        p.transform.SetParent(c.transform, false);
        return p;
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        if (change.To == "Count")
        {
            // Entering "Count" creates a fresh UI and copies the shared milestone list and scores
            // into it before its Start runs.
            UI = InstantiateUI(uiPrefab);
            
            UI.GetComponent<MilestoneRewardsUI>().bankRewards.onClick.AddListener(() => { BankRewards(); });
            UI.GetComponent<MilestoneRewardsUI>().Controller = this;
            UI.GetComponent<MilestoneRewardsUI>().Milestones = Milestones;
            UI.GetComponent<MilestoneRewardsUI>().Score = Score;
            UI.GetComponent<MilestoneRewardsUI>().MaxScore = MaxScore;
            // The counter begins at the old score so the bar first shows the progress from before
            // this round.
            UI.GetComponent<MilestoneRewardsUI>().CountingScore = PreviousScore;

            // The mode is chosen by which game component sits on this GameObject; for the title,
            // Pit prefers the player's own event over the current one and leaves the title
            // unchanged when neither exists.
            if (GetComponent<Pit>() != null)
            {
                UI.GetComponent<MilestoneRewardsUI>().GameMode = MilestoneRewardsUI.Mode.Pit;

                PitEvent e = null;
                if (Singleton<Pit>.Instance.PlayerEvent != null)
                {
                    e = Singleton<Pit>.Instance.PlayerEvent;
                }
                else if (Singleton<Pit>.Instance.CurrentEvent != null)
                {
                    e = Singleton<Pit>.Instance.CurrentEvent;
                }

                if (e != null)
                {
                    UI.GetComponent<MilestoneRewardsUI>().title.text =
                        string.Format("Arena - {0}".Localise("ARENA_REWARDS_TITLE"), e.eventName.Localise());
                }
            }
            else if (GetComponent<Catacombs>() != null)
            {
                UI.GetComponent<MilestoneRewardsUI>().GameMode = MilestoneRewardsUI.Mode.Catacombs;
                UI.GetComponent<MilestoneRewardsUI>().title.text =
                    string.Format("Gauntlet - {0}".Localise("GAUNTLET_REWARDS_TITLE"), Singleton<Catacombs>.Instance.CurrentLevel.name.Localise());
            }

            // The bank button is shown only when rewards are not automatic, the maximum has not
            // been reached, banking was allowed and at least one milestone is already reached.
            if (giveRewardsAutomatically || MaxScore == Score)
            {
                UI.GetComponent<MilestoneRewardsUI>().bankRewards.gameObject.SetActive(false);
            }
            else if (AllowBanking == false)
            {
                UI.GetComponent<MilestoneRewardsUI>().bankRewards.gameObject.SetActive(false);
            }
            else if (Milestones.Find(x => x.score <= Score) == null)
            {
                UI.GetComponent<MilestoneRewardsUI>().bankRewards.gameObject.SetActive(false);
            }
            else
            {
                UI.GetComponent<MilestoneRewardsUI>().bankRewards.gameObject.SetActive(true);
            }

            UI.GetComponent<MilestoneRewardsUI>().continueButton.onClick.AddListener(() => { Deactivate(); });
            UI.GetComponent<MilestoneRewardsUI>().backButton.onClick.AddListener(() => { Deactivate(); });
            UI.GetComponent<MilestoneRewardsUI>().dimmerButton.onClick.AddListener(() => { Deactivate(); });

            // iTween calls OnUpdateCount each frame with the value and OnCompleteCount at the end,
            // both found by method name, so renaming either breaks the count; when nothing
            // changed, the tween is skipped and completion runs straight away.
            if(PreviousScore != Score)
                iTween.ValueTo(gameObject, iTween.Hash("from", (float) PreviousScore, "to", (float) Score, "time", 1f,
                    "onupdatetarget", gameObject,
                    "onupdate", "OnUpdateCount", "oncompletetarget", gameObject, "oncomplete", "OnCompleteCount", "easetype",
                    iTween.EaseType.linear)
                );
            else
                OnCompleteCount();
        }
        else if (change.To == "ReceivedRewards")
        {
            bool hasFragments = false;
            // Every milestone at or below the final score, whether or not it was already given
            // during counting.
            List<MilestoneReward> rewards = Milestones.FindAll(x => x.score <= score);
            
            // Non-automatic mode pays out all reached milestones here and then zeroes the UI
            // counts, so the bar empties once the rewards are banked.
            if (!giveRewardsAutomatically)
            {
                Singleton<ReceivedRewardsManager>.Instance.Clear();

                foreach (MilestoneReward m in rewards)
                {
                    m.GiveRewards(rewardCategory);

                    if (m.ContainsFragments())
                    {
                        hasFragments = true;
                    }
                }

                UI.GetComponent<MilestoneRewardsUI>().CountingScore = 0;
                UI.GetComponent<MilestoneRewardsUI>().Score = 0;
            }
            else
            {
                // In automatic mode the rewards were already given in IncrementScore; only the
                // last reached entry in list order is checked for fragments.
                if (rewards.Count > 0)
                {
                    MilestoneReward r = rewards[rewards.Count - 1];
                    if (r.ContainsFragments())
                    {
                        hasFragments = true;
                    }
                }
            }

            UI.GetComponent<MilestoneRewardsUI>().bankRewards.gameObject.SetActive(false);

            // The received panel appears only when the manager holds rewards for this category;
            // otherwise the machine moves straight to "Finished".
            if (Singleton<ReceivedRewardsManager>.Instance.HasRewards(rewardCategory))
            {
                if (GetComponent<Catacombs>() != null)
                {
                    Analytics.OnCatacombsRewards(rewardCategory);
                }
                else if (GetComponent<Pit>() != null)
                {
                    Analytics.OnPitRewards(rewardCategory);
                }

                RewardsReceivedUI = InstantiateUI(rewardsReceivedPrefab);
                // Reparented to the FrontEnd canvas whichever canvas InstantiateUI chose.
                RewardsReceivedUI.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
                RewardsReceivedUI.GetComponent<RewardsReceivedUI>().GenerateUI(rewardCategory);
                // The category is cleared after GenerateUI has read it, so the same rewards are
                // not listed again.
                Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);

                if (hasFragments)
                {
                    Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("FragmentsIntro1");
                }
                                
                // Dismissing in Catacombs also closes this screen, sends the catacombs UI back and
                // resets the level to -1 before choosing level 0.
                if (GetComponent<Catacombs>() != null)
                {
                    RewardsReceivedUI.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() =>
                    {
                        GetComponent<StateMachine>().SendEvent("Finished");
                        GetComponent<StateMachine>().SendEvent("Deactivate");
                        Singleton<CatacombsUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
                        GetComponent<Catacombs>().Level = -1;
                        GetComponent<Catacombs>().ChooseLevel(0, true);
                    });
                }
                else
                {
                    RewardsReceivedUI.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() =>
                    {
                        GetComponent<StateMachine>().SendEvent("Finished");
                    });
                }
            }
            else
            {
                GetComponent<StateMachine>().SendEvent("Finished");
            }
        }
        else if (change.To == "Finished")
        {
            // "Finished" only tears down the received-rewards panel; the main UI lives until
            // "Inactive".
            if (RewardsReceivedUI != null)
            {
                Destroy(RewardsReceivedUI.gameObject);
                RewardsReceivedUI = null;
            }
        }
        else if (change.To == "Inactive" && change.From != string.Empty)
        {
            if (UI != null)
            {
                Destroy(UI);
            }
        }
    }

    public bool IsActive()
    {
        return GetComponent<StateMachine>().CurrentState != "Inactive";
    }

    /// <summary>
    /// The state machine is told to deactivate before the callback runs, and the callback is
    /// cleared so it fires once per registration.
    /// </summary>
    public void Deactivate()
    {
        GetComponent<StateMachine>().SendEvent("Deactivate");
        
        if (OnDeactivate != null)
        {
            OnDeactivate();
            OnDeactivate = null;
        }
    }
    
    /// <summary>
    /// "Finished" is sent before "Deactivate" so the received panel is destroyed before the screen
    /// goes inactive.
    /// </summary>
    public void CloseUI()
    {
        GetComponent<StateMachine>().SendEvent("Finished");
        GetComponent<StateMachine>().SendEvent("Deactivate");
    }

    /// <summary>
    /// Must run before ActivateUI, because the "Count" state reads Milestones, PreviousScore and
    /// MaxScore; the list is kept by reference and later shared with the UI. clear_rewards drops
    /// pending rewards for this category.
    /// </summary>
    public void Initialise(List<MilestoneReward> milestones, int previous_score, int max_score, bool clear_rewards = true)
    {
        PreviousScore = previous_score;
        MaxScore = max_score;
        Milestones = milestones;

        if (clear_rewards)
        {
            Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);
        }
    }

    public void ActivateUI(bool allow_banking)
    {
        AllowBanking = allow_banking;
        GetComponent<StateMachine>().SendEvent("Activate");
    }

    /// <summary>
    /// iTween update callback; each write clamps the value and refreshes the milestone rows.
    /// </summary>
    void OnUpdateCount(float f)
    {
        UI.GetComponent<MilestoneRewardsUI>().CountingScore = f;
    }

    /// <summary>
    /// Goes to the rewards display when automatic rewards were crossed in this count or the maximum
    /// is reached, otherwise finishes; NewMilestones is read before PreviousScore is moved up to
    /// Score.
    /// </summary>
    void OnCompleteCount()
    {
        if ((NewMilestones.Count > 0 && giveRewardsAutomatically) || Score == MaxScore)
        {
            GetComponent<StateMachine>().SendEvent("DisplayReceivedRewards");
        }
        else
        {
            GetComponent<StateMachine>().SendEvent("Finished");
        }

        UI.GetComponent<MilestoneRewardsUI>().CountingScore = Score;
        PreviousScore = Score;
    }
    
    /// <summary>
    /// Acts only in Catacombs: after confirmation it logs analytics, shows the connecting overlay,
    /// informs quests using the attempt level and DungeonIndex - 1, and queues a "catacombs_reset"
    /// command. The response moves to "DisplayReceivedRewards" and re-pulls catacombs data, popping
    /// the overlay when that finishes.
    /// </summary>
    public void BankRewards()
    {
        if (GetComponent<Catacombs>() != null)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(
                "Are you sure you want to collect your rewards? Your progress in the Gauntlet will be reset".Localise("GAUNTLET_COLLECT_WARNING"),
                false,
                new List<MessageBox.ButtonData>
                {
                    new MessageBox.ButtonDataAction("FE_YES".Localise(), o =>
                    {
                        Analytics.OnCatacombsCollectRewards();
                        // Paired with the Pop inside the Pull callback below.
                        Singleton<ConnectingUI>.Instance.Push();
                        Singleton<QuestManager>.Instance.OnCollectCatacombsReward(Singleton<Catacombs>.Instance.CurrentAttempt.level,
                            Singleton<Catacombs>.Instance.DungeonIndex - 1);

                        Command command = new Command();
                        command.cmd = "catacombs_reset";
                        CommandManager.Packet packet = new CommandManager.Packet();
                        packet.commands.Add(command);
                        packet.validate = response =>
                        {
                            GetComponent<StateMachine>().SendEvent("DisplayReceivedRewards");
                            APPDebug.Log(APPDebug.Category.CMD, "Server  response: " + response);

                            Singleton<Catacombs>.Instance.Pull(() =>
                            {
                                Singleton<ConnectingUI>.Instance.Pop();
                            });

                            return true;
                        };

                        Singleton<CommandManager>.Instance.AddPacket(packet);
                    }, MessageBox.ButtonData.ButtonType.Generic),
                    new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
                });
        }
    }
}
