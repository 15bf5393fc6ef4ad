/*
 * One weighted entry of a hero card loot table: a card type and rarity, optionally tied to one
 * element. GetConfig and LoadConfig mirror its five values one to one in
 * HeroCardLootTableItemConfig, and Awake applies config patches through ConfigPatchManager.
 */
using AdvancedInspector;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class HeroCardLootTableItem : MonoBehaviour, IConfigResource
{
    public Card.ECardType CardType;
    public Card.ECardRarity Rarity;
    public bool specificElement;
    /// <summary>
    /// The inspector shows the element only while specificElement is set.
    /// </summary>
    [Inspect("HasSpecificElement")]
    public Card.ECardElement element;
    /// <summary>
    /// Relative weight; HeroCardLootTable adds it up with the weights of its other entries.
    /// </summary>
    public int Weight;
    
    [SerializeField]
    private ConfigId configId;
    
    private bool HasSpecificElement() { return specificElement;}
     
    #region config item
    public class HeroCardLootTableItemConfig : ConfigBase
    {
        public Card.ECardType cardType;
        public Card.ECardRarity rarity;
        public Card.ECardElement element;
        public bool specificElement;
        public int weight;
    }
    
    /// <summary>
    /// Virtual, so an override that calls this should create its own config type first; otherwise
    /// the cast to its type after this call yields null.
    /// </summary>
    public virtual void GetConfig (ref ConfigBase configBase)
    {
        if(configBase == null)
            configBase = new HeroCardLootTableItemConfig();
        
        HeroCardLootTableItemConfig cardLootTableItem = configBase as HeroCardLootTableItemConfig;
        cardLootTableItem.cardType = CardType;
        cardLootTableItem.rarity = Rarity;
        cardLootTableItem.weight = Weight;
        cardLootTableItem.element = element;
        cardLootTableItem.specificElement = specificElement;
    }
    
    public virtual void LoadConfig(object configBase)
    {
        HeroCardLootTableItemConfig cardLootTableItem = configBase as HeroCardLootTableItemConfig;
        CardType = cardLootTableItem.cardType;
        Rarity = cardLootTableItem.rarity;
        Weight = cardLootTableItem.weight;
        // element is loaded even when specificElement is false, so it keeps its value if the flag
        // is turned back on.
        element = cardLootTableItem.element;
        specificElement = cardLootTableItem.specificElement;
    }
    #endregion
    public string Id
    {
        get { return configId==null ? null : configId.Value; }
    }
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset()
    {
        ResetId();
    }
    
    #region config item
    public void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<HeroCardLootTableItemConfig>(this);
        }
    }
    #endregion
    
    void Awake()
    {
        ApplyConfigPatches();
    }
}
