/*
 * Runs the daily quests screen from a StateMachine on the same object. State changes arrive in
 * OnStateMachineStateChange: entering "Active" rebuilds the list, "ShowRewards" shows the rewards
 * panel, and the first move from "Active" to "Inactive" marks quests seen. Each frame, an
 * ActivationController shows or hides both panels from the current state and CanShow.
 * RefreshQuests orders today's easy quests with GetSortedQuests, creates one button per quest and
 * selects the first, which fills the rewards layout. The collect callback sends "ShowRewards",
 * rebuilds the list and reports the done/total count to FrontEnd.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

public class DailyQuestsUI : Singleton<DailyQuestsUI>
{
	public GameObject ui;
	public TextMeshProUGUI expiryText;
	public GameObject easyQuestsList;
	public GameObject hardQuestsList;
	public GameObject questButtonPrefab;
	public QuestRewardsReceivedUI rewardsReceived;
	public GameObject celebrateEffect;
	public Button backButton;
	public ScrollRect scrollRect;
	public VerticalLayoutGroup rewardsLayout;

	/// <summary>
	/// Set in Awake. Start's activation predicates and button listeners all read it, so it must be
	/// present before Start runs; without a StateMachine component they throw on use.
	/// </summary>
	private StateMachine _SM;
	public StateMachine SM { get { return _SM; } }

	/// <summary>
	/// Holds the buttons from the latest RefreshQuests, in sorted order. DailyQuestSelected walks
	/// this list to set the selection, and index 0 is the default selection.
	/// </summary>
	List<DailyQuestButton> dailyQuestButtons = new List<DailyQuestButton>();

	ActivationController activation = new ActivationController();

	/// <summary>
	/// Stays true until the screen first closes from "Active" or SeenRewardsSet is called. While it
	/// is true, RefreshQuests leaves incomplete quests unseen, and MarkAllQuestsAsSeen runs on
	/// close instead.
	/// </summary>
	bool firstTime = true;

	override protected void Awake()
	{
		base.Awake();

		_SM = GetComponent<StateMachine>();
	}

	void Start()
	{
		// The main panel shows only outside "Inactive" and while CanShow holds, so another open
		// screen hides it even while the state machine is active.
		activation.Add(ui, () => { return _SM.CurrentState != "Inactive" && CanShow(); }, false);
		// The rewards panel depends on the state alone: it shows in "ShowRewards" and is hidden in
		// every other state.
		activation.Add(rewardsReceived.gameObject, () => { return _SM.CurrentState == "ShowRewards"; }, false);

		// A Button on the root panel sends the same "Back" event as backButton; runtime listeners
		// are cleared before one is added.
		Button button = ui.GetComponent<Button>();
		if (button != null)
		{
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() => { _SM.SendEvent("Back"); });
		}

		if (backButton != null)
		{
			backButton.onClick.RemoveAllListeners();
			backButton.onClick.AddListener(() => { _SM.SendEvent("Back"); });
		}

		// Reports the completed/total count at startup; CollectRewards and NewRewardsSet push the
		// same pair later.
		int num_done = Singleton<DailyQuests>.Instance.GetNumCompletedQuests();
		int total = Singleton<DailyQuests>.Instance.GetTotalNumberOfQuests();

		Singleton<FrontEnd>.Instance.UpdateCompletedDailyQuests(num_done, total);
	}

	public bool CanShow()
	{
		// True only when every listed screen is closed or absent and the "CanShowQuestScreen"
		// onboarding step is done. The null checks let the shop, guild, bounties and guild war
		// screens be missing from the scene. When ShopUI is null, the Shop state is not read at
		// all.
		return !CardOpeningUI.IsActive() && 
			Singleton<FrontEnd>.Instance.dungeons.CurrentState == "Inactive" && 
			Singleton<TavernUI>.Instance.SM.CurrentState == "Inactive" &&
			Singleton<CardManagement>.Instance.SM.CurrentState == "Inactive" &&
			Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" &&
			!PitUI.IsActive() && 
			!PitEventUI.IsActive() &&
			Singleton<CatacombsUI>.Instance.SM.CurrentState == "Inactive" &&
			Singleton<EvolutionUI>.Instance.SM.CurrentState == "Inactive" &&
			!Singleton<GoldConversion>.Instance.IsOpen() &&
			(Singleton<ShopUI>.Instance == null || Singleton<Shop>.Instance.SM.CurrentState != "ShopOpen") &&
			Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanShowQuestScreen") &&
			(Singleton<GuildUI>.Instance == null || !Singleton<GuildUI>.Instance.IsActive()) &&
			(Singleton<BountiesUI>.Instance == null || Singleton<BountiesUI>.Instance.StateMachine.CurrentState == "Inactive") &&
			(Singleton<GuildWarUI>.Instance == null || !Singleton<GuildWarUI>.Instance.IsActive());
	}

	public void Activate()
	{
		_SM.SendEvent("Activate"); 
	}

	public bool IsActive()
	{
		return (_SM.CurrentState != "Inactive");
	}

	public void Deactivate()
	{
		_SM.SendEvent("Deactivate"); 
	}

	void Update()
	{		
		activation.Update();

		// The seconds are truncated to a whole int, for example 3725.9 becomes 3725, which prints
		// as 01:02:05. The TimeSpan fills the localised format: "DM_MORE_IN" once all quests are
		// completed, otherwise "DM_EXPIRE". This text updates every frame, even while the panel is
		// hidden.
		System.TimeSpan time = new System.TimeSpan(0, 0, (int)Singleton<DailyQuests>.Instance.secondsToNextDailyQuests);
		expiryText.text = string.Format(Singleton<DailyQuests>.Instance.AllQuestsCompleted() ? "DM_MORE_IN".Localise() : "DM_EXPIRE".Localise(), time);
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Re-evaluates the panels on the transition itself, so they switch in the same frame
		// rather than at the next Update.
		activation.Update();

		if (change.To == "Active")
		{
            RefreshQuests();
		}
		else if (change.To == "ShowRewards")
		{
			// The panel is generated from the "quest" key before the Clear call below empties that
			// key on ReceivedRewardsManager.
			rewardsReceived.GenerateUI("quest");
			
			GameObject effect = GameObject.Instantiate(celebrateEffect);
			// Passing false keeps the prefab's local transform under this object. Nothing here
			// removes the effect.
			effect.transform.SetParent(transform, false);

            Singleton<ReceivedRewardsManager>.Instance.Clear("quest");
		}
		else if (change.To == "Inactive" && change.From == "Active")
		{
			// Only the first close from "Active" marks every active daily quest seen. After that,
			// firstTime is false, so RefreshQuests marks quests seen as they are listed.
			if (firstTime)
			{
                MarkAllQuestsAsSeen();
			}
			firstTime = false;
		}
	}
    private void MarkAllQuestsAsSeen()
    {
        // Copies the easy list and then appends the hard list, so neither DailyQuests list is
        // changed.
        List<string> today_quests = new List<string>(Singleton<DailyQuests>.Instance.todayEasyQuests);
        today_quests.AddRange(Singleton<DailyQuests>.Instance.todayHardQuests);

        // Mark the quest as seen
        foreach (string quest_id in today_quests)
        {
            // Ids missing from ActiveQuests, whether collected or pending, are skipped. Only
            // unseen active quests get MarkAsSeen.
            int index = Singleton<QuestManager>.Instance.ActiveQuests.FindIndex(x => x.Id == quest_id);
            Quest active_quest = null;

            // Quest is not active, could be pending
            if (index > -1)
            {
                active_quest = Singleton<QuestManager>.Instance.ActiveQuests[index];
                if (!active_quest.Seen)
                {
                    active_quest.MarkAsSeen();
                }
            }
        }
    }
    private void AutoCompleteBonusLootQuests()
    {
        // Does nothing outside premium time. Only easy quests are checked, and each active quest
        // with the ActivateBonusLoot or ActivateDoubleLoot subcategory gets its matching handler.
        // This runs before sorting, so quest state changed here is reflected in the order.
        if (!Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled())
        {
            return;
        }

        foreach (string quest_id in Singleton<DailyQuests>.Instance.todayEasyQuests)
        {
            int index = Singleton<QuestManager>.Instance.ActiveQuests.FindIndex(x => x.Id == quest_id);
            Quest active_quest = null;

            if (index > -1)
            {
                active_quest = Singleton<QuestManager>.Instance.ActiveQuests[index];
                if (active_quest.questSubcategory.Equals(Quest.ESubcategory.ActivateBonusLoot))
                {
                    active_quest.OnBonusLootActivated();
                }
                else if (active_quest.questSubcategory.Equals(Quest.ESubcategory.ActivateDoubleLoot))
                {
                    active_quest.OnDoubleLootActivated();
                }
            }
        }
    }
    public LinkedList<Quest> GetSortedQuests()
    {
        // Groups quests as complete-but-uncollected, then incomplete, then collected, keeping
        // daily order within the first two groups. For example, with [q1 incomplete, q2 collected
        // and Complete, q3 complete uncollected]: q2 is appended, giving [q1, q2]; q3 is inserted
        // before q1, giving [q3, q1, q2].
        LinkedList<Quest> sorted_quests = new LinkedList<Quest>();
        foreach (string quest_id in Singleton<DailyQuests>.Instance.todayEasyQuests)
        {
            int index = Singleton<QuestManager>.Instance.ActiveQuests.FindIndex(x => x.Id == quest_id);
            Quest active_quest = null;

            // Quest is active
            if (index > -1)
            {
                active_quest = Singleton<QuestManager>.Instance.ActiveQuests[index];
            }
            // Quest is completed
            else if (Singleton<QuestManager>.Instance.CompletedQuests.Contains(quest_id))
            {
                // Collected quests are no longer in ActiveQuests, so their objects come from
                // DailyQuests.GetQuest.
                active_quest = Singleton<DailyQuests>.Instance.GetQuest(quest_id);
            }

            // An id found in neither list is logged and left out, so the result can hold fewer
            // quests than today's list.
            if (active_quest == null)
            {
                //Quest is in pending, should still be from previous day
                APPDebug.LogError("Quest with id " + quest_id + " not found on ActiveQuests or CompletedQuests");
                continue;
            }

            bool inserted = false;

            //Ordering logic
            bool qc = Singleton<QuestManager>.Instance.CompletedQuests.Contains(active_quest.Id);
            for (LinkedListNode<Quest> node = sorted_quests.First; node != null && !inserted; node = node.Next)
            {
                bool nc = Singleton<QuestManager>.Instance.CompletedQuests.Contains(node.Value.Id);
                // A complete, uncollected quest goes before the first node that is collected or
                // incomplete, which places it after earlier quests of its own kind.
                if (active_quest.Complete && !qc)
                {
                    //Active Completed
                    if (nc || !node.Value.Complete)
                    {
                        //Insert before uncompleted or collected
                        sorted_quests.AddBefore(node, active_quest);
                        inserted = true;
                    }
                }
                else if (!active_quest.Complete && nc)
                {
                    //Active Incompleted
                    //Is the node completed?
                    //Insert before complete
                    sorted_quests.AddBefore(node, active_quest);
                    inserted = true;
                }
            }

            // Anything not placed above is appended, including collected quests that are Complete.
            if (!inserted)
            {
                sorted_quests.AddLast(active_quest);
            }
        }

        return sorted_quests;
    }

	public void RefreshQuests()
	{
        AutoCompleteBonusLootQuests();

        // Destroy is deferred to the end of the frame, so the old buttons are still children while
        // the new ones are added.
        dailyQuestButtons.Clear();

		foreach (Transform childTransform in easyQuestsList.transform)
		{
			Destroy(childTransform.gameObject);
		}

        LinkedList<Quest> sorted_quests = GetSortedQuests();

        foreach (Quest active_quest in sorted_quests)
		{
            // Collected quests are set up and flagged seen directly. Active quests are marked seen
            // here only after the first close.
            if (Singleton<QuestManager>.Instance.CompletedQuests.Contains(active_quest.Id))
            {
                active_quest.Setup();
                active_quest.Seen = true;
            }
            else if (!firstTime && !active_quest.Seen)
            {
                active_quest.MarkAsSeen();
            }

            // Dynamically set the complete all objective
            if (active_quest.questSubcategory.Equals(Quest.ESubcategory.CompleteAll))
            {
                ObjectiveCompleteAllDailyQuests[] objectives = active_quest.GetComponents<ObjectiveCompleteAllDailyQuests>();
                foreach (ObjectiveCompleteAllDailyQuests obj in objectives)
                {
                    // The CompleteAll target is one fewer than GetTotalNumberOfQuests, for example
                    // 5 quests give a target of 4.
                    obj.quantity = Singleton<DailyQuests>.Instance.GetTotalNumberOfQuests() - 1;
                }
            }

			GameObject questButton = CreateDailyQuestButton(active_quest, easyQuestsList.transform);
			dailyQuestButtons.Add(questButton.GetComponent<DailyQuestButton>());
		}
        // With an empty list nothing is selected, and rewardsLayout keeps its previous children.
        if (dailyQuestButtons.Count > 0)
        {
            DailyQuestSelected(dailyQuestButtons[0]);
        }
        // 1.0 is the top of a ScrollRect, so the rebuilt list opens scrolled to the top.
        scrollRect.verticalNormalizedPosition = 1.0f;
    }

    private void DailyQuestSelected(DailyQuestButton button)
    {
        foreach (DailyQuestButton b in dailyQuestButtons)
        {
            // Exactly the given button is selected, and every other button is cleared.
            b.SetSelected(b.Equals(button));
        }

        foreach (Transform childTransform in rewardsLayout.transform)
        {
            Destroy(childTransform.gameObject);
        }

        // Rewards are looked up by subcategory, not by quest id, so quests that share a
        // subcategory show the same rewards.
        List<RewardContainer> rewards = Singleton<DailyQuests>.Instance.GetRewards(button.Quest.questSubcategory);
        foreach (var rewardContainer in rewards)
        {
            var rewardGO = rewardContainer.CreateRewardGO(true, false);
            if (rewardGO != null )
            {
                // SetParent with false keeps local values, so the zeroed local position carries
                // over under the layout.
                rewardGO.transform.localPosition = new Vector3(0, 0, 0);
                rewardGO.transform.SetParent(rewardsLayout.transform, false);
            }
        }
    }

    private GameObject CreateDailyQuestButton(Quest quest, Transform parent)
    {
        GameObject questButton = Instantiate(questButtonPrefab);
        // quest_copy refers to the same Quest object as quest.
        Quest quest_copy = quest;
        DailyQuestButton daily_quest_button = questButton.GetComponent<DailyQuestButton>();
        daily_quest_button.button.onClick.RemoveAllListeners();
        daily_quest_button.button.onClick.AddListener(() =>
        {
            DailyQuestSelected(daily_quest_button);
        });
        daily_quest_button.RewardCollected = Singleton<QuestManager>.Instance.CompletedQuests.Contains(quest.Id);
        daily_quest_button.Quest = quest;
        daily_quest_button.collectButton.onClick.AddListener(() => 
        {
            CollectRewards(quest_copy);
        });

        if (quest.Complete)
        {
            // The pulse depends only on Complete, so collected quests that are Complete pulse as
            // well.
            daily_quest_button.collectButton.gameObject.AddComponent<UIPulse>();
        }

        daily_quest_button.goButton.onClick.RemoveAllListeners();
        // The go listener was cleared just above. Go runs on the first ObjectiveBase only, and
        // with no objectives the button gets no listener.
        List<ObjectiveBase> objectives = new List<ObjectiveBase>(quest.GetComponents<ObjectiveBase>());
        if (objectives.Count > 0)
        {
            daily_quest_button.goButton.onClick.AddListener(() =>
            {
                objectives[0].Go();
            });
        }

        questButton.transform.SetParent(parent, false);

        return questButton;
    }

    private void CollectRewards(Quest quest)
    {
        // Fame is a fractional level, FameLevel + 1 + Fame / FameToNextLevel; for example, level 2
        // with 30 of 120 gives 3.25. The float casts avoid integer division, and a zero divisor
        // gives Infinity instead of throwing.
        float prev_fame = Singleton<Session>.Instance.Player.FameLevel + 1 + ((float)Singleton<Session>.Instance.Player.Fame / (float)Singleton<Session>.Instance.Player.FameToNextLevel);
        rewardsReceived.previousFame = prev_fame;
        // The callback sends "ShowRewards" before rebuilding the list, so the rewards panel is
        // generated first. It then reports the updated count to FrontEnd.
        quest.CollectRewards(() =>
        {
            _SM.SendEvent("ShowRewards");
            RefreshQuests();

            int num_done = Singleton<DailyQuests>.Instance.GetNumCompletedQuests();
            int total = Singleton<DailyQuests>.Instance.GetTotalNumberOfQuests();

            Singleton<FrontEnd>.Instance.UpdateCompletedDailyQuests(num_done, total);
        });
        // This is read as soon as CollectRewards returns, not inside the callback.
        float new_fame = Singleton<Session>.Instance.Player.FameLevel + 1 + ((float)Singleton<Session>.Instance.Player.Fame / (float)Singleton<Session>.Instance.Player.FameToNextLevel);
        rewardsReceived.newFame = new_fame;
    }

    public void NewRewardsSet()
	{
		// Restarts the unseen phase for a new quest set, so the next close marks everything seen.
		firstTime = true;

		int num_done = Singleton<DailyQuests>.Instance.GetNumCompletedQuests();
		int total = Singleton<DailyQuests>.Instance.GetTotalNumberOfQuests();

		Singleton<FrontEnd>.Instance.UpdateCompletedDailyQuests(num_done, total);
	}

	public void SeenRewardsSet()
	{
		// From now on, RefreshQuests marks incomplete quests seen as it lists them.
		firstTime = false;
	}
}
