/*
 * Renders one bounty entry in a list and runs its countdown. Initialise gives the entry its own
 * Bounty in Info. After that, the Set methods edit Info and raise per-part dirty flags, and Update
 * redraws each flagged part once per frame; initialisation also draws at once. SetActive switches
 * the entry into its running or finished state. While running, an attached RealtimeManager's
 * callback counts RemainingDuration down. At zero, the timer is swapped for a Collect button that
 * passes BountyId to the BountyManager. Update does nothing until Info is set.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class BountyButton : MonoBehaviour
{
    /// <summary>
    /// Upper clamp for SetNumberOfHeroesRequired, matching the one-to-three-hero layouts in
    /// UpdateHeroPortraits.
    /// </summary>
    private static int MaximumAllowedHeroes = 3;

    public TMPro.TextMeshProUGUI Title;
    public TMPro.TextMeshProUGUI Subtitle;
    public List<GameObject> Elements;
    public RectTransform HeroesRequiredLayout;
    public List<GameObject> HeroesRequired;
    public GameObject Rarity;
    public Image RewardImage;
    public TMPro.TextMeshProUGUI RewardAmount;
    public TMPro.TextMeshProUGUI TimeRemaining;
    public GameObject Alert;
    public Button CollectButton;
    public GameObject FillBar;
    public GameObject CompletedTick;
    public GameObject CompletedBar;

    /// <summary>
    /// SetDirty leaves this flag alone, so only the countdown callback queues a fill-bar redraw
    /// through Update.
    /// </summary>
    private bool BarFillIsDirty;
    /// <summary>
    /// Parts start dirty so that the first Update after Info exists draws everything; until then
    /// the flags stay pending.
    /// </summary>
    private bool ElementsAreDirty = true;
    private bool NumberOfHeroesIsDirty = true;
    private bool RarityIsDirty = true;
    private bool TitleIsDirty = true;
    private bool SubtitleIsDirty = true;
    private bool RewardAmountIsDirty = true;
    private bool DurationIsDirty = true;
    /// <summary>
    /// Holds the RealtimeManager added in SetActive. Once that component is destroyed at zero,
    /// Unity compares it equal to null, so a later running SetActive adds a fresh one.
    /// </summary>
    private RealtimeManager TimeManager;
    /// <summary>
    /// Seconds left, read by UpdateDuration and UpdateBarFill. SetActive and the countdown callback
    /// keep it at zero or above; SetDuration stores its argument unchanged.
    /// </summary>
    private long RemainingDuration;
    /// <summary>
    /// Chooses the subtitle source: false after either Initialise, true after SetActive.
    /// </summary>
    private bool IsActiveBounty;
    private Button SelfButton;

    public bool IsInitialised { get; private set; }
    /// <summary>
    /// Null while no Bounty is attached.
    /// </summary>
    public string BountyId { get { return Info != null ? Info.Id : null; } }
    public Bounty Info { get; private set; }

    #region Life Cycle Functions

    void Start()
    {
        IsInitialised = false;
    }

    /// <summary>
    /// Each flagged part is redrawn and its flag cleared, so several Set calls in one frame cost
    /// only one redraw per part.
    /// </summary>
    void Update()
    {
        if (Info == null)
            return;

        if (ElementsAreDirty)
        {
            UpdateElements();
            ElementsAreDirty = false;
        }

        if (RarityIsDirty)
        {
            UpdateRarity();
            RarityIsDirty = false;
        }

        if (NumberOfHeroesIsDirty)
        {
            UpdateHeroPortraits();
            NumberOfHeroesIsDirty = false;
        }

        if (TitleIsDirty)
        {
            UpdateTitle();
            TitleIsDirty = false;
        }

        if (RewardAmountIsDirty)
        {
            UpdateReward();
            RewardAmountIsDirty = false;
        }

        if (SubtitleIsDirty)
        {
            UpdateSubtitle();
            SubtitleIsDirty = false;
        }

        if (DurationIsDirty)
        {
            UpdateDuration();
            DurationIsDirty = false;
        }

        if (BarFillIsDirty)
        {
            UpdateBarFill();
            BarFillIsDirty = false;
        }
    }

    #endregion

    #region Bounty Updating

    /// <summary>
    /// Redraws every part immediately in a fixed order, including the fill bar, without touching
    /// the dirty flags.
    /// </summary>
    private void UpdateUI()
    {
        UpdateReward();
        UpdateTitle();
        UpdateRarity();
        UpdateHeroPortraits();
        UpdateSubtitle();
        UpdateElements();
        UpdateDuration();
        UpdateBarFill();
    }

    private void UpdateReward()
    {
        // The reward type's integer value indexes the small icon list in Globals.
        RewardImage.sprite = Singleton<Globals>.Instance.rewardSmallIcons[(int)Info.GuaranteedReward.basicReward.rewardType];
        RewardAmount.text = Info.GuaranteedReward.basicReward.baseAmountOffset.ToString();
    }

    private void UpdateTitle()
    {
        Title.text = Info.Title.Localise();
    }

    private void UpdateRarity()
    {
        Image rarityImage = Rarity.GetComponent<Image>();
        // Rarity is one-based while the icon list is zero-based, so rarity 3 picks index 2.
        // SetRarity keeps the value within 1 to 5.
        if (rarityImage)
            rarityImage.sprite = Singleton<Globals>.Instance.rewardRarityIcons[Info.Rarity - 1];
    }

    /// <summary>
    /// Every slot is enabled first so that previously hidden slots can return, then placed for the
    /// required count, then slots at or past the count are hidden. With a count of 2, slot 0 sits
    /// at (-76, 19), slot 1 at (76, -19), and slot 2 is hidden. A count that matches no case keeps
    /// the earlier positions.
    /// </summary>
    private void UpdateHeroPortraits()
    {
        for(int i = 0; i < HeroesRequired.Count; ++i)
            HeroesRequired[i].SetActive(true);

        switch (Info.NumberOfHeroesRequired)
        {
            case 1:
            {
                RectTransform rect = HeroesRequired[0].transform as RectTransform;
                rect.anchoredPosition = Vector2.zero;
            }
            break;
            case 2:
            {
                RectTransform rect = HeroesRequired[0].transform as RectTransform;
                rect.anchoredPosition = Vector2.zero;
                rect.anchoredPosition = new Vector2(-76, 19);

                RectTransform rect2 = HeroesRequired[1].transform as RectTransform;
                rect2.anchoredPosition = Vector2.zero;
                rect2.anchoredPosition = new Vector2(76, -19);
            }
            break;
            // Three heroes: slot 2 goes up-left, slot 1 is centred and slot 0 goes down-right.
            case 3:
            {
                RectTransform rect = HeroesRequired[2].transform as RectTransform;
                rect.anchoredPosition = Vector2.zero;
                rect.anchoredPosition = new Vector2(-76, 19);

                RectTransform rect2 = HeroesRequired[1].transform as RectTransform;
                rect2.anchoredPosition = Vector2.zero;

                RectTransform rect3 = HeroesRequired[0].transform as RectTransform;
                rect3.anchoredPosition = Vector2.zero;
                rect3.anchoredPosition = new Vector2(76, -19);
            }
            break;
        }

        for(int i = Info.NumberOfHeroesRequired; i < HeroesRequired.Count; ++i)
        {
            HeroesRequired[i].SetActive(false);
        }
    }

    private void UpdateSubtitle()
    {
        if (!IsActiveBounty)
        {
            // The plural key is used for counts above one; its localised text serves as the format
            // string, with the count as argument {0}.
            string text = string.Format((Info.NumberOfHeroesRequired > 1 ? "DAILY_LOGIN_BOUNTIES_HEROES_WANTED" : "DAILY_LOGIN_BOUNTIES_HERO_WANTED").Localise(), Info.NumberOfHeroesRequired);
            Subtitle.text = text;
        }
        else
        {
            // Active bounties show the loot-chance line that SetActive stores in Info.Subtitle.
            Subtitle.text = Info.Subtitle;
        }
    }

    /// <summary>
    /// Enables all slots, assigns icons for as many elements as both lists allow, then hides slots
    /// beyond the bounty's element count. Three elements on five slots shows slots 0 to 2; five
    /// elements on three slots fills all three.
    /// </summary>
    private void UpdateElements()
    {
        for(int i = 0; i < Elements.Count; ++i)
        {
            Elements[i].SetActive(true);
        }

        for(int i = 0; i < Info.Elements.Count && i < Elements.Count; ++i)
        {
            Sprite sprite = Singleton<CardManager>.Instance.GetElementIcon(Info.Elements[i]);
            Elements[i].GetComponent<Image>().sprite = sprite;
        }

        for(int i = Info.Elements.Count; i < Elements.Count; ++i)
        {
            Elements[i].SetActive(false);
        }
    }

    private void UpdateDuration()
    {
        // The remaining seconds are cast to int, and the "c" format gives [d.]hh:mm:ss, so 90061
        // seconds shows as 1.01:01:01.
        System.TimeSpan span = new System.TimeSpan(0, 0, (int)RemainingDuration);
        TimeRemaining.text = string.Format("{0:c}", span);
    }

    private void UpdateBarFill()
    {
        if (FillBar)
        {
            Image image = FillBar.GetComponent<Image>();
            if (image)
            {
                // The fill grows as time runs out: with 3600 total seconds and 900 left it is 1 -
                // 0.25 = 0.75, and at zero remaining it is full.
                image.fillAmount = 1.0f - (RemainingDuration / (float)Info.Duration.TimeInSeconds);
            }
        }
    }

    private void RegisterButton()
    {
        SelfButton = gameObject.GetComponent<Button>();
        if (SelfButton)
        {
            // Clearing listeners first stops repeated initialisation from stacking click handlers.
            SelfButton.onClick.RemoveAllListeners();
            SelfButton.onClick.AddListener(HandleClicked);
        }
    }

    #endregion
    #region Reset / Initialisation

    /// <summary>
    /// Used without a Bounty: reuses Info if one exists, otherwise creates one from the BountiesUI
    /// prefab. It then fills Info with fixed values and draws the entry with its alert shown.
    /// </summary>
    public void Initialise()
    {
        IsActiveBounty = false;
        IsInitialised = true;

        if (Info == null)
        {
            var prefab = Singleton<BountiesUI>.Instance.BountyPrefab;
            Info = GameObject.Instantiate<Bounty>(prefab.GetComponent<Bounty>());
            Info.transform.SetParent(transform);
        }

        Info.Title = "I NEED A TITLE!";
        Info.NumberOfHeroesRequired = 3;
        Info.Subtitle = "3 Heroes Wanted!";
        Info.Rarity = 3;
        Info.Elements = new List<Card.ECardElement>() { Card.ECardElement.Air, Card.ECardElement.Fire, Card.ECardElement.Spirit };
        Info.Duration.Timeframe = System.TimeSpan.FromDays(4.125);

        SetDirty();
        RegisterButton();

        Alert.SetActive(true);
        if (CompletedBar)
            CompletedBar.SetActive(false);
        if (CompletedTick)
            CompletedTick.SetActive(false);

        // The countdown starts from the full duration in seconds.
        RemainingDuration = Info.Duration.TimeInSeconds;

        // Parts are drawn immediately, and the flags raised by SetDirty redraw them again on the
        // next Update; the fill bar is not drawn here.
        UpdateReward();
        UpdateTitle();
        UpdateRarity();
        UpdateHeroPortraits();
        UpdateSubtitle();
        UpdateElements();
        UpdateDuration();
    }

    /// <summary>
    /// Attaches a copy of info made with Instantiate and parented under this entry, so later Set
    /// calls change the copy and not the caller's Bounty. With isButton false the entry is
    /// display-only: its own Button is disabled and the alert is hidden.
    /// </summary>
    public void Initialise(Bounty info, bool isButton = true)
    {
        IsActiveBounty = false;
        IsInitialised = true;

        if (info == null)
        {
            var prefab = Singleton<BountiesUI>.Instance.BountyPrefab;
            Info = GameObject.Instantiate<Bounty>(prefab.GetComponent<Bounty>());
            Info.transform.SetParent(transform);
        }
        else
        {
            Info = GameObject.Instantiate<Bounty>(info);
            Info.transform.SetParent(transform);
        }
        SetDirty();

        if (isButton)
        {
            RegisterButton();
        }
        else
        {
            Button button = GetComponent<Button>();
            if (button)
                button.enabled = false;

            Alert.SetActive(false);
        }

        // The Collect button stays hidden until SetActive or the countdown reports completion.
        if (CollectButton)
            CollectButton.gameObject.SetActive(false);

        if (CompletedBar)
            CompletedBar.SetActive(false);
        if (CompletedTick)
            CompletedTick.SetActive(false);

        RemainingDuration = Info.Duration.TimeInSeconds;

        UpdateReward();
        UpdateTitle();
        UpdateRarity();
        UpdateHeroPortraits();
        UpdateSubtitle();
        UpdateElements();
        UpdateDuration();
    }

    private void HandleClicked()
    {
        Singleton<BountiesUI>.Instance.OpenBountyPanel(Info);
    }

    /// <summary>
    /// Marks every part except the fill bar for redraw on the next Update.
    /// </summary>
    private void SetDirty()
    {
        ElementsAreDirty = true;
        NumberOfHeroesIsDirty = true;
        RarityIsDirty = true;
        TitleIsDirty = true;
        SubtitleIsDirty = true;
        RewardAmountIsDirty = true;
        DurationIsDirty = true;
    }

    public void SetTitle(string title)
    {
        Info.Title = title;
        TitleIsDirty = true;
    }

    public void SetElements(List<Card.ECardElement> elements)
    {
        Info.Elements = elements;
        ElementsAreDirty = true;
    }

    public void SetRarity(int rarity)
    {
        // Clamped because UpdateRarity indexes icons by rarity minus one; 0 becomes 1 and 9
        // becomes 5.
        Info.Rarity = Mathf.Clamp(rarity, 1, 5);
        RarityIsDirty = true;
    }

    public void SetNumberOfHeroesRequired(int count)
    {
        // Clamped to the range that UpdateHeroPortraits lays out; 0 becomes 1 and 7 becomes 3.
        Info.NumberOfHeroesRequired = Mathf.Clamp(count, 1, MaximumAllowedHeroes);
        NumberOfHeroesIsDirty = true;
    }

    public void SetSubtitle(string text)
    {
        Info.Subtitle = text;
        SubtitleIsDirty = true;
    }

    public void SetDuration(long time)
    {
        // Replaces the seconds left without clamping and without touching the countdown component.
        RemainingDuration = time;
        DurationIsDirty = true;
    }

    /// <summary>
    /// A remaining time of zero or less counts as complete and is stored as 0. Hero slots take
    /// icons for the archetypes given, up to the number of slots. Finished entries show the Collect
    /// button and the completed bar and tick. Running entries draw their fill and timer now and
    /// start the countdown. SetDirty at the end redraws everything, with the subtitle now taken
    /// from the loot-chance line.
    /// </summary>
    public void SetActive(List<string> archetypeIds, long remainingTime, int bonusLootPercentage)
    {
        IsActiveBounty = true;

        bool isComplete = remainingTime <= 0;
        if (isComplete)
            remainingTime = 0;

        RemainingDuration = remainingTime;
        // With 25 this yields the localised prefix followed by " 25%".
        Info.Subtitle = "DAILY_LOGIN_BOUNTIES_CHANCE_OF_LOOT".Localise() + " " + bonusLootPercentage + "%";

        for (int i = 0; i < archetypeIds.Count && i < HeroesRequired.Count; ++i)
        {
            Archetype archetype = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(archetypeIds[i]);
            Image image = HeroesRequired[i].GetComponent<Image>();
            if (image)
            {
                image.sprite = archetype.archetypeIcon;
            }
        }

        Alert.SetActive(false);
        CollectButton.gameObject.SetActive(isComplete);

        if (isComplete)
        {
            CollectButton.onClick.RemoveAllListeners();
            CollectButton.onClick.AddListener(HandleCollectClicked);
            TimeRemaining.gameObject.SetActive(false);

            if (CompletedBar)
                CompletedBar.SetActive(true);
            if (CompletedTick)
                CompletedTick.SetActive(true);
        }
        else
        {
            UpdateBarFill();
            UpdateDuration();

            // A running countdown keeps its RealtimeManager; only one is added.
            if (TimeManager == null)
            {
                TimeManager = gameObject.AddComponent<RealtimeManager>();
                TimeManager.Add(UpdateRemainingDuration);
            }
        }
        SetDirty();
    }

    /// <summary>
    /// Countdown callback from RealtimeManager: subtracts the elapsed seconds and queues timer and
    /// fill redraws. On reaching zero it enters the same finished state SetActive uses for a
    /// complete bounty. It also clears desaturation on a child UIDesaturate and removes the
    /// RealtimeManager so the callback stops.
    /// </summary>
    private void UpdateRemainingDuration(int elapsedSeconds)
    {
        RemainingDuration -= elapsedSeconds;
        DurationIsDirty = true;
        BarFillIsDirty = true;

        if (RemainingDuration <= 0)
        {
            // Clamped so that an overshoot, such as 3 seconds left minus 5 elapsed, shows 0 rather
            // than a negative time.
            RemainingDuration = 0;

            UIDesaturate desat = GetComponentInChildren<UIDesaturate>();
            if (desat)
                desat.SetDesaturation(0.0f);

            CollectButton.gameObject.SetActive(true);
            CollectButton.onClick.RemoveAllListeners();
            CollectButton.onClick.AddListener(HandleCollectClicked);
            TimeRemaining.gameObject.SetActive(false);

            if (CompletedBar)
                CompletedBar.SetActive(true);
            if (CompletedTick)
                CompletedTick.SetActive(true);

            UpdateBarFill();

            RealtimeManager realtime = gameObject.GetComponent<RealtimeManager>();
            if (realtime)
                GameObject.Destroy(realtime);

            SetDirty();
        }
    }

    #endregion
    #region Collecting

    private void HandleCollectClicked()
    {
        // The button is disabled before the request so that further taps cannot send it again.
        CollectButton.interactable = false;
        Singleton<BountyManager>.Instance.CollectBounty(BountyId);
    }

    #endregion
}
