/*
 * Drives a card details panel by copying a Card's rarity, level, experience, evolution, perk
 * chance, info items and max value into the referenced UI widgets. With tween set, Refresh runs an
 * iTween counter named "experience" whose updates feed OnUpdateExperience, which steps the cached
 * level and experience and redraws through UpdateExperienceWidgets; OnCompleteExperience then
 * snaps the cache to the card's stored values. The tween starts from whatever cachedLevel and
 * cachedExperience hold, which a plain Refresh or a finished tween sets to the card's values. Mode
 * selects label wording and the before-and-after formats.
 */
using AdvancedInspector;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;

[Serializable]
public class CardDetailsSharedElements
{
    [Inspect]
    public CardButton cardButton;

    public TextMeshProUGUI maxValueText;
    public TextMeshProUGUI perkChanceText;

	[Inspect]
	public TextMeshProUGUI rarityText;
	[Inspect]
	public Image rarityImage;
	[Inspect]
	public TextMeshProUGUI levelText;
    [Inspect]
	public TextMeshProUGUI experienceText;
	[Inspect]
	public Image experienceImage;
	public Image levelImage;
	[Inspect]
	public Transform infoContainer;
	[Inspect]
    public float CardEffectDisplayTime;
	[Inspect]
	public ParticleSystem experienceParticles;
	[Inspect]
	public TextMeshProUGUI evolutionLevel;
    public TextMeshProUGUI maxValueLabel;

	public GameObject CardPrefabPosition;

	private List<Card.InfoItem> CardEffectInfos = new List<Card.InfoItem>();
    private int CurrCardEffectInfo;
    private float CardEffectInfoTimer;
    /// <summary>
    /// Displayed zero-based level index and experience within that level; during a tween they lag
    /// the card and are reset from Card.Level and Card.Experience afterwards.
    /// </summary>
    private int cachedLevel;
    private int cachedExperience;
	/// <summary>
	/// Last cumulative value reported by the experience tween, used to turn each report into an
	/// increment.
	/// </summary>
	private int totalCountingExperience;
    /// <summary>
    /// Displayed main value: the start point of the "mainvalue" tween, set to the buffed value on a
    /// plain Refresh.
    /// </summary>
    private int cardValue;
    private CanvasGroup mainCanvas;

	public Card Card { get; set; }

	/// <summary>
	/// Chooses label wording and whether level, evolution, perk chance and max value appear as a
	/// before-and-after pair.
	/// </summary>
	public Mode mode = Mode.CardManagement;

	public enum Mode
	{
		CardManagement,
		CardPackOpening,
		EvolutionResult,
		Upgrade,
		MaxedOut,
	}

	/// <summary>
	/// Tween callback with the running total since the tween began. Reports of 30 then 55 add 30
	/// and then 25, so cachedExperience 80 with a requirement of 100 becomes 110, then 10 at the
	/// next level.
	/// </summary>
	private void OnUpdateExperience(object o)
	{
		int experience = System.Convert.ToInt32(o);
	    cachedExperience += experience - this.totalCountingExperience;
	    this.totalCountingExperience = experience;

	    int previousLevel = this.cachedLevel;

	    // At most one level is gained per call and never past the last index; any excess stays in
	    // cachedExperience and is consumed on later updates.
	    if (this.cachedLevel < CardManager.Instance.GetTotalLevels(Card.CardRarity) -1 && this.cachedExperience >= this.Card.GetExperienceToNextLevel(this.cachedLevel))
	    {
	        this.cachedExperience -= this.Card.GetExperienceToNextLevel(this.cachedLevel);
	        this.cachedLevel++;
	    }
        else if (this.cachedExperience < 0)
        {
            // A negative delta pushes experience below zero, so the previous level's requirement
            // is borrowed. For example, level 3 at -20 with a level-2 requirement of 50 becomes
            // level 2 at 30.
            this.cachedExperience += this.Card.GetExperienceToNextLevel(this.cachedLevel - 1);
            this.cachedLevel--;
        }

        // Buff cards skip this. For other cards, the value at the new level is tweened under its
        // own name so the experience counter keeps running.
        if (previousLevel != this.cachedLevel && Card.CardType != Card.ECardType.Buff)
        {
            int defaultValue = 0, buffed_value = 0;
            bool isGoldCard = false;
            Card.GetValue(cachedLevel, ref defaultValue, ref buffed_value, ref isGoldCard);
            iTween.ValueTo(cardButton.gameObject, iTween.Hash("name", "mainvalue", "from", cardValue, "to", buffed_value, "time", Globals.Instance.uiTweenTime, "onupdate", (Action<object>)(another_o => cardValue = System.Convert.ToInt32(another_o)), "oncomplete", (Action<object>)(another_o => cardValue = buffed_value), "easetype", iTween.EaseType.linear));
        }

        UpdateExperienceWidgets();
	}

	/// <summary>
	/// Called when the experience tween ends and replaces the stepped values with the card's own,
	/// so rounding or missed steps leave no drift.
	/// </summary>
	private void OnCompleteExperience()
	{
		this.cachedExperience = Card.Experience;
        this.cachedLevel = Card.Level;
	    this.totalCountingExperience = 0;

		UpdateExperienceWidgets();

		this.experienceParticles.Stop();

	}

	private void UpdateExperienceWidgets()
	{
        // Evolution resets the level, so the text shows the total level count going to 1 and the
        // bar empties.
        if (mode == Mode.EvolutionResult)
        {
            levelText.text = string.Format("{0} <sprite=6> {1}", CardManager.Instance.GetTotalLevels(Card.CardRarity), 1);
            levelImage.fillAmount = 0.0f;
        }
        else
        {
            levelText.text = string.Format("{0} / {1}", this.cachedLevel + 1, CardManager.Instance.GetTotalLevels(Card.CardRarity));
            // A bar over level indices: with 10 levels, index 4 shows "5 / 10" and a fill of 4/9.
            levelImage.fillAmount = ((float)(this.cachedLevel)) / (CardManager.Instance.GetTotalLevels(Card.CardRarity) - 1);
        }

        // The last level index has no next requirement, so the text is replaced by the localised
        // maxed label with a full bar.
        if (this.cachedLevel < CardManager.Instance.GetTotalLevels(Card.CardRarity)-1)
        {
            this.experienceText.text = string.Format("{0} / {1}", this.cachedExperience, Card.GetExperienceToNextLevel(this.cachedLevel));
            this.experienceImage.fillAmount = ((float)this.cachedExperience) / Card.GetExperienceToNextLevel(this.cachedLevel);
        }
        else
        {
            this.experienceText.text = string.Format("MAXED!".Localise("CM_MAXED"));
            this.experienceImage.fillAmount = 1f;
        }
    }

    /// <summary>
    /// Redraws every widget from Card and does nothing when Card is null; tween animates only the
    /// experience display.
    /// </summary>
    public void Refresh(bool tween = false)
	{
        if (Card == null)
            return;

        if (cardButton == null) {
            // A card button is created once from the global prefab and parented without keeping
            // world position, so it takes the layout of CardPrefabPosition.
            GameObject card = GameObject.Instantiate(Globals.Instance.cardPrefab);
            cardButton = card.GetComponent<CardButton>();
            cardButton.transform.SetParent(CardPrefabPosition.transform, false);
        }
        CardEffectInfos.Clear();
		this.CurrCardEffectInfo = 0;
        this.CardEffectInfoTimer = 0;
		if(this.experienceParticles != null)
		{
			this.experienceParticles.Stop();
		}


		if (tween)
		{
            // Stops a running experience counter so two tweens never feed OnUpdateExperience, and
            // restarts the running total at zero to match the tween's "from".
            iTween.StopByName(this.cardButton.gameObject, "experience");
			this.experienceParticles.Play();
			this.totalCountingExperience= 0;

		    iTween.ValueTo(this.cardButton.gameObject, iTween.Hash("name", "experience", "from", 0,
			    "to", this.Card.GetExperienceDelta(this.cachedLevel, this.cachedExperience), "time", Globals.Instance.uiTweenTime,
			    "onupdate", (Action<object>)(o => this.OnUpdateExperience(o)), "oncomplete", (Action<object>)(o => this.OnCompleteExperience()), "easetype", iTween.EaseType.linear));
		}
		else
		{
            // Stops every tween on the button, including "mainvalue", before snapping the cache to
            // the card's values.
            iTween.Stop(this.cardButton.gameObject);
            this.cachedExperience = this.Card.Experience;
		    this.cachedLevel = this.Card.Level;
			this.UpdateExperienceWidgets();

            int defaultValue = 0, buffed_value = 0;
            bool isGoldCard = false;
            Card.GetValue(ref defaultValue, ref buffed_value, ref isGoldCard);
            cardValue = buffed_value;
        }

		// The button is only updated while active; the same card just refreshes its appearance,
		// and a different one is assigned.
		if (this.cardButton.isActiveAndEnabled)
		{
            if (this.cardButton.Card == this.Card)
            {
                this.cardButton.UpdateAppearance(true, false);
            }
            else
            {
                this.cardButton.SetCard(this.Card);
            }


            if (mode == Mode.MaxedOut)
            {
                this.cardButton.ShowMaxValueForCurrentEvoLevel();
            }

        }
        // The localisation key comes from the uppercased rarity name, e.g. a Rare card uses
        // CARD_RARITY_RARE; colour and icon are indexed by the rarity's integer value.
        this.rarityText.text = string.Format("CARD_RARITY_{0}", this.Card.CardRarity.ToString().ToUpper()).Localise();
        this.rarityText.color = CardManager.Instance.RarityTextColors[(int)this.Card.CardRarity];

		this.rarityImage.sprite = CardManager.Instance.rarityIcons[(int)this.Card.CardRarity].filledIcons[(int)this.Card.CardRarity];

        // Formatting
        if (mode == Mode.EvolutionResult)
		    this.evolutionLevel.text = string.Format("{0} <sprite=6> {1}", Card.EvolutionLevel-1, Card.EvolutionLevel);
        else
            this.evolutionLevel.text = string.Format("{0} / {1}", Card.EvolutionLevel, Card.evolutionLevels.Count);

        // The perk chance only appears after evolution for cards with a PerkActivator, showing
        // EvolutionUI's previous chance against the probability at the current level.
        if (mode == Mode.EvolutionResult && Card.GetComponent<PerkActivator>()!=null)
        {
            perkChanceText.gameObject.SetActive(true);
            perkChanceText.text = string.Format("{0}% <sprite=6> {1}%", EvolutionUI.Instance.PreviousPerkTriggerChance,Card.GetComponent<PerkActivator>().GetProbability(this.Card.Level));
        }
        else if (perkChanceText !=null)
            perkChanceText.gameObject.SetActive(false);
        if (this.infoContainer != null)
		{
			var positives = new List<Card.InfoItem>();
			var negatives = new List<Card.InfoItem>();
			this.Card.GetInfoItems(ref positives, ref negatives, false, mode==Mode.MaxedOut);

			// Destroy is deferred to the end of the frame, so old elements remain until then; each
			// positive item then gets a new icon-and-text element.
			foreach (Transform child in this.infoContainer)
				GameObject.Destroy(child.gameObject);

			foreach (var info in positives)
			{
				var element = GameObject.Instantiate(Globals.Instance.cardInfoElementPrefab);
				element.GetComponentInChildren<Image>().sprite = info.Icon;
				element.GetComponentInChildren<TextMeshProUGUI>().text = info.Description;
				element.transform.SetParent(this.infoContainer, false);
			}
        }

        if (maxValueText != null)
        {
            int defaultValue = 0, buffed_value = 0;
            bool isGoldCard = false;
            // Values are taken at the last level index, and the unbuffed default value is
            // displayed.
            Card.GetValue(CardManager.Instance.GetTotalLevels(Card.CardRarity)-1, ref defaultValue, ref buffed_value, ref isGoldCard);
            if (Card.CardType == Card.ECardType.Attack)
            {
                if (mode == Mode.Upgrade)
                    maxValueLabel.text = "Damage:".Localise("CM_DAMAGE");
                else
                    maxValueLabel.text = "Max Level Damage:".Localise("CM_MAX_LEVEL_DAMAGE");

                if (mode == Mode.EvolutionResult)
                    maxValueText.text = string.Format("{0} <sprite=6> {1}", EvolutionUI.Instance.PreviousMaxValue, defaultValue);
                else
                    maxValueText.text = string.Format("{0}",defaultValue);

            }
            else if (Card.CardType == Card.ECardType.Defense)
            {
                // Heal and Shield pick their own key suffix, and other defense types fall back to
                // DEFENCE, giving keys such as CM_SHIELD or CM_MAX_LEVEL_SHIELD. Card types other
                // than Attack and Defense leave the label and value unchanged.
                string defenceName = "DEFENCE";
                if (Card.DefenseType == Card.ECardDefenseType.Heal)
                    defenceName = "HEAL";
                else if (Card.DefenseType == Card.ECardDefenseType.Shield)
                    defenceName = "SHIELD";

                if (mode == Mode.Upgrade)
                    maxValueLabel.text = string.Format("CM_{0}", defenceName).Localise();
                else
                    maxValueLabel.text = string.Format("CM_MAX_LEVEL_{0}", defenceName).Localise();

                if (mode == Mode.EvolutionResult)
                    maxValueText.text = string.Format("{0} <sprite=6> {1}", EvolutionUI.Instance.PreviousMaxValue , defaultValue);
                else
                    maxValueText.text = string.Format("{0}", defaultValue);
            }
        }


    }
}
