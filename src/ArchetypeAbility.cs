/*
 * Holds the design data for one archetype ability, which covers unlock and upgrade costs, unlock
 * level, type, art and performer prefab, and round-trips it through a private config class.
 * GetConfig copies the fields into a new config and turns object references into ids. LoadConfig
 * reverses this by resolving those ids through ConfigResourceManager. Awake applies any config
 * patches for that config type. At runtime, outside code sets Level and Archetype, which drive the
 * cost and level-cap arithmetic.
 */
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

public class ArchetypeAbility : MonoBehaviour, IConfigResource
{
    public ArchetypeAbilityPerformer performerPrefab;

    public CraftingMaterial craftingMaterial;

    public LevelUpDataWithBaseIntValue upgradeGoldCosts;

    public LevelUpDataWithBaseIntValue upgradeMaterialCosts;

    public int unlockGoldCost;

    public int unlockMaterialCost;

    public int unlockLevel;

    public string abilityName;

    public enum AbilityType
    {
        Trait,
        Passive,
        Active,
    }

    public AbilityType abilityType;

    public UnityEngine.Sprite icon;

    public UnityEngine.Sprite border;

    public bool overrideEffectInfo = false;

    /// <summary>
    /// Serialised form of the ability; icon and border have no field here, so they never leave the
    /// component.
    /// </summary>
    private class ArchetypeAbilityConfig : ConfigBase
    {
        public LevelUpDataWithBaseIntValue upgradeGoldCosts;
        public LevelUpDataWithBaseIntValue upgradeMaterialCosts;
        public int unlockGoldCost;
        public int unlockMaterialCost;
        public string craftingMaterial;
        public int unlockLevel;
        public string abilityName;
        public string performerPrefabId;

        [JsonConverter(typeof(StringEnumConverter))]
        public AbilityType abilityType;
        public bool overrideEffectInfo;
    }

    /// <summary>
    /// Always replaces o with a fresh config, discarding whatever the caller passed in.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        o = new ArchetypeAbilityConfig();
        var config = o as ArchetypeAbilityConfig;

        config.upgradeGoldCosts = upgradeGoldCosts;
        config.upgradeMaterialCosts = upgradeMaterialCosts;
        config.unlockGoldCost = unlockGoldCost;
        config.unlockMaterialCost = unlockMaterialCost;
        // craftingMaterial must be assigned; it is dereferenced without a check.
        config.craftingMaterial = craftingMaterial.Id;
        config.unlockLevel = unlockLevel;
        config.abilityName = abilityName;
        config.abilityType = abilityType;
        // The performer is optional, and without one performerPrefabId stays null.
        if (this.performerPrefab)
        {
            config.performerPrefabId = performerPrefab.Id;
        }
        config.overrideEffectInfo = overrideEffectInfo;
    }

    /// <summary>
    /// o must be an ArchetypeAbilityConfig; any other type makes the cast yield null and the first
    /// field read throw.
    /// </summary>
    public void LoadConfig(object o)
    {
        var config = o as ArchetypeAbilityConfig;

        upgradeGoldCosts = config.upgradeGoldCosts;
        unlockGoldCost = config.unlockGoldCost;
        upgradeMaterialCosts = config.upgradeMaterialCosts;
        unlockMaterialCost = config.unlockMaterialCost;
        craftingMaterial = Singleton<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>(config.craftingMaterial);
        // A missing material is only logged, and the field is left null.
        if (craftingMaterial == null)
        {
            APPDebug.LogError("Cannot find crafting material with id " + config.craftingMaterial);
        }
        unlockLevel = config.unlockLevel;
        abilityName = config.abilityName;
        abilityType = config.abilityType;
        performerPrefab = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbilityPerformer>(config.performerPrefabId);
        overrideEffectInfo = config.overrideEffectInfo;
    }

    /// <summary>
    /// Null until ResetId or deserialisation has supplied a ConfigId.
    /// </summary>
    public string Id { get { return this.configId == null ? null : this.configId.Value; } }

    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new instance
    /// gets a fresh id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    void Awake()
    {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches ()
    {
		// Patching is skipped when no ConfigPatchManager singleton exists.
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ArchetypeAbilityConfig> (this, false);
		}
    }

    public int Level { get; set; }
    public Archetype Archetype { get; set; }

    public int GetUpgradeGoldCost()
    {
        return upgradeGoldCosts.ComputeLevelValue(this.Level);
    }

    public int GetUpgradeMaterialCost()
    {
        return upgradeMaterialCosts.ComputeLevelValue(this.Level);
    }

    /// <summary>
    /// Archetype must be set before reading this. For example, archetype level 10 with unlockLevel
    /// 3 gives a cap of 7.
    /// </summary>
    public int LevelCap { get { return Archetype.Level - unlockLevel; } }
    /// <summary>
    /// With unlockLevel 3 and Level 2, the archetype must reach level 6 for the next upgrade.
    /// </summary>
    public int ArchetypeLevelRequiredForUpgrade { get { return unlockLevel + Level + 1; } }

    [SerializeField]
    ConfigId configId;
}
