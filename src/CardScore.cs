/*
 * Scores one card for the AI by picking a single targeting effect, wrapping it in an EffectScore,
 * and combining the per-target scores with a card-level multiplier. The constructor chooses the
 * effect once. ComputeScore must run before the best-score readers: it resets the multiplier,
 * recomputes the EffectScore and caches BestScore. GetModifiedBestScore adds the AI's aggression
 * bias. GetBestAction and GetWeightedBestAction turn the per-target scores into an AIAction, and
 * GetInfo builds a rich-text debug line.
 */
using UnityEngine;
using System.Collections.Generic;

public class CardScore
{
	public Card Card;
	public CombatantAI AI;

	public float Score;
	public float BestScore;

	public EffectScore EffectScore;

	public CardScore(CombatantAI ai, Card card)
	{
		Card = card;
		AI = ai;
		Score = 1;

		EffectScore = null;

		// Attack cards only accept a damage effect that targets a single enemy, and defense cards
		// only accept a Shield or Heal. Other card types take the first targeting that passes the
		// Unity null check. The break keeps only the first match, so later targeting components on
		// the card are never scored.
		List<Targeting> targeting = card.GetEffectsToCast<Targeting>();

		if (targeting.Count > 0)
		{
			for (int t = 0; t < targeting.Count; ++t)
			{
				Targeting target = targeting[t];

				if (card.CardType == Card.ECardType.Attack)
				{
					if (target.GetComponent<DealDamageBase>() == null)
					{
						continue;
					}
					else if (target.TargetMode == Targeting.ETargetMode.Multi ||
							 target.TargetFaction != Targeting.ETargetFaction.Enemy)
					{
						continue;
					}
				}
				else if (card.CardType == Card.ECardType.Defense)
				{
					if (target.GetComponent<Shield>() == null &&
						target.GetComponent<Heal>() == null)
					{
						continue;
					}
				}

				if (target)
				{
					EffectScore = new EffectScore(target, Card);
					break;
				}
			}
		}

		if (EffectScore == null)
		{
			APPDebug.LogError("Card cannot be scored - " + card.name, card.gameObject);
		}
	}

	/// <summary>
	/// Takes the largest product of the card multiplier and a target score, with a floor of 0. For
	/// example, Score 0.5 with target scores 4 and 6 gives 3. If every product is zero or negative,
	/// the result is 0.
	/// </summary>
	private float GetBestScore()
	{
		float best_score = 0;

		if (EffectScore != null)
		{
			foreach (CombatantScore score in EffectScore.CombatantScores)
			{
				float modified_score = score.Score * Score;
				if (modified_score > best_score)
				{
					best_score = modified_score;
				}
			}
		}

		return best_score;
	}

	/// <summary>
	/// Compares raw target scores without the card multiplier and uses strict &gt;, so the first of
	/// tied targets wins. If there are no targets or every score is 0 or below, the result is null.
	/// </summary>
	public AIAction GetBestAction()
	{
		float best_score = 0;
		CombatantScore best_combatant_score = null;

		if (EffectScore != null)
		{
			foreach (CombatantScore score in EffectScore.CombatantScores)
			{
				if (score.Score > best_score)
				{
					best_score = score.Score;
					best_combatant_score = score;
				}
			}
		}

		if (best_combatant_score != null)
		{
			return new AIAction(Card, best_combatant_score.Combatant, Score, best_combatant_score.Score);
		}

		return null;
	}

	/// <summary>
	/// Picks a target by roulette over the ScaleScore values. For example, with scaled scores 1 and
	/// 3 the total is 4; a roll of 2.5 leaves 1.5 after the first entry and -1.5 after the second,
	/// so the second is picked. The 0.00001 tolerance lets float rounding still land on an entry.
	/// An empty list returns null.
	/// </summary>
	public AIAction GetWeightedBestAction()
	{
		float best_score = 0;
		CombatantScore best_combatant_score = null;

		float total_score = 0;

		if (EffectScore != null)
		{
			foreach (CombatantScore score in EffectScore.CombatantScores)
			{
				total_score += CombatantAI.ScaleScore(score.Score);
			}

			float rand = Random.value * total_score;
			foreach (CombatantScore score in EffectScore.CombatantScores)
			{
				float scaled_score = CombatantAI.ScaleScore(score.Score);
				rand -= scaled_score;
				if (rand <= 0.00001f)
				{
					best_score = scaled_score;
					best_combatant_score = score;
					break;
				}
			}
		}

		if (best_combatant_score != null)
		{
			return new AIAction(Card, best_combatant_score.Combatant, Score, best_combatant_score.Score);
		}

		return null;
	}

	/// <summary>
	/// The multiplier is rebuilt from 1 on every call, or from 1000 for limit-break cards. It is
	/// zeroed when the charge is below 1, when a DisableCard child exists, or when the card is not
	/// Inactive. It is then scaled by the notch fraction, so 2 of 4 notches halves it. EffectScore
	/// must be recomputed before GetBestScore reads its list.
	/// </summary>
	public void ComputeScore()
	{
		float limit_break_score = 1000;
		Score = 1;
		if (Card.LimitBreak)
		{
			Score = limit_break_score;
		}

		Charge charge = Card.GetComponent<Charge>();
		if (charge != null && charge.Value < 1)
		{
			Score = 0;
		}

		if (Card.GetComponentInChildren<DisableCard>() != null ||
			Card.CurrentState != Card.ECardState.Inactive)
		{
			Score = 0;
		}

		int total_notches = 0;
		int current_notches = 0;
		bool force_value = false;
		Card.GetValue(ref total_notches, ref current_notches, ref force_value);
		if (!force_value && total_notches > 0)
		{
			Score *= (float)current_notches / (float)total_notches;
		}

		if (EffectScore != null)
		{
			EffectScore.ComputeScore();
		}

		BestScore = GetBestScore();
	}

	/// <summary>
	/// The bias can only lower a score. Negative aggression shrinks attack scores and positive
	/// aggression shrinks defense scores, with a floor of 0.01. For example, aggression -0.5 scales
	/// attacks by 0.5, and -1.5 scales them by 0.01. Without an AI the cached BestScore is returned
	/// unchanged.
	/// </summary>
	public float GetModifiedBestScore()
	{
		if (AI)
		{
			// prevent limit break cards from being computed normally when it's on limit break
			if (Card.LimitBreak && !AI.AutoUseTrait)
			{
				return 0;
			}

			// apply bias to attack or defense cards
			float small_number = 0.01f;
			if (Card.CardType == Card.ECardType.Attack)
			{
				if (AI.AggressionModifier < 0)
				{
					float bias = 1.0f + AI.AggressionModifier;
					if (bias < small_number)
					{
						bias = small_number;
					}
					return BestScore * bias;
				}
			}
			else if (Card.CardType == Card.ECardType.Defense)
			{
				if (AI.AggressionModifier > 0)
				{
					float bias = 1.0f - AI.AggressionModifier;
					if (bias < small_number)
					{
						bias = small_number;
					}
					return BestScore * bias;
				}
			}
		}

		return BestScore;
	}

	public Color GetItemColor()
	{
		// Entries with no positive best score are drawn grey.
		Color color = BestScore > 0 ? Color.white : new Color(0.75f, 0.75f, 0.75f);
		return color;
	}

	public string GetInfo()
	{
		string info = string.Empty;

		info += "<color=#" + Card.ColorToHex(GetItemColor()) + ">";

		int new_notches = Card.GetChargeNotches();
		int old_notches = new_notches;
		if (Card && Card.Owner)
		{
			new_notches = Card.Owner.GetModifiedNotches(new_notches, Card);
		}

		// Red marks notches that the owner's modifiers raised, green marks notches they lowered,
		// and an unchanged count is shown plainly in parentheses.
		if (new_notches > old_notches)
		{
			info += string.Format("<color=#ff8888>({0})</color>", new_notches);
		}
		else if (new_notches < old_notches)
		{
			info += string.Format("<color=#88ff88>({0})</color>", new_notches);
		}
		else
		{
			info += string.Format("({0})", new_notches);
		}

		info += string.Format(" {0} : {1:0.##}\n", Card.Title.Localise(), GetModifiedBestScore());

		if (EffectScore != null)
		{
			info += EffectScore.GetInfo();
		}
		info += "</color>";
		return info;
	}
}
