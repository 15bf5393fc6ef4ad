/*
 * AIAction pairs a card with a target, and its FinalScore is the product of the two scores, for
 * example 0.5 × 0.8 = 0.4. CombatantScore.GetInfo prints the first character of the localised
 * title and the score to at most two decimals; with the "#.##" format, a score of 0 prints as
 * empty.
 */
using UnityEngine;
using System.Linq;

public class AIAction
{
	public Card Card;
	public Combatant Target;
	public float CardScore;
	public float TargetScore;

	public AIAction (Card card, Combatant target, float card_score, float target_score)
	{
		Card = card;
		Target = target;
		CardScore = card_score;
		TargetScore = target_score;
	}

	public float FinalScore {
		get {
			return CardScore * TargetScore;
		}
	}
}

public class CombatantScore
{
	public Combatant Combatant;
	public float Score;

	public CombatantScore (Combatant combatant, float score)
	{
		Combatant = combatant;
		Score = score;
	}
	
	public string GetInfo ()
	{
		if (Combatant) {
			return string.Format ("{0}:{1:#.##}", Combatant.Title.Localise ().ToArray () [0], Score);
		}
		return string.Format ("{1:#.##}", ("Card Targeting").Localise (), Score);
	}
}
