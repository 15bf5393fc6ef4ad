/*
 * Runs the quest and achievement window. A StateMachine on the same object holds the current
 * screen. An ActivationController shows or hides each panel from predicates on that state, and
 * OnStateMachineStateChange rebuilds the panel contents on each transition. Buttons built during
 * those rebuilds call SelectQuest or CollectRewards, which send events such as "Details",
 * "ShowRewards" and "Refresh" back into the state machine. Update polls every frame: it keeps
 * panel visibility current, fades in quest details, locks exit while a forced collection is
 * pending, and refreshes the window when it reappears after being blocked by another screen.
 */
using Onboarding;
using System.Linq;
using UnityEngine;

public class QuestUI : Singleton<QuestUI>
{
    public GameObject ui;

    public TMPro.TextMeshProUGUI windowTitle;
    public QuestRewardsReceivedUI rewardsReceivedUI;

    public GameObject questList;
    public GameObject questListContainer;
    public GameObject achievementsList;

    public GameObject questDetails;
    public Transform objectiveList;

    public TMPro.TextMeshProUGUI title;
    public TMPro.TextMeshProUGUI loreText;
    public UnityEngine.UI.Image icon;
    public TMPro.TextMeshProUGUI description;
    public TMPro.TextMeshProUGUI partyRequirement;
    public Transform rewardsList;
    public TMPro.TextMeshProUGUI rewardText;
    public GameObject rewardTextContainer;
    public UnityEngine.UI.Button backButton;
    public RewardCollection rewardCollection;

    public GameObject objectiveButton;
    public GameObject questButton;
    public RectTransform questListScroll;
    public UnityEngine.UI.Scrollbar questScrollBar;
    public RectTransform objectiveListScrollRect;
    public UnityEngine.UI.Scrollbar objectiveScrollBar;

    public GameObject AchievementTab;
    public GameObject AchievementRewardAlert;
    public GameObject QuestsTab;
    public GameObject QuestRewardAlert;

    public GameObject achievementDetails;
    public TMPro.TextMeshProUGUI AchievementTitle;
    public TMPro.TextMeshProUGUI AchievementDesc;
    public TMPro.TextMeshProUGUI AchievementProgress;
    public TMPro.TextMeshProUGUI AchievementReward;
    public UnityEngine.UI.Image AchievementRewardIcon;
    public GameObject achievementButtonPrefab;
    public UnityEngine.UI.Button AchievementCollectButton;
    public UnityEngine.UI.Button AchievementGoButton;

    public GameObject CelebrateEffect;

    public TMPro.TextMeshProUGUI chapterProgressText;
    public TMPro.TextMeshProUGUI chapterTitle;
    public UnityEngine.UI.Image chapterProgress;
    public GameObject chapterRewardsPrefab;
    public UnityEngine.UI.Image chestImage;
    public GameObject chapterProgressContainer;

    /// <summary>
    /// Awake overwrites this with the StateMachine found on this GameObject, so any Inspector value
    /// is replaced and that component must be present.
    /// </summary>
    public StateMachine SM;
    public UnityEngine.UI.Button dimmerButton;

    /// <summary>
    /// May be null. Update checks for it before desaturating the back button.
    /// </summary>
    private UIDesaturate backDesat;
    /// <summary>
    /// After Awake this is never null, because Awake adds a CanvasGroup when questDetails has none;
    /// the details fade in Update relies on that.
    /// </summary>
    private CanvasGroup questDetailsCanvas;

    /// <summary>
    /// The selected quest, set by SelectQuest and read by the QuestDetails and AchievementDetails
    /// branches. It is cleared when leaving QuestDetails for QuestList and when going Inactive.
    /// </summary>
    private Quest Quest { get; set; }

    protected override bool Persistent
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Records whether the achievement list was the last list shown. A later Activate or Refresh
    /// uses it to switch back to that list.
    /// </summary>
    private bool showingAchievements { get; set; }

    protected override void Awake()
    {
        base.Awake();
        Quest = null;
        SM = GetComponent<StateMachine>();
        // The back button may lack a UIDesaturate; the result is null-checked in Update.
        this.backDesat = this.backButton.GetComponent<UIDesaturate>();
        questDetailsCanvas = questDetails.GetComponent<CanvasGroup>();
        if (questDetailsCanvas == null)
        {
            questDetailsCanvas = questDetails.gameObject.AddComponent<CanvasGroup>();
        }
    }

    /// <summary>
    /// Pairs each panel with a predicate. The predicates are evaluated by activation.Update(),
    /// which runs every frame and again at the start of every state change.
    /// </summary>
    private ActivationController activation = new ActivationController();
    /// <summary>
    /// True while the state machine is in an open state but the root ui object is inactive, meaning
    /// another screen is blocking the window.
    /// </summary>
    private bool hidden { get; set; }

    /// <summary>
    /// A request to open the window, consumed in Update once CanShow allows it. It is cleared even
    /// when the window was already open.
    /// </summary>
    public bool WantsToOpen { get; set; }
    /// <summary>
    /// A snapshot of the chapter progress taken when a quest reward is collected. It becomes the
    /// start value of the progress tween when leaving ShowRewards.
    /// </summary>
    private float ChapterProgress { get; set; }

    private void Start()
    {
        // The root ui is hidden in Inactive and ChapterIntro and whenever CanShow fails. That last
        // case is the "hidden while open" condition Update tracks.
        activation.Add(ui, new System.Func<bool>(() =>
        {
            bool currentStateOk = SM.CurrentState != "Inactive" && SM.CurrentState != "ChapterIntro";
            return  currentStateOk && CanShow();
        }), false);
        activation.Add(questList, new System.Func<bool>(() =>
        {
            return SM.CurrentState == "QuestList" || SM.CurrentState == "ShowRewards";
        }), false);
        activation.Add(questListContainer, new System.Func<bool>(() =>
        {
            return SM.CurrentState == "QuestList" || SM.CurrentState == "ShowRewards";
        }), false);
        // Each tab switches to the other view, so the quests tab shows only on the achievement
        // list and the achievement tab only on the quest list.
        activation.Add(QuestsTab, new System.Func<bool>(() =>
        {
            return SM.CurrentState == "AchievementList";
        }), false);
        activation.Add(questDetails, new System.Func<bool>(() =>
        {
            return SM.CurrentState == "QuestDetails";
        }), false);
        activation.Add(achievementsList, new System.Func<bool>(() =>
        {
            return SM.CurrentState == "AchievementList";
        }), false);
        activation.Add(AchievementTab, new System.Func<bool>(() =>
        {
            // The achievement tab also needs the unlock onboarding step and at least one active
            // achievement.
            return (SM.CurrentState == "QuestList" || SM.CurrentState == "ShowRewards") && HasAchievementQuests();
        }), false);
        activation.Add(achievementDetails, new System.Func<bool>(() =>
        {
            return SM.CurrentState == "AchievementDetails";
        }), false);
        // These alert badges sit on the opposite tab and flag a collectable reward in the list
        // that is not being shown.
        activation.Add(QuestRewardAlert, new System.Func<bool>(() =>
        {
            return SM.CurrentState == "AchievementList" && HasQuestRewardToCollect();
        }), false);
        activation.Add(AchievementRewardAlert, new System.Func<bool>(() =>
        {
            return SM.CurrentState == "QuestList" && HasAchievementRewardToCollect();
        }), false);
        activation.Add(rewardsReceivedUI.gameObject, new System.Func<bool>(() =>
        {
            return SM.CurrentState == "ShowRewards" || SM.CurrentState == "ShowAchievementRewards";
        }), false);
        // CollectRewards sets rewardText. Its container stays hidden while the text is empty.
        activation.Add(rewardTextContainer, new System.Func<bool>(() =>
        {
            return rewardText.text != string.Empty;
        }), false);
        this.ChapterProgress = 0;
    }

    /// <summary>
    /// Returns false as soon as any listed screen is open, is in a non-Inactive state, or is
    /// reported active, or when the onboarding step is not done. ShopUI blocks whenever an instance
    /// exists at all.
    /// </summary>
    public bool CanShow()
    {
        if (CardOpeningUI.IsActive())
            return false;
        if (Singleton<FrontEnd>.Instance.dungeons.CurrentState != "Inactive")
            return false;
        var tavern = Singleton<TavernUI>.Instance;
        if (tavern.SM.CurrentState != "Inactive")
            return false;
        var cardManager = Singleton<CardManagement>.Instance;
        if (cardManager.SM.CurrentState != "Inactive")
            return false;
        if (Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
            return false;
        if (PitUI.IsActive())
            return false;
        if (PitEventUI.IsActive())
            return false;
        if (CatacombsUI.Instance.SM.CurrentState != "Inactive")
            return false;
        if (EvolutionUI.Instance.SM.CurrentState != "Inactive")
            return false;
        if (GoldConversion.Instance.IsOpen())
            return false;
        if (ShopUI.Instance != null)
            return false;
        if (!OnboardingManager.Instance.HasCompleted("CanShowQuestScreen"))
            return false;
        if (GuildUI.Instance != null && GuildUI.Instance.IsActive())
            return false;
        if (BountiesUI.Instance != null && BountiesUI.Instance.StateMachine.CurrentState != "Inactive")
            return false;
        return true;
    }

    /// <summary>
    /// True for any complete active quest, whatever its kind; the checks below narrow this to one
    /// kind each.
    /// </summary>
    private bool HasRewardToCollect()
    {
        foreach (Quest quest in QuestManager.Instance.ActiveQuests)
        {
            if (quest.Complete)
            {
                return true;
            }
        }
        return false;
    }

    public bool HasQuestRewardToCollect()
    {
        foreach (Quest quest in QuestManager.Instance.ActiveQuests)
        {
            if (quest.Complete && quest.IsRegularQuest())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only applies after the ForceQuestCollection onboarding step. Update uses it to disable
    /// leaving the quest list while such a quest waits.
    /// </summary>
    public bool ShouldForceCollection()
    {
        if (OnboardingManager.Instance.HasCompleted("ForceQuestCollection"))
        {
            foreach (Quest quest in QuestManager.Instance.ActiveQuests)
            {
                if (quest.Complete && quest.ForceCollection)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private bool HasAchievementRewardToCollect()
    {
        foreach (Quest quest in QuestManager.Instance.ActiveQuests)
        {
            if (quest.Complete && quest.IsAchievement())
            {
                return true;
            }
        }
        return false;
    }

    public bool HasDailyQuestRewardToCollect()
    {
        foreach (Quest quest in QuestManager.Instance.ActiveQuests)
        {
            if (quest.Complete && quest.IsDailyQuest())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The achievement tab stays unavailable until the player has completed the unlock step, even
    /// if achievements are active.
    /// </summary>
    private bool HasAchievementQuests()
    {
        if (Session.Instance.Player.HasCompletedOnboardingStep(QuestManager.Instance.unlockAchievementTabOnboardingStep))
        {
            foreach (Quest quest in QuestManager.Instance.ActiveQuests)
            {
                if (quest.IsAchievement())
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Called every frame, so visibility, exit locking, pulses and scrollbars follow changes made
    /// anywhere else without explicit notification.
    /// </summary>
    private void Update()
    {
        activation.Update();
        if (SM.CurrentState == "QuestDetails")
        {
            // Lerp with t = deltaTime × 20 approaches the target exponentially. At 60 fps t ≈
            // 0.33, so the alpha goes 0 → 0.33 → 0.56 and reaches about 0.91 after six frames.
            // Mathf.Lerp clamps t, so a frame of 0.05 s or longer snaps straight to the target.
            float value = rewardCollection.isReadyToDisplay ? 1 : 0;
            questDetailsCanvas.alpha = Mathf.Lerp(questDetailsCanvas.alpha, value, Time.deltaTime * 20);
        }
        // Exit is locked only while a forced collection is pending and the quest list is showing.
        // From QuestDetails or ShowRewards the player can still leave.
        bool letPlayerExitWindow = !ShouldForceCollection() || SM.CurrentState != "QuestList";
        if (dimmerButton)
        {
            dimmerButton.interactable = letPlayerExitWindow;
        }
        backButton.interactable = letPlayerExitWindow;
        if (this.backDesat)
        {
            // Fully desaturates the back button while it is locked and restores it otherwise.
            float deso = letPlayerExitWindow ? 0 : 1;
            this.backDesat.SetDesaturation(deso);
        }

        var questButtons = this.questList.GetComponentsInChildren<QuestButton>();
        foreach (var questButton in questButtons)
        {
            // The GetComponent check stops a second UIPulse from being added to the same button on
            // later frames. The Quest test uses Unity's object truthiness.
            if (questButton.Quest && questButton.Quest.Complete &&
                questButton.button.GetComponent<UIPulse>() == null)
            {
                questButton.button.gameObject.AddComponent<UIPulse>();
            }
        }

        // Detects the frame on which the window becomes visible again after another screen stopped
        // blocking it.
        bool wasHidden = this.hidden;
        if (SM.CurrentState != "Inactive" && this.ui.activeSelf == false)
        {
            this.hidden = true;
        }
        else
        {
            this.hidden = false;
        }
        if (wasHidden && !this.hidden)
        {
            // If the selected quest completed while the window was hidden, "Back" leaves the
            // details view first, then "Refresh" rebuilds the list so the now-complete quest shows
            // as collectable.
            if (this.Quest && this.Quest.Complete)
            {
                this.SM.SendEvent("Back");
                this.SM.SendEvent("Refresh");
            }
            else
            {
                this.SM.SendEvent("Refresh");
            }
        }

        if (WantsToOpen && CanShow())
        {
            // Only sent from Inactive; a request made while already open just clears the flag.
            if (SM.CurrentState == "Inactive")
            {
                SM.SendEvent("Activate");
            }
            WantsToOpen = false;
        }

        // A scrollbar shows only when the content's preferred height exceeds its viewport. For
        // example, a 900-unit list in a 600-unit viewport shows the bar; a 500-unit list hides it.
        float rewardSpaceUsed = UnityEngine.UI.LayoutUtility.GetPreferredHeight(questList.transform as RectTransform);
        this.questScrollBar.gameObject.SetActive(rewardSpaceUsed > this.questListScroll.rect.height);
        float objectiveSpaceUsed = UnityEngine.UI.LayoutUtility.GetPreferredHeight(objectiveList.transform as RectTransform);
        this.objectiveScrollBar.gameObject.SetActive(objectiveSpaceUsed > this.objectiveListScrollRect.rect.height);
    }

    /// <summary>
    /// Used as the iTween onupdate callback when leaving ShowRewards. The percentage is truncated:
    /// f = 0.456 displays 45. Reaching 1 or more opens the chapter reward popup.
    /// </summary>
    private void SetChapterProgress(float f)
    {
        chapterProgress.fillAmount = f;
        chapterProgressText.text = string.Format("QS_CHAPTER_PROGRESS".Localise(), (int)(f * 100));
        if (f >= 1)
        {
            ShowChapterRewards();
        }
    }

    /// <summary>
    /// Handles every transition in three steps: one onboarding event, a rebuild chosen by the
    /// destination state, and then, after Activate or Refresh, a possible switch back to the
    /// achievement list.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();
        // The else-if chain sends at most one onboarding event. ShowRewards → QuestList sends
        // CloseQuestRewards, because the first test fails when the source is not Inactive.
        if (change.To == "QuestList" && change.From == "Inactive")
        {
            OnboardingManager.Instance.SendEvent("QuestScreen");
        }
        else if (change.To == "QuestDetails")
        {
            OnboardingManager.Instance.SendEvent("QuestDetails");
        }
        else if (change.To == "ShowRewards")
        {
            OnboardingManager.Instance.SendEvent("QuestRewards");
        }
        else if (change.From == "ShowRewards")
        {
            OnboardingManager.Instance.SendEvent("CloseQuestRewards");
        }


        // Captured before the QuestList branch resets the flag, so the final block can still see
        // that achievements were showing.
        bool wasShowingAchievements = this.showingAchievements;
        if (change.To == "QuestList")
        {
            if (change.From == "Inactive")
            {
                Analytics.OnNavAction("quests", "main_area", "enter");
                SetChapterUIElements();
            }
            this.windowTitle.text = "QS_TITLE".Localise();
            this.loreText.text = "QS_INFO".Localise();
            this.showingAchievements = false;
            // The list is rebuilt only on entry from Inactive or ShowRewards, or on a Refresh.
            // Returning from QuestDetails keeps the existing buttons.
            if (change.From == "Inactive" || change.From == "ShowRewards" || change.EventTrigger == "Refresh")
            {
                foreach (Transform child in questList.transform)
                {
                    Destroy(child.gameObject);
                }
                int questsToBack = 0;
                foreach (Quest quest in QuestManager.Instance.ActiveQuests)
                {
                    if (!quest.IsRegularQuest())
                    {
                        continue;
                    }
                    var button = Instantiate(this.questButton);
                    button.transform.SetParent(questList.transform, false);
                    // A per-iteration copy gives each button's lambda its own quest.
                    Quest quest_copy = quest;
                    button.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => SelectQuest(quest_copy));
                    button.GetComponent<QuestButton>().Quest = quest;
                    // The collect listener snapshots chapter progress before collecting, so the
                    // tween after ShowRewards starts from the value before this reward.
                    button.GetComponent<QuestButton>().button.onClick.AddListener(() => { ChapterProgress = QuestManager.Instance.CurrentChapterProgress; CollectRewards(quest_copy); });
                    if (quest.Complete)
                    {
                        // Complete quests are moved to the front in their original order. For A
                        // (incomplete), B (complete) and C (complete), the result is B at 0, C at
                        // 1, then A.
                        button.transform.SetSiblingIndex(questsToBack++);
                    }
                }
                if (change.From == "ShowRewards")
                {
                    // Tweens the bar over one second from the snapshot to the current progress. A
                    // current value of 0 tweens to 1 instead: from 0.8 it runs to 1, and
                    // SetChapterProgress then opens the chapter rewards.
                    iTween.ValueTo(this.gameObject, iTween.Hash("from", ChapterProgress, "to", QuestManager.Instance.CurrentChapterProgress == 0 ? 1 : QuestManager.Instance.CurrentChapterProgress, "time", 1, "delay", 0,
                    "onupdate", "SetChapterProgress",
                    "onupdatetarget", this.gameObject, "easetype", iTween.EaseType.linear));
                }
            }
            else if (change.From == "QuestDetails")
            {
                // Leaving details clears its reward and objective rows and the selection; the
                // quest list is not rebuilt.
                foreach (Transform child in this.rewardsList)
                {
                    Destroy(child.gameObject);
                }
                foreach (Transform child in this.objectiveList)
                {
                    Destroy(child.gameObject);
                }
                this.Quest = null;
            }
        }
        else if (change.To == "AchievementDetails")
        {
            // Totals progress and quantity across all objectives, so 3/5 and 2/10 display "5/15".
            // Nothing below is filled in when the quest has no objectives.
            this.AchievementTitle.text = this.Quest.LocalisedQuestName;
            var objectives = this.Quest.GetComponents<ObjectiveBase>();
            if (objectives.Length > 0)
            {
                int progress = 0;
                int quantity = 0;
                foreach (ObjectiveBase objective in objectives)
                {
                    progress += objective.Progress;
                    quantity += objective.quantity;
                }
                // The description comes from the quest's own text formatted with the total
                // quantity if set, else from the first objective's override text, else from its
                // Description.
                if (this.Quest.description != string.Empty)
                {
                    this.AchievementDesc.text = string.Format(this.Quest.description.Localise(), quantity);
                }
                else if (objectives[0].OverrideDescription != string.Empty)
                {
                    this.AchievementDesc.text = objectives[0].OverrideDescription.Localise();
                }
                else
                {
                    this.AchievementDesc.text = objectives[0].Description;
                }
                this.AchievementProgress.text = string.Format("{0}/{1}", progress, quantity);
                Reward reward = this.Quest.GetComponent<Reward>();
                if (reward)
                {
                    AchievementReward.text = reward.GetReward().ToString();
                    // The reward sprite is chosen by indexing rewardUISprites with the reward
                    // type's enum value.
                    AchievementRewardIcon.sprite = Singleton<Globals>.Instance.rewardUISprites[(int)reward.rewardType];
                }
                // The Collect and Go buttons persist across visits, so RemoveAllListeners stops
                // handlers from stacking. The Collect lambda reads the Quest property when
                // clicked.
                if (this.Quest.Complete)
                {
                    this.AchievementCollectButton.gameObject.SetActive(true);
                    this.AchievementGoButton.gameObject.SetActive(false);
                    this.AchievementCollectButton.onClick.RemoveAllListeners();
                    this.AchievementCollectButton.onClick.AddListener(() => CollectRewards(Quest));
                }
                else
                {
                    this.AchievementCollectButton.gameObject.SetActive(false);
                    this.AchievementGoButton.gameObject.SetActive(true);
                    this.AchievementGoButton.onClick.RemoveAllListeners();
                    this.AchievementGoButton.onClick.AddListener(() => objectives[0].Go());
                }
            }
        }
        else if (change.To == "AchievementList")
        {
            // Rebuilds the achievement list from scratch on every entry.
            this.showingAchievements = true;
            this.windowTitle.text = "Achievements".Localise("QS_ACHIEVEMENTS");
            this.loreText.text = "Completing Achievements is a great way to earn GEMS which can be used in the store to improve your Hero's equipment.".Localise("QS_ACHIEVEMENT_INFO");
            foreach (Transform child in achievementsList.transform)
            {
                Destroy(child.gameObject);
            }
            int questsToBack = 0;
            foreach (Quest quest in QuestManager.Instance.ActiveQuests)
            {
                if (!quest.IsAchievement())
                {
                    continue;
                }
                // Achievements whose Id is already among the completed quests are left out.
                if (QuestManager.Instance.CompletedQuests.Contains(quest.Id))
                {
                    continue;
                }
                var button = Instantiate(this.achievementButtonPrefab);
                button.transform.SetParent(achievementsList.transform, false);
                Quest quest_copy = quest;
                // A complete achievement collects directly from either its row or its collect
                // button. An incomplete one opens details and hides its collect button.
                if (quest.Complete)
                {
                    button.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => CollectRewards(quest_copy));
                    button.GetComponent<AchievementButton>().collectButton.onClick.AddListener(() => CollectRewards(quest_copy));
                }
                else
                {
                    button.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => SelectQuest(quest_copy));
                    button.GetComponent<AchievementButton>().collectButton.gameObject.SetActive(false);
                }
                button.GetComponent<AchievementButton>().Quest = quest;
                if (quest.Complete)
                {
                    button.transform.SetSiblingIndex(questsToBack++);
                }
            }
        }
        else if (change.To == "ShowRewards")
        {
            // Builds the popup from the "quest" received-rewards bucket, then clears that bucket
            // so those rewards are not listed again.
            this.rewardsReceivedUI.title.text = "QS_QUEST_COMPLETE".Localise();
            rewardsReceivedUI.GenerateUI("quest");
            var effect = Instantiate(CelebrateEffect);
            effect.transform.SetParent(this.transform, false);
            ReceivedRewardsManager.Instance.Clear("quest");
        }
        else if (change.To == "QuestDetails")
        {
            // Starts details transparent. Update fades it in once rewardCollection reports it is
            // ready to display.
            this.questDetailsCanvas.alpha = 0;
            foreach (Transform child in this.rewardsList)
            {
                Destroy(child.gameObject);
            }
            foreach (Transform child in this.objectiveList)
            {
                Destroy(child.gameObject);
            }
            this.title.text = this.Quest.LocalisedQuestName;

            var sprite = this.Quest.Icon;
            if (sprite)
            {
                this.icon.sprite = sprite;
            }

            this.description.text = this.Quest.description.Localise();
            foreach (ObjectiveBase objective in this.Quest.GetComponents<ObjectiveBase>())
            {
                var button = Instantiate(this.objectiveButton);
                button.transform.SetParent(this.objectiveList, false);
                ObjectiveBase objective_copy = objective;
                // Only unfinished objectives get a click handler, which calls Go on them.
                if (objective.Progress < objective.quantity)
                {
                    button.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => SelectObjective(objective_copy));
                }
                button.GetComponent<ObjectiveButton>().Objective = objective;
            }
            this.partyRequirement.text = this.Quest.GetPartyRequirementDesc();

            // Rewards are merged for display: entries of the same reward type are summed. Two
            // rewards of one type returning 50 and 25 become a single entry of 75. Crafting
            // materials are summed per material instead.
            var representativeRewards = new System.Collections.Generic.Dictionary<Reward.RewardType, int>();
            var representativeCardRewards = new System.Collections.Generic.Dictionary<PreviewableCardReward, int>();
            var representativeFeederCardRewards = new System.Collections.Generic.Dictionary<PreviewableFeederCardReward, int>();
            var representativeMaterialRewards = new System.Collections.Generic.Dictionary<CraftingMaterial, int>();
            foreach (Reward reward in this.Quest.GetComponents<Reward>())
            {
                if (reward.rewardType == Reward.RewardType.CraftingMaterial)
                {
                    if (representativeMaterialRewards.ContainsKey(reward.craftingMaterial))
                    {
                        representativeMaterialRewards[reward.craftingMaterial] += reward.GetReward();
                    }
                    else
                    {
                        representativeMaterialRewards.Add(reward.craftingMaterial, reward.GetReward());
                    }
                }
                else if (representativeRewards.ContainsKey(reward.rewardType))
                {
                    representativeRewards[reward.rewardType] += reward.GetReward();
                }
                else
                {
                    representativeRewards.Add(reward.rewardType, reward.GetReward());
                }
            }
            foreach (PreviewableCardReward cardReward in this.Quest.GetComponents<PreviewableCardReward>())
            {
                if (representativeCardRewards.ContainsKey(cardReward))
                {
                    representativeCardRewards[cardReward] += cardReward.quantity;
                }
                else
                {
                    representativeCardRewards.Add(cardReward, cardReward.quantity);
                }
            }
            foreach (PreviewableFeederCardReward cardReward in this.Quest.GetComponents<PreviewableFeederCardReward>())
            {
                if (representativeFeederCardRewards.ContainsKey(cardReward))
                {
                    representativeFeederCardRewards[cardReward] += cardReward.quantity;
                }
                else
                {
                    representativeFeederCardRewards.Add(cardReward, cardReward.quantity);
                }
            }

            // A CraftingMaterialReward marked dontShowIndividualMaterials is passed whole.
            // Otherwise each material in its drop rates is added with a count of -1, but only if
            // that material has no summed amount already.
            var allReps = new System.Collections.Generic.List<CraftingMaterialReward>();
            foreach (var rep in this.Quest.GetComponents<CraftingMaterialReward>())
            {
                if (rep.dontShowIndividualMaterials)
                {
                    allReps.Add(rep);
                }
                else
                {
                    foreach (var dr in rep.dropRates)
                    {
                        if (!representativeMaterialRewards.ContainsKey(dr.reward))
                        {
                            representativeMaterialRewards.Add(dr.reward, -1);
                        }
                    }
                }
            }
            this.rewardCollection.Initialise(
                representativeRewards,
                representativeCardRewards,
                null,
                null,
                representativeFeederCardRewards,
                representativeMaterialRewards,
                null,
                this.Quest.GetComponents<PreviewableCraftingMaterialReward>().ToList(),
                allReps,
                null,
                false,
                true,
                false);
        }
        else if (change.To == "Inactive")
        {
            // Going inactive clears rewards, objectives, the selection and the quest buttons, then
            // tells onboarding the screen closed.
            this.rewardCollection.Clear();
            foreach (Transform child in this.rewardsList)
            {
                Destroy(child.gameObject);
            }
            foreach (Transform child in this.objectiveList)
            {
                Destroy(child.gameObject);
            }
            this.Quest = null;

            foreach (Transform child in questList.transform)
            {
                GameObject.Destroy(child.gameObject);
            }
            OnboardingManager.Instance.SendEvent("CloseQuestScreen");
        }

        // After Activate or Refresh, a window that was showing achievements switches back to the
        // achievement list, unless a regular quest reward is waiting; then the quest list stays.
        if (change.EventTrigger == "Activate" || change.EventTrigger == "Refresh")
        {
            bool hasQuestReward = false;
            bool hasAchievementReward = false;
            foreach (var quest in QuestManager.Instance.ActiveQuests)
            {
                if (quest.Complete)
                {
                    if (quest.IsAchievement())
                    {
                        hasAchievementReward = true;
                    }
                    else if (quest.IsRegularQuest())
                    {
                        hasQuestReward = true;
                    }
                }
            }
            if (hasQuestReward)
            {
                wasShowingAchievements = false;
            }
            if (wasShowingAchievements && this.SM.CurrentState != "AchievementList")
            {
                this.SM.SendEvent("ToggleAchievements");
            }
        }
    }

    /// <summary>
    /// Quest is set before "Details" is sent, so the handler for the resulting state can read it.
    /// </summary>
    private void SelectQuest(Quest q)
    {
        this.Quest = q;
        q.MarkAsSeen();
        SM.SendEvent("Details");
    }

    /// <summary>
    /// Does nothing for incomplete quests. rewardText drives whether rewardTextContainer is shown.
    /// </summary>
    private void CollectRewards(Quest q)
    {
        if (q.Complete)
        {
            if (q.rewardCollectTag != string.Empty)
            {
                rewardText.text = q.rewardCollectTag.Localise();
            }
            else
            {
                rewardText.text = string.Empty;
            }
            // Achievements are collected in place. A celebration effect is placed at the matching
            // button's position, keeping the effect's own z, and then "Refresh" rebuilds the
            // lists.
            if (q.IsAchievement())
            {
                q.CollectRewards(null);
                ReceivedRewardsManager.Instance.Clear("quest");
                foreach (Transform child in this.achievementsList.transform)
                {
                    var button = child.GetComponent<AchievementButton>();
                    if (button && button.Quest.Id == q.Id)
                    {
                        var effect = Instantiate(this.CelebrateEffect);
                        effect.transform.SetParent(this.transform, false);
                        var effectPos = button.transform.position;
                        var pos = effect.transform.position;
                        effectPos.z = pos.z;
                        effect.transform.position = effectPos;
                    }
                }
                SM.SendEvent("Refresh");
            }
            else if (q.IsRegularQuest())
            {
                // Fame is taken as one continuous value: FameLevel + 1 + Fame / FameToNextLevel,
                // with the float cast keeping the fraction. Level 4, 30 fame and 120 to next gives
                // 5.25.
                float previousFame = Session.Instance.Player.FameLevel + 1 + (float)Session.Instance.Player.Fame / Session.Instance.Player.FameToNextLevel;
                this.rewardsReceivedUI.previousFame = previousFame;

                // Collecting between the two fame readings lets the rewards popup show the change
                // from previousFame to newFame.
                q.CollectRewards(null);

                previousFame = Session.Instance.Player.FameLevel + 1 + (float)Session.Instance.Player.Fame / Session.Instance.Player.FameToNextLevel;
                this.rewardsReceivedUI.newFame = previousFame;
                SM.SendEvent("ShowRewards");
            }
        }
    }

    private void SelectObjective(ObjectiveBase o)
    {
        o.Go();
    }

    /// <summary>
    /// Submits the chapter number as a stat and gathers the "chapter" received rewards. If there
    /// are none, it stops.
    /// </summary>
    public void ShowChapterRewards()
    {
        KongregateAPI.GetAPI().Stats.Submit("Chapter", QuestManager.Instance.CurrentChapterNumber);
        
        var representativeRewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(new System.Collections.Generic.List<string>() { "chapter" });
        var representativeCardRewards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(new System.Collections.Generic.List<string>() { "chapter" });
        var representativeFeederCardRewards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(new System.Collections.Generic.List<string>() { "chapter" });
        var representativeMaterialRewards = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(new System.Collections.Generic.List<string>() { "chapter" });
        if (representativeRewards.Count == 0 && representativeCardRewards.Count == 0 && representativeFeederCardRewards.Count == 0 && representativeMaterialRewards.Count == 0)
        {
            return;
        }
        // The popup is parented to the FrontEnd canvas, not this window, and registered there as
        // the active rewards UI.
        var go = Instantiate(chapterRewardsPrefab);
        go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
        var collection = go.GetComponentInChildren<RewardCollection>();
        Singleton<FrontEnd>.Instance.activeRewardsReceivedUI = go;
        collection.Clear();

        // The slot order differs from the QuestDetails call: feeder cards go in the third slot and
        // cards in the seventh.
        collection.Initialise(representativeRewards, null, representativeFeederCardRewards, null, null, representativeMaterialRewards, representativeCardRewards, null, null, null, true, true, true);
        collection.Layout();
        // The reveal reuses the timing and audio settings of this window's rewardsReceivedUI.
        collection.Reveal(rewardsReceivedUI.RewardAppearTime, rewardsReceivedUI.PerRewardDelay, rewardsReceivedUI.RewardAudio, collection.transform, () => { }, 0);
        // Clearing the "chapter" bucket stops the same rewards from being gathered again.
        Singleton<ReceivedRewardsManager>.Instance.Clear("chapter");
        // Dismissing the popup refreshes the chapter header, plays the new current chapter's intro
        // if there is one, and destroys the popup.
        go.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() => 
        {
            SetChapterUIElements();
            if (QuestManager.Instance.CurrentChapter)
                QuestManager.Instance.CurrentChapter.ShowIntro();
            Destroy(go);
        });
    }

    /// <summary>
    /// With no current chapter, the title shows a "coming soon" text and the progress bar container
    /// is hidden.
    /// </summary>
    void SetChapterUIElements()
    {
        if (QuestManager.Instance.CurrentChapter != null)
        {
            chapterTitle.gameObject.SetActive(true);
            this.chapterProgressContainer.SetActive(true);
            chapterProgress.fillAmount = QuestManager.Instance.CurrentChapterProgress;
            chapterTitle.text = QuestManager.Instance.CurrentChapter.chapterName.Localise();
            chapterProgressText.text = string.Format("QS_CHAPTER_PROGRESS".Localise(), (int)(QuestManager.Instance.CurrentChapterProgress * 100));
        }
        else
        {
            chapterTitle.gameObject.SetActive(true);
            chapterTitle.text = "CHAPTER_NAME_COMING_SOON".Localise();
            this.chapterProgressContainer.SetActive(false);
        }
    }

}
