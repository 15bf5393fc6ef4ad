/*
 * A configurable reward entry whose type selects which of several reference fields holds the
 * reward. GiveReward grants it to the session player, CreateRewardGO builds its UI object, and
 * ToString describes it for logs. GetConfig and LoadConfig convert to and from
 * RewardContainerConfig, which stores the referenced resource as a single rewardId string. Card
 * grants consume persistence records that the caller supplies in added_cards. A random reward set
 * is granted by building a temporary concrete container from randomRewardId and granting that
 * instead.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class RewardContainer : MonoBehaviour, IConfigResource
{
    /// <summary>
    /// Selects which reference field below is read by ToString, GiveReward, CreateRewardGO,
    /// GetConfig and LoadConfig; the other reference fields are ignored.
    /// </summary>
    public RewardContainerType type;

    /// <summary>
    /// The count granted or shown. For a random reward set it is multiplied by the set's own
    /// Quantity, so 2 with a set quantity of 3 gives 6.
    /// </summary>
    public int quantity = 1;
    /// <summary>
    /// Copied to and from the config along with the other plain fields.
    /// </summary>
    public int weight = 1;

    // If this could be from a leveled card packet, whether the card is maxed out
    public bool maxedOut = false;

    /// <summary>
    /// Each Inspect attribute names the helper below that is true only for the matching type value.
    /// </summary>
    [AdvancedInspector.Inspect("IsBasicReward")]
    public Reward basicReward;

    [AdvancedInspector.Inspect("IsCard")]
    public Card card;

    [AdvancedInspector.Inspect("IsOnDemandCard")]
    public OnDemandCard onDemandCard;

    [AdvancedInspector.Inspect("IsFeederCard")]
    public FeederCard feederCard;

    [AdvancedInspector.Inspect("IsRandomRewardSet")]
    public RandomRewardSet randomRewardSet;

    [AdvancedInspector.Inspect("IsWildcard")]
    public Wildcard wildcard;

    /// <summary>
    /// Backs the Id property and is replaced by ResetId.
    /// </summary>
    [SerializeField] private ConfigId configId;

    #region Helpers
    public bool IsBasicReward()
    {
        return type == RewardContainerType.Reward;
    }

    public bool IsCard()
    {
        return type == RewardContainerType.Card;
    }

    public bool IsOnDemandCard()
    {
        return type == RewardContainerType.OnDemandCard;
    }

    public bool IsFeederCard()
    {
        return type == RewardContainerType.FeederCard;
    }

    /// <summary>
    /// MemberwiseClone copies the field values, so the copy shares the same reward, card and set
    /// references as the original.
    /// </summary>
    public RewardContainer ShallowCopy()
    {
        return (RewardContainer)this.MemberwiseClone();
    }

    public bool IsRandomRewardSet()
    {
        return type == RewardContainerType.RandomRewardSet;
    }

    public bool IsWildcard()
    {
        return type == RewardContainerType.Wildcard;
    }
    #endregion

    /// <summary>
    /// Builds a log description from quantity and the referenced item, using ??? when the reference
    /// is missing. For a random reward set the printed count is quantity times the set's Quantity,
    /// e.g. 2 and 5 print 10.
    /// </summary>
    public override string ToString()
    {
        switch (type)
        {
            case RewardContainerType.Reward:
                {
                    // The Unity bool conversion is false for a null or destroyed reference.
                    if (basicReward)
                    {
                        // Crafting materials append the material's own text; other rewards append
                        // the reward's text.
                        if (basicReward.rewardType == Reward.RewardType.CraftingMaterial)
                        {
                            return string.Format("Basic reward: {0} x {1} {2}", quantity, basicReward.GetReward(), basicReward.craftingMaterial.ToString());
                        }
                        else
                        {
                            return string.Format("Basic reward: {0} x {1} {2}", quantity, basicReward.GetReward(), basicReward.ToString());
                        }
                    }

                    return "Basic reward: ???";
                }
            case RewardContainerType.Card:
                {
                    if (card)
                    {
                        return string.Format("Card: {0} {1} {2}", quantity, card.ToString(), maxedOut ? "Maxed out" : string.Empty);
                    }

                    return string.Format("Card: {0} ??? {1}", quantity, maxedOut ? "Maxed out" : string.Empty);
                }
            case RewardContainerType.OnDemandCard:
                {
                    // onDemandCard is a plain object, so it is compared with null rather than
                    // tested as a Unity object.
                    if (onDemandCard != null)
                    {
                        if (onDemandCard.Reference != null)
                        {
                            return string.Format("OnDemandCard: {0} {1} {2}", quantity, onDemandCard.Reference.ToString(), maxedOut ? "Maxed out" : string.Empty);
                        }
                        else
                        {
                            return string.Format("OnDemandCard: {0} ??? {1}", quantity, maxedOut ? "Maxed out" : string.Empty);
                        }
                    }

                    return string.Format("OnDemandCard: {0} ??? {1}", quantity, maxedOut ? "Maxed out" : string.Empty);
                }
            case RewardContainerType.FeederCard:
                {
                    if (feederCard)
                    {
                        return string.Format("Feeder card: {0} {1}", quantity, feederCard.ToString());
                    }

                    return string.Format("Feeder card: {0} ???", quantity);
                }
            case RewardContainerType.Wildcard:
                {
                    if (wildcard)
                    {
                        return string.Format("Wildcard: {0} {1}", quantity, wildcard.ToString());
                    }

                    return string.Format("Wildcard: {0} ???", quantity);
                }
            case RewardContainerType.RandomRewardSet:
                {
                    if (randomRewardSet)
                    {
                        return string.Format("RandomRewardSet: {0} {1} {2}", quantity * randomRewardSet.Quantity, randomRewardSet.RewardSet.ToString(), randomRewardSet.Rarity.ToString());
                    }

                    return string.Format("RandomRewardSet: {0} ???", quantity);
                }
            default:
                {
                    return base.ToString();
                }
        }
    }

    /// <summary>
    /// Grants this reward according to type. giver is forwarded to ReceivedRewardsManager and
    /// Analytics. is_purchase only reaches basic rewards. added_cards must hold the server-side
    /// persistence records for any cards granted. randomRewardId names the concrete item drawn for
    /// a random reward set.
    /// </summary>
    public void GiveReward(string giver, bool is_purchase = false, List<Card.CardPersistence> added_cards = null, string randomRewardId = null)
    {
        switch (type)
        {
            case RewardContainerType.Reward:
                {
                    // Each basic reward is granted once per unit of quantity, so a quantity of 0
                    // or less grants nothing.
                    for (int i = 0; i < quantity; ++i)
                    {
                        basicReward.GiveRewardWithoutNotifyingServer(giver, is_purchase);
                    }
                    break;
                }
            case RewardContainerType.Card:
                {
                    GiveRewardCard(card, giver, quantity, added_cards);
                    break;
                }
            case RewardContainerType.OnDemandCard:
                {
                    // The on-demand card must already be loaded; otherwise an error is logged and
                    // nothing is granted.
                    if (!onDemandCard.IsLoaded)
                    {
                        Debug.LogError("OnDemandCard hasn't been loaded - aborting!");
                        return;
                    }
                    // The card component is taken from the loaded reference and granted like a
                    // normal card.
                    Card cardRef = onDemandCard.GetReference().GetComponent<Card>();
                    GiveRewardCard(cardRef, giver, quantity, added_cards);
                    break;
                }
            case RewardContainerType.FeederCard:
                {
                    // Feeder cards and wildcards are added in one call with the full quantity,
                    // then recorded and reported.
                    Session.Instance.Player.AddFeederCard(feederCard, false, quantity, false);
                    ReceivedRewardsManager.Instance.AddFeederCardReward(giver, feederCard, quantity);
                    Analytics.OnGiveFeederCardReward(feederCard, quantity, giver);
                    break;
                }
            case RewardContainerType.Wildcard:
                {
                    Session.Instance.Player.AddWildcard(wildcard, false, quantity);
                    ReceivedRewardsManager.Instance.AddWildcardReward(giver, wildcard, quantity);
                    Analytics.OnGiveWildcardReward(wildcard, quantity, giver);
                    break;
                }
            // Builds a temporary container of a concrete type from randomRewardId and grants it
            // through a nested GiveReward call.
            case RewardContainerType.RandomRewardSet:
                {
                    // Create temp reward container and give that instead
                    RandomRewardSet.RewardSetType rewardSet = randomRewardSet.RewardSet;

                    // Collects every component added for this grant so that all of them are
                    // destroyed afterwards.
                    var tempGameObjects = new List<MonoBehaviour>();

                    // The temporary container lives on the Session object only for the duration of
                    // this grant.
                    RewardContainer rewardContainer = Session.Instance.gameObject.AddComponent<RewardContainer>();
                    tempGameObjects.Add(rewardContainer);

                    switch (rewardSet)
                    {
                        case RandomRewardSet.RewardSetType.EvolutionMaterial:
                        case RandomRewardSet.RewardSetType.HeroRune:
                        case RandomRewardSet.RewardSetType.HeroCrystal:
                            {
                                // Material sets use a temporary crafting Reward with
                                // baseAmountOffset set to the set's Quantity, while the container
                                // keeps this quantity. For example, quantity 2 and set quantity 3
                                // grant the reward twice, each with offset 3.
                                Reward reward = Session.Instance.gameObject.AddComponent<Reward>();
                                tempGameObjects.Add(reward);
                                reward.rewardType = Reward.RewardType.CraftingMaterial;
                                reward.craftingMaterial = ConfigResourceManager.Instance.GetResource<CraftingMaterial>(randomRewardId);
                                reward.baseAmountOffset = randomRewardSet.Quantity;

                                rewardContainer.type = RewardContainerType.Reward;
                                rewardContainer.basicReward = reward;
                                rewardContainer.quantity = quantity;
                                break;
                            }
                        case RandomRewardSet.RewardSetType.BoosterCard:
                            {
                                // Booster sets become a feeder card whose count is the set's
                                // Quantity times this quantity, e.g. 3 × 2 = 6.
                                FeederCard feederCardRef = ConfigResourceManager.Instance.GetResource<FeederCard>(randomRewardId);

                                rewardContainer.type = RewardContainerType.FeederCard;
                                rewardContainer.feederCard = feederCardRef;
                                rewardContainer.quantity = randomRewardSet.Quantity * quantity;
                                break;
                            }
                        case RandomRewardSet.RewardSetType.BattleCard:
                            {
                                // Battle cards first look up an on-demand card config with this
                                // id. If none is found, they fall back to a Card resource with the
                                // same id.
                                OnDemandConfigResource.OnDemandConfigResourceConfig onDemandCardConfig = ConfigResourceManager.Instance.GetResource<OnDemandConfigResource.OnDemandConfigResourceConfig>(randomRewardId);
                                if (onDemandCardConfig != null)
                                {
                                    OnDemandCard onDemandCardRef = new OnDemandCard();
                                    onDemandCardRef.Initialise(onDemandCardConfig);
                                    rewardContainer.type = RewardContainerType.OnDemandCard;
                                    rewardContainer.onDemandCard = onDemandCardRef;
                                }
                                else
                                {
                                    Card cardRef = ConfigResourceManager.Instance.GetResource<Card>(randomRewardId);
                                    rewardContainer.type = RewardContainerType.Card;
                                    rewardContainer.card = cardRef;
                                }
                                rewardContainer.quantity = randomRewardSet.Quantity * quantity;
                                break;
                            }
                    }

                    // For the three handled set types the temporary container has a concrete type,
                    // so this nested call does not come back here.
                    rewardContainer.GiveReward(giver, is_purchase, added_cards, randomRewardId);

                    // Unity's Destroy is deferred to the end of the frame, after the grant above
                    // has completed.
                    tempGameObjects.ForEach(x => Destroy(x));
                    break;
                }
        }
    }

    /// <summary>
    /// Grants quantity copies of a card. Each copy needs a persistence record in added_cards whose
    /// configId matches card.Id. The matching record is removed once used, so the next copy or the
    /// next call takes a different one. A copy without a record logs an error and the loop
    /// continues. For example, quantity 2 with one matching record adds one card and logs one
    /// error. Analytics is called once after the loop with the full quantity.
    /// </summary>
    public static void GiveRewardCard(Card card, string giver, int quantity, List<Card.CardPersistence> added_cards)
    {
        for (int i = 0; i < quantity; ++i)
        {
            Card.CardPersistence persistence = added_cards.Find(x => x.configId == card.Id);
            if (persistence != null)
            {
                Session.Instance.Player.AddCardToCollectionWithoutNotifyingServer(card, persistence);
                ReceivedRewardsManager.Instance.AddCardReward(giver, card);
                added_cards.Remove(persistence);
            }
            else
            {
                Debug.LogError("Card hasn't been added server side - aborting!");
            }
        }
        Analytics.OnGiveCardReward(card, quantity, giver);
    }

    /// <summary>
    /// Same lookup and removal as GiveRewardCard, but for a single copy, with no
    /// ReceivedRewardsManager record and no analytics call.
    /// </summary>
    public static void GiveSRCard(Card card, List<Card.CardPersistence> added_cards)
    {
        Card.CardPersistence persistence = added_cards.Find(x => x.configId == card.Id);
        if (persistence != null)
        {
            Session.Instance.Player.AddCardToCollectionWithoutNotifyingServer(card, persistence);
            added_cards.Remove(persistence);
        }
        else
        {
            Debug.LogError("Card hasn't been added server side - aborting!");
        }
    }

    /// <summary>
    /// Creates the UI object for this reward through RewardCollection, passing large through.
    /// Returns null when the needed reference is missing or the on-demand card is not loaded.
    /// disable_on_click removes interaction: it disables the preview button for materials and
    /// destroys the EventTrigger for cards. Feeder cards additionally have their button listeners
    /// cleared.
    /// </summary>
    public GameObject CreateRewardGO(bool disable_on_click = false, bool large = false)
    {
        GameObject reward_go = null;
        switch (type)
        {
            case RewardContainerType.Reward:
                {
                    Reward reward = basicReward;
                    if (reward == null)
                    {
                        return null;
                    }

                    if (reward.rewardType == Reward.RewardType.CraftingMaterial)
                    {
                        // The displayed amount is quantity times baseAmountOffset, e.g. 2 × 5
                        // shows 10.
                        reward_go = RewardCollection.CreateMaterialGO(reward.craftingMaterial, large, true, quantity * reward.baseAmountOffset);
                    }
                    else
                    {
                        reward_go = RewardCollection.CreateGenericRewardGO(reward.rewardType, large, true, quantity * reward.baseAmountOffset);
                    }

                    if (reward_go && disable_on_click)
                    {
                        var previewable_reward_ui = reward_go.GetComponent<PreviewableRewardUI>();
                        if (previewable_reward_ui && previewable_reward_ui.button)
                        {
                            previewable_reward_ui.button.enabled = false;
                        }
                    }
                    break;
                }
            case RewardContainerType.Card:
                {
                    reward_go = RewardCollection.CreateCardGO(card, card.CardRarity, large, true, quantity);
                    if (reward_go && disable_on_click)
                    {
                        Destroy(reward_go.GetComponent<UnityEngine.EventSystems.EventTrigger>());
                    }
                    break;
                }
            case RewardContainerType.OnDemandCard:
                {
                    if (!onDemandCard.IsLoaded)
                    {
                        Debug.LogError("OnDemandCard hasn't been loaded - aborting!");
                        return null;
                    }

                    // The loaded reference may lack a Card component, in which case nothing is
                    // created.
                    Card card = onDemandCard.GetReference().GetComponent<Card>();
                    if (card == null)
                    {
                        return null;
                    }

                    reward_go = RewardCollection.CreateCardGO(card, card.CardRarity, large, true, quantity);
                    if (reward_go && disable_on_click)
                    {
                        Destroy(reward_go.GetComponent<UnityEngine.EventSystems.EventTrigger>());
                    }
                    break;
                }
            case RewardContainerType.FeederCard:
                {
                    FeederCard feeder_card = feederCard;
                    if (feeder_card == null)
                    {
                        return null;
                    }

                    reward_go = RewardCollection.CreateFeederCardGO(feeder_card, large, true, quantity);
                    if (reward_go && disable_on_click)
                    {
                        Destroy(reward_go.GetComponent<UnityEngine.EventSystems.EventTrigger>());
                        // Removing the EventTrigger is not enough here, because the feeder card UI
                        // also has a child Button whose click listeners are cleared.
                        UnityEngine.UI.Button button = reward_go.GetComponentInChildren<UnityEngine.UI.Button>();
                        if (button)
                        {
                            button.onClick.RemoveAllListeners();
                        }
                    }
                    break;
                }
            case RewardContainerType.Wildcard:
                {
                    Wildcard wildcard = this.wildcard;
                    if (wildcard == null)
                    {
                        return null;
                    }

                    reward_go = RewardCollection.CreateWildcardGO(wildcard, large, true, quantity);
                    if (reward_go && disable_on_click)
                    {
                        Destroy(reward_go.GetComponent<UnityEngine.EventSystems.EventTrigger>());
                    }
                    break;
                }
            // Random sets show a generic item: no specific material or card is passed, only the
            // set's rarity and the count of set Quantity times quantity.
            case RewardContainerType.RandomRewardSet:
                {
                    RandomRewardSet.RewardSetType rewardSet = randomRewardSet.RewardSet;
                    switch (rewardSet)
                    {
                        case RandomRewardSet.RewardSetType.EvolutionMaterial:
                        case RandomRewardSet.RewardSetType.HeroRune:
                        case RandomRewardSet.RewardSetType.HeroCrystal:
                            {
                                // The set type is cast to a material type, and the set's name is
                                // passed along for display.
                                reward_go = RewardCollection.CreateMaterialGO(null, randomRewardSet.Quantity * quantity, (CraftingMaterial.MaterialType)rewardSet, randomRewardSet.name, true, large, true, randomRewardSet.Rarity);
                                if (reward_go && disable_on_click)
                                {
                                    var previewable_reward_ui = reward_go.GetComponent<PreviewableRewardUI>();
                                    if (previewable_reward_ui && previewable_reward_ui.button)
                                    {
                                        previewable_reward_ui.button.enabled = false;
                                    }
                                }
                                break;
                            }
                        case RandomRewardSet.RewardSetType.BoosterCard:
                            {
                                reward_go = RewardCollection.CreateFeederCardGO(null, randomRewardSet.Rarity, large, true, randomRewardSet.Quantity * quantity);
                                if (reward_go && disable_on_click)
                                {
                                    Destroy(reward_go.GetComponent<UnityEngine.EventSystems.EventTrigger>());
                                    UnityEngine.UI.Button button = reward_go.GetComponentInChildren<UnityEngine.UI.Button>();
                                    if (button)
                                    {
                                        button.onClick.RemoveAllListeners();
                                    }
                                }
                                break;
                            }
                        case RandomRewardSet.RewardSetType.BattleCard:
                            {
                                reward_go = RewardCollection.CreateCardGO(null, randomRewardSet.Rarity, large, true, randomRewardSet.Quantity * quantity);
                                if (reward_go && disable_on_click)
                                {
                                    Destroy(reward_go.GetComponent<UnityEngine.EventSystems.EventTrigger>());
                                }
                                break;
                            }
                    }

                    break;
                }
        }

        return reward_go;
    }

    #region IConfigResource implementation
    /// <summary>
    /// Returns the configured id, or null when no ConfigId exists.
    /// </summary>
    public string Id
    {
        get { return null != configId ? configId.Value : null;  }
    }

    /// <summary>
    /// Gives this container a fresh ConfigId. Unity calls the Reset method below when the component
    /// is added or reset in the editor.
    /// </summary>
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    private void Reset()
    {
        ResetId();
    }
    #endregion

    #region Config
    /// <summary>
    /// A serialisable snapshot of the container. rewardId holds the id of whichever reference type
    /// selects.
    /// </summary>
    public class RewardContainerConfig : ConfigBase
    {
        public RewardContainerType type;
        public int quantity;
        public int weight;

        // If this could be from a leveled card packet, whether the card is maxed out
        public bool maxedOut;

        public string rewardId;
    }

    /// <summary>
    /// Fills o, creating a RewardContainerConfig when o is null. The plain fields are copied and
    /// rewardId is taken from the reference that matches type. A missing reference logs an error
    /// and leaves rewardId unchanged.
    /// </summary>
    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new RewardContainerConfig();
        }

        RewardContainerConfig config = o as RewardContainerConfig;

        config.type = type;
        config.quantity = quantity;
        config.weight = weight;
        config.maxedOut = maxedOut;
        switch (config.type)
        {
            case RewardContainerType.Reward:
                {
                    if (basicReward != null)
                    {
                        config.rewardId = basicReward.Id;
                    }
                    else
                    {
                        APPDebug.LogError("Reward container " + Id + " doesn't define a basic reward");
                    }
                    break;
                }
            case RewardContainerType.Card:
                {
                    if (card != null)
                    {
                        config.rewardId = card.Id;
                    }
                    else
                    {
                        APPDebug.LogError("Reward container " + Id + " doesn't define a card");
                    }
                    break;
                }
            case RewardContainerType.OnDemandCard:
                {
                    if (onDemandCard != null)
                    {
                        config.rewardId = onDemandCard.Id;
                    }
                    else
                    {
                        APPDebug.LogError("Reward container " + Id + " doesn't define an OnDemandCard");
                    }
                    break;
                }
            case RewardContainerType.FeederCard:
                {
                    if (feederCard != null)
                    {
                        config.rewardId = feederCard.Id;
                    }
                    else
                    {
                        APPDebug.LogError("Reward container " + Id + " doesn't define a feeder card");
                    }
                    break;
                }
            // Random reward sets and wildcards read Id directly from their reference.
            case RewardContainerType.RandomRewardSet:
                {
                    config.rewardId = randomRewardSet.Id;
                    break;
                }
            case RewardContainerType.Wildcard:
                {
                    config.rewardId = wildcard.Id;
                    break;
                }
        }
    }

    /// <summary>
    /// The inverse of GetConfig: copies the plain fields, then resolves rewardId through
    /// ConfigResourceManager into the field that type selects. A failed lookup logs an error and
    /// leaves that field null.
    /// </summary>
    public virtual void LoadConfig(object o)
    {
        RewardContainerConfig config = o as RewardContainerConfig;

        type = config.type;
        quantity = config.quantity;
        weight = config.weight;
        maxedOut = config.maxedOut;
        switch (config.type)
        {
            case RewardContainerType.Reward:
                {
                    basicReward = ConfigResourceManager.Instance.GetResource<Reward>(config.rewardId);
                    if (basicReward == null)
                    {
                        APPDebug.LogError("Failed to find Reward with ID " + config.rewardId);
                    }
                    break;
                }
            case RewardContainerType.Card:
                {
                    card = ConfigResourceManager.Instance.GetResource<Card>(config.rewardId);
                    if (card == null)
                    {
                        APPDebug.LogError("Failed to find Card with ID " + config.rewardId);
                    }
                    break;
                }
            case RewardContainerType.OnDemandCard:
                {
                    // A new OnDemandCard is created and initialised before the lookup result is
                    // checked, so onDemandCard is set even when the config was not found.
                    var onDemandCardConfig = ConfigResourceManager.Instance.GetResource<OnDemandConfigResource.OnDemandConfigResourceConfig>(config.rewardId);
                    onDemandCard = new OnDemandCard();
                    onDemandCard.Initialise(onDemandCardConfig);
                    if (onDemandCardConfig == null)
                    {
                        APPDebug.LogError("Failed to find Card with ID " + config.rewardId);
                    }
                    break;
                }
            case RewardContainerType.FeederCard:
                {
                    feederCard = ConfigResourceManager.Instance.GetResource<FeederCard>(config.rewardId);
                    if (feederCard == null)
                    {
                        APPDebug.LogError("Failed to find FeederCard with ID " + config.rewardId);
                    }
                    break;
                }
            case RewardContainerType.RandomRewardSet:
                {
                    randomRewardSet = ConfigResourceManager.Instance.GetResource<RandomRewardSet>(config.rewardId);
                    if (randomRewardSet == null)
                    {
                        APPDebug.LogError("Failed to find RandomRewardSet with ID " + config.rewardId);
                    }
                    break;
                }
            case RewardContainerType.Wildcard:
                {
                    wildcard = ConfigResourceManager.Instance.GetResource<Wildcard>(config.rewardId);
                    if (wildcard == null)
                    {
                        APPDebug.LogError("Failed to find Wildcard with ID " + config.rewardId);
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Applies any patches registered for RewardContainerConfig to this container, and does nothing
    /// when no ConfigPatchManager exists.
    /// </summary>
    public virtual void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<RewardContainerConfig>(this);
        }
    }
    #endregion

    #region MonoBehaviour methods
    /// <summary>
    /// Patches are applied as soon as the component wakes. For the temporary containers that
    /// GiveReward adds to an active object, this happens inside AddComponent, before their fields
    /// are assigned.
    /// </summary>
    private void Awake()
    {
        ApplyConfigPatches();
    }
    #endregion
}
