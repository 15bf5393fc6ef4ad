/*
 * Holds weighted hero card drop entries in two lists, card entries and wildcard entries, and
 * answers total-weight and can-drop questions about them. Awake lets ConfigPatchManager patch it
 * as a HeroCardLootTableConfig.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

public class HeroCardLootTable : MonoBehaviour, IConfigResource
{
    #region config item
		public class HeroCardLootTableConfig : ConfigBase
		{
		    public List<String> lootTableItems;
		    public List<String> wildcardTableItems;
		}
		
		public void GetConfig (ref ConfigBase configBase)
		{
		    if(configBase==null)
		        configBase = new HeroCardLootTableConfig();
		    
		    HeroCardLootTableConfig heroCardLootTable = configBase as HeroCardLootTableConfig;
		}
		
		public void LoadConfig (object configBase)
		{
		    HeroCardLootTableConfig heroCardLootTable = configBase as HeroCardLootTableConfig;
		}
    #endregion
    public List<HeroCardLootTableItem> LootTableItems;

    public List<WildcardLootTableItem> WildcardTableItems;
    
    [SerializeField]
    private ConfigId configId;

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
 
    public int CalculateTotalWeighting()
    {
        // Both lists count toward the total: card weights 10, 20 and 30 plus a wildcard weight of
        // 40 give 100.
        return LootTableItems.Sum(x => x.Weight) + WildcardTableItems.Sum(x => x.Weight);
    }

    public bool CanDropCard(Card.ECardRarity rarity, Card.ECardType cardType)
    {
        // Only card entries are checked, and a single entry must match both rarity and card type;
        // wildcard entries never make this true.
        return LootTableItems.Any(x => x.Rarity == rarity && x.CardType == cardType);
    }

    #region config item
    public void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<HeroCardLootTableConfig>(this);
        }
    }
    #endregion

    void Awake()
    {
        ApplyConfigPatches();    
    }
}
