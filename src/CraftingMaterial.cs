/*
 * Describes a crafting and evolution material: its name, rarity, element, gold costs, type, and
 * shop and reward availability. GetConfig and LoadConfig copy these fields to and from a
 * serializable config. Awake lets the patch manager apply config patches, and a ConfigId supplies
 * the Id.
 */
using AdvancedInspector;
using UnityEngine;

public class CraftingMaterial : MonoBehaviour, IConfigResource
{
    public string materialName;
    public Card.ECardRarity rarity;
    public Card.ECardElement element;

    [Help(HelpType.Info, "This is the gold cost to use one of this material for evolution")]
    public int goldCostToUse;
    public int goldSalePrice;
    public OnDemandSprite onDemandUISprite;

    public MaterialType materialType;
    public bool availableInShop;

    /// <summary>
    /// Shown in the inspector only while AvailableInShop returns true.
    /// </summary>
    [Inspect("AvailableInShop")]
    public bool availableInRandomRewards;

    [SerializeField]
    private ConfigId configId;

    public bool AvailableInShop() {
        return availableInShop;
    }

    public bool AvailableInRandomRewards() {
        // A material counts for random rewards only if it is also in the shop, whatever the reward
        // flag holds.
        return availableInRandomRewards && availableInShop;
    }

    public void GetConfig(ref ConfigBase o) {
        // Unlike the effect configs, this always replaces o with a fresh config, so a passed-in
        // object is not filled; the sprite and the id are not copied.
        o = new CraftingMaterialConfig();
        CraftingMaterialConfig c = o as CraftingMaterialConfig;

        c.materialName = materialName;
        c.rarity = rarity;
        c.goldCostToUse = goldCostToUse;
        c.goldSalePrice = goldSalePrice;
        c.materialType = materialType;
        c.element = element;
        c.availableInShop = availableInShop;
        c.availableInRandomRewards = availableInRandomRewards;
    }

    public void LoadConfig(object o) {
        var castedConfig = o as CraftingMaterialConfig;

        materialName = castedConfig.materialName;
        rarity = castedConfig.rarity;
        goldCostToUse = castedConfig.goldCostToUse;
        goldSalePrice = castedConfig.goldSalePrice;
        materialType = castedConfig.materialType;
        element = castedConfig.element;
        availableInShop = castedConfig.availableInShop;
        availableInRandomRewards = castedConfig.availableInRandomRewards;
    }

    public string Id {
        // Null when no ConfigId is stored.
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives it a new
    /// id.
    /// </summary>
    void Reset() {
        ResetId();
    }

    public enum MaterialType
    {
        HeroCrystal,
        HeroRune,
        EvolutionMaterial
    }

    void Awake() {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches() {
        if (ConfigPatchManager.Instance != null) {
            ConfigPatchManager.Instance.ApplyConfigPatches<CraftingMaterialConfig>(this);
        }
    }

    public float EvolutionWeight
    {
        get
        {
            // Indexes the manager's weight array by the rarity's enum value, so the array needs an
            // entry for each rarity.
            return CardManager.Instance.evolutionMaterialStatIncreaseWeights[(int)rarity];
        }
    }

    public override string ToString()
    {
        return string.Format("{0} : {1}", rarity, materialName.Localise());
    }

    private class CraftingMaterialConfig : ConfigBase
    {
        public string materialName;
        public Card.ECardRarity rarity;
        public int goldCostToUse;
        public int goldSalePrice;
        /// <summary>
        /// Only the material type is written as its name in JSON; the other enums follow the
        /// serializer's default.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public CraftingMaterial.MaterialType materialType;
        public Card.ECardElement element;
        public bool availableInShop;
        public bool availableInRandomRewards;
    }
}
