/*
 * Forces perks to always or never happen, expressed as a signed chance of +100 or -100 from
 * GetDirectedAmount. Only Mode goes through the config chain. The ICardLevelUp members are
 * present, but ComputeLevelValues is empty, so level never changes the result.
 */
using UnityEngine;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
[AdvancedInspector(InspectDefaultItems = true)]
[AddComponentMenu("Card/Effects/Modify Perk Chance", 0)]
public class ModifyPerkChance : CardEffectBase, ICardLevelUp
{
    private class ModifyPerkChanceConfig : CardEffectBaseConfig
    {
        public EMode mode;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new ModifyPerkChanceConfig();

        base.GetConfig(ref o);

        var c = o as ModifyPerkChanceConfig;

        c.mode = Mode;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);

        var c = (o as ModifyPerkChanceConfig);

        Mode = c.mode;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<ModifyPerkChanceConfig>(this);
    }

    public enum EMode
    {
        AlwaysPerk,
        NeverPerk
    }
    public EMode Mode = EMode.AlwaysPerk;

    public LevelUpData levelUpData;

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    /// <summary>
    /// Shows the signed chance whatever the level, for example -100 for NeverPerk.
    /// </summary>
    public string GetLevelValueDescription(int level)
    {
        return GetDirectedAmount().ToString();
    }

    /// <summary>
    /// Empty override keeps the base Awake from running.
    /// </summary>
    protected override void Awake()
    {
    }

    public void ComputeLevelValues(int level)
    {
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        // Adds nothing to the base description; the mode is not mentioned.
        string extra_info = base.GetEffectInfo(targeting, level, active);

        return extra_info;
    }

    public int GetDirectedAmount()
    {
        if (Mode == EMode.AlwaysPerk)
            return 100;
        else
            return -100;
    }
}
