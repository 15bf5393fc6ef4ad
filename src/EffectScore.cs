/*
 * Scores one card effect against each potential target and builds the CombatantScore list that
 * CardScore reads. ComputeScore clears and rebuilds that list on each call. For
 * combatant-targeting effects, each target gets a base score by card type, with attack scores also
 * counting weighted secondary targets, and that score is multiplied by the effect's GetAIScore.
 * Other effects produce one entry with a null combatant. Attack scores are finally divided by the
 * owner's modified charge notches.
 */
using UnityEngine;
using System.Collections.Generic;

public class EffectScore
{
	/// <summary>
	/// The weight scales a secondary target's attack score: 1.0 for other targets of a multi-target
	/// attack, and 0.5 for splash neighbours.
	/// </summary>
	public struct TargetInfo
	{
		public Combatant Target;
		public float Weight;

		public TargetInfo(Combatant target, float weight)
		{
			Target = target;
			Weight = weight;
		}
	}

	public Card Card;
	public Targeting Targeting;
	public CombatantTargeting CombatantTargeting;
	public CardEffectBase Effect;
	public bool HasSplash;

	public List<CombatantScore> CombatantScores = new List<CombatantScore>();

	public EffectScore(Targeting targeting, Card card)
	{
		Card = card;
		HasSplash = false;

		if (targeting)
		{
			this.Targeting = targeting;
			this.CombatantTargeting = targeting as CombatantTargeting;

			// Defense cards look for a Heal first, then a Shield. Anything still unset falls back
			// to any CardEffectBase on the targeting object.
			if (Card.CardType == Card.ECardType.Defense)
			{
				Effect = Targeting.GetComponent<Heal>();
				if (Effect == null)
				{
					Effect = Targeting.GetComponent<Shield>();
				}
			}

			if (Effect == null)
			{
				Effect = Targeting.GetComponent<CardEffectBase>();
			}

			if (Effect == null)
			{
				APPDebug.LogError("AI using a card which cannot be scored.");
			}

			// HasSplash is set if any combatant targeting on the card uses Splash, not only the
			// targeting passed in.
			List<CombatantTargeting> combatants = card.GetEffectsToCast<CombatantTargeting>();
			for (int j = 0; j < combatants.Count; ++j)
			{
				if (combatants[j].TargetMode == Targeting.ETargetMode.Splash)
				{
					HasSplash = true;
				}
			}	
		}
	}

	public void ComputeScore()
	{
		CombatantScores.Clear();

		if (CombatantTargeting != null)
		{
			// for each combatant we could target
			List<Combatant> targets = CombatantTargeting.GetPotentialCombatantTargets(Card.Owner);
			foreach (Combatant target in targets)
			{
				List<TargetInfo> secondary_targets = new List<TargetInfo>();
				if (Card.CardType == Card.ECardType.Attack)
				{
					// With multi-targeting, each target's entry adds every other potential target
					// at full weight, so each entry effectively scores the whole group.
					if (CombatantTargeting.TargetMode == Targeting.ETargetMode.Multi)
					{
						foreach (Combatant t in targets)
						{
							if (target != t)
							{
								secondary_targets.Add(new TargetInfo(t, 1.0f));
							}
						}
					}
					else if (HasSplash)
					{
						List<Combatant> neighbours = Game.Instance.GetNeighbours(target);
						foreach (Combatant n in neighbours)
						{
							secondary_targets.Add(new TargetInfo(n, 0.5f));
						}
					}
				}

				float score = ComputeScore(target, secondary_targets);
				if (Effect)
				{
					score *= Effect.GetAIScore();
				}

				CombatantScores.Add(new CombatantScore(target, score));
			}
		}
		else
		{
			if (Effect)
			{
				float score = Effect.GetAIScore();
				CombatantScores.Add(new CombatantScore(null, score));
			}
		}

		if (Card.CardType == Card.ECardType.Attack)
		{
			ModifyScoresByChargeTime();
		}
	}

	/// <summary>
	/// Each score is divided by the modified notch count. A count below 1 uses 0.5 instead, which
	/// doubles the score: a score of 12 becomes 4 with 3 notches, or 24 with 0. Scores are left
	/// untouched when the effect, its card or the owner is missing.
	/// </summary>
	public void ModifyScoresByChargeTime()
	{
		for (int i = 0; i < CombatantScores.Count; ++i)
		{
			if (Effect)
			{
				if (Effect.Card)
				{
					if (Effect.Card.Owner)
					{
						int current_notches = Effect.Card.Owner.GetModifiedNotches(Effect.Card.GetChargeNotches(), Effect.Card);
						float divider = current_notches;
						if (divider < 1)
						{
							divider = 0.5f;
						}
						CombatantScores[i].Score = CombatantScores[i].Score / divider;
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns 1, a neutral multiplier, when there is no targeting or effect, or when the card type
	/// is not one of the four handled here.
	/// </summary>
	public float ComputeScore(Combatant target, List<TargetInfo> secondary_targets)
	{
		if (Targeting != null &&
			Effect != null)
		{
			switch (Card.CardType)
			{
				case Card.ECardType.Buff:
				{
					return ComputeBuffScore(target);
				}
				case Card.ECardType.DeBuff:
				{
					return ComputeBuffScore(target);
				}
				case Card.ECardType.Attack:
				{
					return ComputeAttackScore(target, secondary_targets);
				}
				case Card.ECardType.Defense:
				{
					return ComputeDefenceScore(target);
				}
			}
		}

		return 1;
	}

	/// <summary>
	/// Returns 0 when the target already carries an effect of exactly this type that did not come
	/// from an ability. A DefenseDown only counts when it came from a card. Limit-break cards
	/// always score 1.
	/// </summary>
	public float ComputeBuffScore(Combatant target)
	{
		// buffs and de-buffs - mainly prevent using the same thing repeatedly
		if (Effect.Card && Effect.Card.LimitBreak)
		{
			return 1;
		}

		List<GameObject> current_effects = target.GetActiveEffects();
		foreach (GameObject effect in current_effects)
		{
			CardEffectBase existing = effect.GetComponent<CardEffectBase>();
			if (existing)
			{
				if (existing.Ability != null)
				{
					continue;
				}

				if (existing.GetType() == this.Effect.GetType())
				{
					DefenseDown defense_down = existing as DefenseDown;
					if (defense_down)
					{
						if (defense_down.Card != null)
						{
							return 0;
						}						
					}
					else
					{
						return 0;
					}
				}
			}
		}

		return 1;
	}

	/// <summary>
	/// Damage is treated as a negative value, so it is negated to give a positive score. For
	/// example, -5 damage against 4 health scores 5; that is a kill, and with 2 notches it is
	/// multiplied by 8/2, giving 20 before the weight is applied. A target already at 0 health
	/// keeps a score of 1. A target without health scores the ratio of its buffed damage to the
	/// effect's own value.
	/// </summary>
	private float GetAttackScore(Combatant target, DealDamageBase deal_damage, float scale)
	{
		float score = 1;

		if (deal_damage)
		{
			int possible_damage = target.GetDamageWithBuffs(deal_damage.BuffedValue, deal_damage.ModifierTypes, deal_damage, true);
			HealthComponent health = target.GetComponent<HealthComponent>();
			if (health)
			{
				// don't do damage if they're dead already
				if (health.CurrentHealth > 0)
				{
					bool score_by_damage = false;
					if (score_by_damage)
					{
						// modify score by how much damage it will deal vs. total health
						float damage_amount = -possible_damage / (float)health.CurrentHealth;
						damage_amount = Mathf.Clamp01(damage_amount);
						score *= damage_amount;
					}
					else
					{
						score *= -possible_damage;

						// big bonus for killing
						float kill_bonus = 8.0f;
						if (-possible_damage >= health.CurrentHealth)
						{
							int current_notches = deal_damage.Card.Owner.GetModifiedNotches(deal_damage.Card.GetChargeNotches(), deal_damage.Card);
							float divider = current_notches;
							if (divider < 1)
							{
								divider = 0.5f;
							}
							score *= (kill_bonus / divider);
						}
					}
				}
			}
			else
			{
				// presume a damage-per-turn enemy
				float damage_amount = possible_damage / (float)deal_damage.BuffedValue;
				score = score * damage_amount;
			}
		}

		return score * scale;
	}

	/// <summary>
	/// The primary target counts at full weight and each secondary target is added at its weight.
	/// If the effect is not a damage effect, or the card has no owner, the score is 1.
	/// </summary>
	public float ComputeAttackScore(Combatant target, List<TargetInfo> secondary_targets)
	{
		float score = 1;

		// check damage you will do to target
		DealDamageBase deal_damage = this.Effect as DealDamageBase;
		if (deal_damage != null && this.Card != null && this.Card.Owner != null)
		{
			score = GetAttackScore(target, deal_damage, 1);

			foreach (TargetInfo info in secondary_targets)
			{
				score += GetAttackScore(info.Target, deal_damage, info.Weight);
			}
		}

		return score;
	}

	/// <summary>
	/// Collects the targeting of allies' in-play cards whose cached targets include this target, so
	/// incoming heals and shields are counted. A heal scores the missing health left after other
	/// heals, divided by its own value and clamped: max 20, current 14 and another heal of 4 leave
	/// 2, so a heal of 5 scores 0.4. A shield scores 0 if the target is already shielded or another
	/// shield is on its way.
	/// </summary>
	public float ComputeDefenceScore(Combatant target)
	{
		List<Combatant> allies = Game.Instance.GetAllies(target.Faction);
		List<Targeting> other_targeting = new List<Targeting>();
		foreach (Combatant c in allies)
		{
			if (c.CardInPlay)
			{
				List<Targeting> targets = c.CardInPlay.GetEffectsToCast<Targeting>();
				foreach (Targeting t in targets)
				{
					List<GameObject> objs = t.GetCachedTargets();
					if (objs != null)
					{
						foreach (GameObject obj in objs)
						{
							if (obj != null)
							{
								Combatant ally = obj.GetComponent<Combatant>();
								if (ally && ally == target)
								{
									other_targeting.Add(t);
								}
							}
						}
					}
				}
			}
		}

		// reduce score for healing the target
		Heal heal = this.Effect as Heal;
		HealthComponent health = target.GetComponent<HealthComponent>();
		if (heal && health)
		{
			// how much total health you can heal
			int possible_total = health.MaxHealth - health.CurrentHealth;
			foreach (Targeting t in other_targeting)
			{
				Heal other_heal = t.GetComponent<Heal>();
				if (other_heal)
				{
					possible_total -= other_heal.Value;
				}
			}

			// how much this one would be wasted on
			float waste = (float)possible_total / heal.Value;
			// return 0 for complete waste
			return Mathf.Clamp01(waste);
		}

		// avoid cards which don't stack
		Shield shield = this.Effect as Shield;
		if (shield)
		{
			List<GameObject> current_effects = target.GetActiveEffects();
			foreach (GameObject target_effect in current_effects)
			{
				Shield other_shield = target_effect.GetComponent<Shield>();
				if (other_shield)
				{
					return 0;
				}
			}
			foreach (Targeting t in other_targeting)
			{
				Shield other_shield = t.GetComponent<Shield>();
				if (other_shield)
				{
					return 0;
				}
			}
		}

		return 1;
	}

	public string GetInfo()
	{
		if (Effect)
		{
			// Lists the effect name with "Effect" removed, followed by each target's info
			// separated by spaces.
			string effect_name = Effect.name.Replace("Effect", string.Empty);
			string info = effect_name + ": ";

			for (int i = 0; i < CombatantScores.Count; ++i)
			{
				var score = CombatantScores[i];
				info += score.GetInfo();
				if (i < CombatantScores.Count - 1)
				{
					info += " ";
				}
			}

			return info;
		}

		// Reached when Effect fails Unity's null check, such as after the effect object has been
		// destroyed.
		return "!! destroyed !!";
	}
}
