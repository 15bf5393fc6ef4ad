/*
 * Deals a percentage of another DealDamage effect's damage. While BaseDamage is linked, Value
 * reads its live Damage. LockInCachedValue snapshots the buffed base value and gathers buffs from
 * active modifiers that match this effect's extra modifier types. It then subscribes to later
 * damage changes and unlinks BaseDamage, so later reads use the cached amount. Level-ups rescale
 * Percentage through levelUpData.
 */
using System.Collections.Generic;
using UnityEngine;

public class DealBaseDamagePercentage : DealDamageBase, ICardLevelUp {

	//================================================================
	// Data
	//================================================================
	private class DealBaseDamagePercentageConfig : DealDamageBaseConfig {
		public int amount;
		public float percentage;
	}


	//================================================================
	// Member
	//================================================================
	public DealDamage BaseDamage;
	public float Percentage;

	/// <summary>
	/// Fallback amount that Amount returns once BaseDamage is null. OnCardUsed, LockInCachedValue
	/// and NotifyOfDamageChange update it.
	/// </summary>
	[SerializeField, HideInInspector] int CachedAmount;

	int Amount {
		get {
			if (BaseDamage) {
				return BaseDamage.Damage;
			} else {
				return CachedAmount;
			}
		}
	}


	//================================================================
	// Function
	//================================================================
	public override void GetConfig(ref ConfigBase o) {
		if(o == null) o = new DealBaseDamagePercentageConfig();
		base.GetConfig (ref o);
		DealBaseDamagePercentageConfig config = o as DealBaseDamagePercentageConfig;
		// Only the percentage is written, and the cached amount is not saved.
		config.percentage = Percentage;
	}
	
	public override void LoadConfig(object o) {
		base.LoadConfig (o);
		DealBaseDamagePercentageConfig config = o as DealBaseDamagePercentageConfig;
		Percentage = config.percentage;
	}
	
	public override void ApplyConfigPatches() {
		if(ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<DealBaseDamagePercentageConfig>(this);
	}

	public override void OnCardUsed() {
		if(BaseDamage != null) {
			CachedAmount = BaseDamage.Damage;
		} else {
			string message = "DealBaseDamagePercentage is missing a base damage: " + name;
			if(transform.parent != null) {
				message += " (parent: " + transform.parent.name + ")";
			}
			APPDebug.LogError (message);
		}
	}

	public void LockInCachedValue() {
		if ( BaseDamage != null ) {
			// The negated buffed value becomes the snapshot that Value later scales.
			CachedAmount = -BaseDamage.BuffedValue;

			// look for buffers and debuffers
			AdditionalModifiers = BaseDamage.AdditionalModifiers;

			List<string> modifierTypes = new List<string>();
			modifierTypes.AddRange(ModifierTypes);
			// Keeps only the modifier types this effect has and BaseDamage does not, so the
			// modifiers gathered below must match those extra types.
			modifierTypes.RemoveAll(x => BaseDamage.ModifierTypes.Contains(x));

			List<HealthModificationScaler> healthModificationScalers = Card.GetActiveEffectsOfType<HealthModificationScaler>(true);
			List<CardStatsModifier> cardStatsModifiers = Card.GetActiveEffectsOfType<CardStatsModifier>(true);
			List<HealthModificationScaler> effectingHealthModificationScalers = new List<HealthModificationScaler>();
			List<CardStatsModifier> effectingCardStatsModifiers = new List<CardStatsModifier>();
			foreach (HealthModificationScaler i in healthModificationScalers) {
				// A scaler counts only if it has at least one type, matches the extra types and
				// scales damage that is dealt.
				if (i.ModifierTypes.Count > 0
				    && i.Match(modifierTypes)
				    && i.Direction == HealthModificationScaler.ModifierDirection.Dealing) {
					effectingHealthModificationScalers.Add(i);
				}
			}
			foreach(CardStatsModifier j in cardStatsModifiers ) {
				if(j.ModifierTypes.Count > 0
				   && j.Match(modifierTypes)) {
					effectingCardStatsModifiers.Add(j);
				}
			}

			// Factors from both modifier families are multiplied, while their absolute parts are
			// added below.
			this.BuffFactor = HealthModificationScaler.GetCombinedFactor(effectingHealthModificationScalers) * 
				CardStatsModifier.GetCombinedFactor(effectingCardStatsModifiers);

			this.BuffAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue(effectingHealthModificationScalers) +
				CardStatsModifier.GetCombinedAbsoluteValue(effectingCardStatsModifiers);
			
			// Registration must happen before the reference is cleared. Once BaseDamage is null,
			// Amount switches to CachedAmount.
			BaseDamage.AddItemToNotifyOfDamageChange(this);
			BaseDamage = null;
		}
	}
	
	public void NotifyOfDamageChange(float factor) {
		// Mathf.Round sends halves to the even number, so CachedAmount 5 with factor 0.5 gives
		// 2.5, which becomes 2.
		CachedAmount = (int)Mathf.Round(CachedAmount * factor);
	}

	public override int Value {
		get {
			// An Amount of 40 with Percentage 25 gives -(40 * 25 * 0.01) = -10.
			int dmgAmount = -(int)Mathf.Round(Amount * Percentage * 0.01f);
			return dmgAmount;
		}
	}

	public void ComputeLevelValues(int level) {
		// Replaces Percentage with the value levelUpData computes for that level from the current
		// Percentage.
		Percentage = levelUpData.ComputeLevelValue(level, Percentage);
	}
	
	public string GetLevelValueDescription(int level) {
		return string.Empty;
	}
	
	public LevelUpData GetData() {
		return levelUpData;
	}
	
	public override string GetNameAndValue(int level) {
		if ( BaseDamage ) {
			// Computes the given level's value without changing Percentage, and appends the
			// derived damage in parentheses.
			int dmgAmount = -(int)Mathf.Round(BaseDamage.GetBuffedValue(level) * levelUpData.ComputeLevelValue(level, Percentage) * 0.01f);
			return base.GetNameAndValue(level) + " (" + dmgAmount + ")";
		}else
			return base.GetNameAndValue(level);
	}
}
