/*
 * Heals by a flat Amount whose level value is built from an evolution-adjusted base. Awake keeps
 * the inspector Amount as BaseAmount, EvolutionValue replays the parent card's evolution results
 * on top of it, and ComputeLevelValues writes the level value back into Amount. Config save and
 * load carry Amount. GetMinAndMaxEvoIncrease reports, as percentages, how far evolution can move
 * the maxed-out value.
 */
using UnityEngine;

/// <summary>
/// Heal an amount
/// </summary>
[RequireComponent(typeof(CombatantTargeting))]
public class Heal : HealBase, ICardLevelUp
{
    /// <inheritdoc />
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new HealConfig();
        }
        base.GetConfig(ref o);
        var o2 = o as HealConfig;

        // Only Amount goes into the config; BaseAmount is not part of it.
        o2.amount = Amount;
    }

    /// <inheritdoc />
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var o2 = o as HealConfig;

        Amount = o2.amount;
    }

    /// <inheritdoc />
    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HealConfig>(this);
        }
    }

    private class HealConfig : HealBaseConfig
    {
        public float amount;
    }
    public float Amount;
	
	[HideInInspector]
	public float BaseAmount;

	protected override void Awake()
	{
		base.Awake();

		// Keeping the unlevelled amount here lets ComputeLevelValues derive from BaseAmount
		// through EvolutionValue instead of from its own previous output.
		BaseAmount = Amount;
	}

	public override int Value
	{
		// The cast truncates toward zero, so 12.9 reports 12.
		get { return (int)Amount; }
	}

	public override int GetValue(int level)
	{
		return levelUpData.ComputeLevelValue(level, EvolutionValue);
	}

	private int EvolutionValue
	{
		get
		{
			// Each evolution step that has a result for this Id replaces evo_value with a share of
			// its own maxed-out level value. Steps without a result leave it unchanged, and with
			// no parent Card the base amount is returned as it is.
			float evo_value = BaseAmount;

			Card card = GetComponentInParent<Card>();

			if (card)
			{
				for (int i = 0; i < card.EvolutionLevel; i++)
				{
					float result;

					if (card.GetEvolutionResult(Id, i, out result))
					{
						float max_value = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, evo_value);

						int min_pct, max_pct;
						card.GetEvolutionMinMax(i, Id, out min_pct, out max_pct);

						// With max_value 200, min_pct 80, max_pct 120 and result 0.5, this gives
						// 200 * (80 + 40 * 0.5) / 100 = 200. A result of 0 would give 160.
						evo_value = max_value * (min_pct + (max_pct - min_pct) * result) / 100f;
					}
				}
			}

			return (int)evo_value;
		}
	}

	public override int GetEvolutionFinalResult(float intermediate_result, int level)
	{
		// intermediate_result is read as a percentage of the level value, so 50 against an effect
		// value of 30 gives 15.
		int effect_value = levelUpData.ComputeLevelValue(level, EvolutionValue);

		return (int)((intermediate_result / 100f) * (float)effect_value);
	}

	public void ComputeLevelValues(int level)
	{
		Amount = levelUpData.ComputeLevelValue(level, EvolutionValue);
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public string GetLevelValueDescription(int level)
	{
		// Unlike ComputeLevelValues, this scales the current Amount, not EvolutionValue.
		return ((int)levelUpData.ComputeLevelValue(level, Amount)).ToString();
	}

	/// <summary>
	/// min_pct and max_pct come in as evolution percentages and go out as percentage gains over the
	/// maxed-out value. With no parent Card they are left untouched.
	/// </summary>
	public override void GetMinAndMaxEvoIncrease(ref int min_pct, ref int max_pct)
	{
		float base_amount = EvolutionValue;

		float max_value = base_amount;
		float min_value = base_amount;

		float maxed_out = 1f;
		// The loop below replays the evolution steps starting from Amount, not from BaseAmount as
		// EvolutionValue does.
		float max_base_value = Amount;

		Card card = GetComponentInParent<Card>();
		if (card)
		{
			for (int i = 0; i < card.EvolutionLevel; i++)
			{
				float result;

				if (card.GetEvolutionResult(Id, i, out result))
				{
					maxed_out = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, max_base_value);

					int min_pct_temp, max_pct_temp;
					card.GetEvolutionMinMax(i, Id, out min_pct_temp, out max_pct_temp);

					max_base_value = maxed_out * (min_pct_temp + (max_pct_temp - min_pct_temp) * result) / 100f;
				}
			}
			max_base_value = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, max_base_value);

			min_value = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, max_base_value * min_pct * 0.01f); 
			max_value = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, max_base_value * max_pct * 0.01f);
			
			maxed_out = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, max_base_value);

			// A min_value of 150 against a max_base_value of 100 gives 50, and the int cast
			// truncates any fraction toward zero.
			min_pct = (int)(100f * (min_value / (max_base_value) - 1));
			max_pct = (int)(100f * (max_value / (max_base_value) - 1));
		}
	}
}
