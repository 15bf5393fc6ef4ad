/*
 * Heals a percentage of another Heal effect's amount, reading it live from BaseHeal until that
 * link is cut. OnCardUsed copies BaseHeal's raw Amount into the serialized CachedAmount.
 * LockInCachedValue instead copies BaseHeal's buffed value and rebuilds this effect's own buff
 * factor and absolute from modifiers that apply to it but not to BaseHeal. It then clears
 * BaseHeal, after which Amount and Value come only from the cache.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Heals a target by way of a percentage between 0 and 100.
/// </summary>
public class HealBasePercentage : HealBase, ICardLevelUp
{
    /// <inheritdoc />
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new HealBasePercentageConfig();
        }
        base.GetConfig(ref o);
        var o2 = o as HealBasePercentageConfig;

        o2.percentage = Percentage;
    }

    /// <inheritdoc />
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var o2 = o as HealBasePercentageConfig;

        Percentage = o2.percentage;
    }

    /// <inheritdoc />
    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HealBasePercentageConfig>(this);
        }
    }

    private class HealBasePercentageConfig : HealBaseConfig
    {
        public float percentage;
    }
    public Heal BaseHeal;
	public float Percentage;
	
	[SerializeField]
	[HideInInspector]
	private int CachedAmount;

	private int Amount
	{
		get
		{
			// While BaseHeal is set, its current Amount is used, truncated. Once LockInCachedValue
			// has cleared the link, the cached value is returned instead.
			if (BaseHeal)
			{
				return (int)BaseHeal.Amount;
			}

			return CachedAmount;
		}
	}

	public override void OnCardUsed()
	{
		if (BaseHeal != null)
		{
			// A missing BaseHeal leaves CachedAmount as it was and only logs the effect's name and
			// its parent's name.
			CachedAmount = (int)BaseHeal.Amount;
		}
		else
		{
			string log = "HealBasePercentage is missing a base heal: " + name;
			
			if (transform.parent != null)
			{
				log += " (parent: " + transform.parent.name + ")";
			}

			APPDebug.LogError(log);
		}
	}
	
	public void LockInCachedValue()
	{
		if (BaseHeal != null)
		{
			CachedAmount = BaseHeal.BuffedValue;

			List<string> base_heal_modifier_types = new List<string>();
			base_heal_modifier_types.AddRange(ModifierTypes);
			// Keeps only the modifier types this effect has and BaseHeal lacks, so buffs already
			// reflected in the cached BuffedValue are not counted again.
			base_heal_modifier_types.RemoveAll(x => BaseHeal.ModifierTypes.Contains(x));

			List<HealthModificationScaler> all_health_mod_factors = Card.GetActiveEffectsOfType<HealthModificationScaler>(true);
			List<CardStatsModifier> all_stat_factors = Card.GetActiveEffectsOfType<CardStatsModifier>(true);

			List<HealthModificationScaler> health_mod_factors = new List<HealthModificationScaler>();
			List<CardStatsModifier> stat_factors = new List<CardStatsModifier>();

			foreach (HealthModificationScaler health_mod in all_health_mod_factors)
			{
				// A scaler counts only if it lists at least one modifier type, matches the
				// remaining types and acts in the Receiving direction. The stat modifiers below
				// have no direction check.
				if (health_mod.ModifierTypes.Count > 0 && health_mod.Match(base_heal_modifier_types) && health_mod.Direction == HealthModificationScaler.ModifierDirection.Receiving)
				{
					health_mod_factors.Add(health_mod);
				}
			}

			foreach (CardStatsModifier stat_mod in all_stat_factors)
			{
				if (stat_mod.ModifierTypes.Count > 0 && stat_mod.Match(base_heal_modifier_types))
				{
					stat_factors.Add(stat_mod);
				}
			}

			// Factors multiply and absolute values add across both lists.
			BuffFactor = HealthModificationScaler.GetCombinedFactor(health_mod_factors) * CardStatsModifier.GetCombinedFactor(stat_factors);
			BuffAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue(health_mod_factors) + CardStatsModifier.GetCombinedAbsoluteValue(stat_factors);

			// Clearing the link makes every later read of Amount use CachedAmount. A second call
			// finds BaseHeal null and does nothing.
			BaseHeal = null;
		}
	}

	public override int Value
	{
		get
		{
			// Amount 40 and Percentage 25 give 40 * 25 * 0.01 = 10.
			int heal = (int)Mathf.Round(Amount * Percentage * 0.01f);

			return heal;
		}
	}

	public void ComputeLevelValues(int level)
	{
		// Percentage is both the input and the output, so the level value is taken from whatever
		// Percentage holds at the time of the call.
		Percentage = levelUpData.ComputeLevelValue(level, Percentage);
	}

	public string GetLevelValueDescription(int level)
	{
		return string.Empty;
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public override string GetNameAndValue(int level)
	{
		if (BaseHeal)
		{
			// Shown only while BaseHeal is still linked. The amount combines BaseHeal's buffed
			// value at this level with the level-scaled percentage, and it is not written back to
			// Percentage.
			int amount = (int)Mathf.Round(BaseHeal.GetBuffedValue(level) * levelUpData.ComputeLevelValue(level, Percentage) * 0.01f);

			return base.GetNameAndValue(level) + " (" + amount + ")";
		}

		return base.GetNameAndValue(level);
	}
}
