/*
 * Drives an enemy combatant's card choice each frame: once the game manager reports it ready, it
 * scores its inactive child cards, picks one and a target, and sends a UseCard message. Update
 * holds back while the performer is mid-action or an on-ally-death card still has a target.
 * ComputeCardScores keeps the CardScores dictionary in step with the current inactive cards and
 * normalises their best scores. Update then chooses the card with the highest modified score. It
 * falls back to a random playable card and random enemy when scoring yields nothing.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class CombatantAI : MonoBehaviour
{
	///////////////////////////////////////////////////////////////////////////
	//
	//  Initialization
	//  
	void Awake()
	{
		// Defaults set in Awake, so any value assigned after Awake replaces them.
		AutoUseTrait = true;
		AggressionModifier = 0.0f;
	}
	void Start()
	{
		// Cached here; Update expects both fields set before its first run.
		Combatant = GetComponent<Combatant>();
		CardScores = new Dictionary<Card, CardScore>();
	}

	///////////////////////////////////////////////////////////////////////////
	//
	//  Configuration
	//  
	public float AggressionModifier
	{
		get;
		set;
	}

	public bool AutoUseTrait
	{
		get;
		set;
	}

	///////////////////////////////////////////////////////////////////////////
	//
	//  Monobehaviour
	//  
	private void Update()
	{
		if (Combatant.CardInPlay == null)
		{
			Combatant.RefillHand();
		}

		if (Combatant == null)
		{
			Combatant = GetComponent<Combatant>();
			APPDebug.LogError(string.Format("AI with null Combatant {0} {1} [{2}]", this, Combatant, DungeonFlow.Instance.GameMode));
		}
		if (Combatant != null && Combatant.Performer == null)
		{
			APPDebug.LogError(string.Format("AI with null Performer {0} {1} [{2}]", this, Combatant, DungeonFlow.Instance.GameMode));
		}
		if (Combatant.Performer && Combatant.Performer.IsPerformingAction())
		{
			// Don't pick a new card if we're in the middle of one
			return;
		}

		// Wait until we've played all on-death cards for each ally
		ArchetypeAbilityPlayCard[] playCards = Combatant.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
		// Any on-ally-death play card with a non-negative level and a pending target ends this
		// frame's turn early, so the AI does not pick a new card until that target is cleared.
		for (int i = 0; i < playCards.Length; i++)
		{
			ArchetypeAbilityPlayCard playCard = playCards[i];
			if (playCard.Ability && playCard.Ability.Level >= 0 && playCard.playCondition == global::ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead)
			{
				if (playCard.target != null)
				{
					return;
				}
			}
		}

		if (!GameFlow.Instance.DebugActions && Game.Instance.GameManager.IsCombatantReadyToPlayCard(Combatant, true))
		{
			Card cardToUse = null;
			bool scoringEnabled = true;
			if (scoringEnabled)
			{
				ComputeCardScores();

				// During onboarding the choice ignores scores: the first inactive card in child
				// order is used and the target is left as it was.
				if (!Onboarding.OnboardingManager.Instance.HasCompleted("FixEnemyCardOrder"))
				{
					// enemies use their cards in a fixed order until FixEnemyCardOrder is completed
					var card = Combatant.GetComponentsInChildren<Card>().ToList<Card>();
					card.RemoveAll(x => !(x.CurrentState == Card.ECardState.Inactive));

					if (card.Count > 0)
					{
						cardToUse = card[0];
					}
				}
				else
				{
					if (Combatant.UI && GameFlow.Instance.DebugAIScoring)
					{
						Combatant.UI.AIInfo.text = this.GetCardScoreInfo();
					}
					// The sum is used only to test whether any card scored above zero; ScaleScore
					// currently returns its input unchanged.
					float total = 0.0f;
					foreach (CardScore info in CardScores.Values)
					{
						total += ScaleScore(info.GetModifiedBestScore());
					}

					if (total > 0.0f)
					{
						bool chooseSum = true;

						CardScore chosenScore = null;
						if (chooseSum == false)
						{
							float pick = total * Random.value;
							foreach (CardScore pair in CardScores.Values)
							{
								if (pair.GetModifiedBestScore() > 0.0f)
								{
									pick -= ScaleScore(pair.GetModifiedBestScore());
									if (pick <= 0.00001f)
									{
										chosenScore = pair;
										break;
									}
								}
							}
						}
						else
						{
							// Starting at -1 means any non-negative score is taken; on ties the
							// first card in dictionary order is kept.
							float highest = -1.0f;
							foreach (CardScore pair in CardScores.Values)
							{
								if (pair.GetModifiedBestScore() > highest)
								{
									chosenScore = pair;
									highest = pair.GetModifiedBestScore();
								}
							}
						}

						if (chosenScore != null)
						{
							AIAction action = chosenScore.GetWeightedBestAction();
							if (action != null)
							{
								Combatant.TargetCombatant = action.Target;
								cardToUse = action.Card;
							}
							else
							{
								APPDebug.LogError("Thing with best score has no action!");
							}
						}

						// Reached when the best score has no action; a random enemy and a random
						// playable card are used instead.
						if (cardToUse == null)
						{
							APPDebug.LogError(Combatant + " AI failed to select a card");
							List<Combatant> enemies = Game.Instance.GetEnemies(Combatant.Faction);
							if (enemies.Count > 0)
							{
								Combatant.TargetCombatant = enemies[Random.Range(0, enemies.Count)];
							}
							cardToUse = this.SelectCard();
						}
					}
					else
					{
						List<Combatant> enemies = Game.Instance.GetEnemies(Combatant.Faction);
						if (enemies.Count > 0)
						{
							Combatant.TargetCombatant = enemies[Random.Range(0, enemies.Count)];
						}
						cardToUse = this.SelectCard();
					}
				}
			}
			else
			{
				List<Combatant> enemies = Game.Instance.GetEnemies(Combatant.Faction);
				if (enemies.Count > 0)
				{
					Combatant.TargetCombatant = enemies[Random.Range(0, enemies.Count)];
				}
				cardToUse = this.SelectCard();
			}
			if (cardToUse)
			{
				// The chosen card's score is dropped so a fresh CardScore is built when it becomes
				// inactive again.
				CardScores.Remove(cardToUse);
				// pick a random character to deal with, for cards with no combatant target (EX: silence)
				if (Combatant.TargetCombatant == null)
				{
					// Only runs when no target came from scoring; a random valid target of the
					// card's primary effect is picked.
					Targeting primaryEffect = cardToUse.GetPrimaryEffect();
					if (primaryEffect)
					{
						List<Combatant> targets = primaryEffect.GetPotentialCombatantTargets(Combatant);
						if (targets.Count > 0)
						{
							Combatant.TargetCombatant = targets[Random.Range(0, targets.Count)];
						}
					}
				}
				// Unity calls every component on this GameObject that defines UseCard, passing the
				// card.
				this.SendMessage("UseCard", cardToUse);
			}
		}
		else
		{
			// Reset whenever the combatant is not ready to play.
			this.ThinkingTime = 0.0f;
		}
	}

	static public float ScaleScore(float score)
	{
		return score;
	}

	/// <summary>
	/// Returns the first child card with the same Id as c, or null if none matches.
	/// </summary>
	Card SelectCard(Card c)
	{
		List<Card> fightingCardList = Combatant.GetComponentsInChildren<Card>().ToList<Card>();
		foreach (var card in fightingCardList)
		{
			if (c.Id == card.Id)
			{
				return card;
			}
		}

		return null;
	}

	public void ComputeCardScores()
	{
		// Keys are collected first because a Dictionary cannot be changed while it is being
		// enumerated.
		List<Card> removeList = new List<Card>();
		foreach (KeyValuePair<Card, CardScore> pair in CardScores)
		{
			if (pair.Key == null)
			{
				removeList.Add(pair.Key);
			}
			if (pair.Key.CurrentState != Card.ECardState.Inactive)
			{
				removeList.Add(pair.Key);
			}
		}
		foreach (Card card in removeList)
		{
			CardScores.Remove(card);
		}

		// Only cards in the Inactive state are scored; new cards get a CardScore, and every scored
		// card is recomputed.
		var cards = Combatant.GetComponentsInChildren<Card>().ToList<Card>();
		cards.RemoveAll(x => !(x.CurrentState == Card.ECardState.Inactive));

		for (int i = 0; i < cards.Count; ++i)
		{
			Card card = cards[i];
			if (!CardScores.ContainsKey(card))
			{
				CardScore cs = new CardScore(this, card);
				CardScores.Add(card, cs);
			}
			CardScores[card].ComputeScore();
		}
		// The loop runs once, for type index 0, and rescales only when that type is Attack.
		for (int cardTypeIndex = 0; cardTypeIndex < 1; ++cardTypeIndex)
		{
			Card.ECardType cardType = (Card.ECardType)cardTypeIndex;
			if (cardType == Card.ECardType.Attack)
			{
				float maxCurrentScore = 0.0f;
				for (int cardIndex = 0; cardIndex < cards.Count; ++cardIndex)
				{
					Card card = cards[cardIndex];
					if (!card.LimitBreak && card.CardType == cardType && CardScores.ContainsKey(card) && CardScores[card].BestScore > maxCurrentScore)
					{
						maxCurrentScore = CardScores[card].BestScore;
					}
				}
				if (maxCurrentScore > 0.0f)
				{
					// Non-limit-break cards of this type are divided by the highest score; e.g.
					// best scores 4 and 2 become 1.0 and 0.5. Limit-break cards keep their raw
					// score.
					float maxScoreScale = 1.0f / maxCurrentScore;
					for (int cardIndex = 0; cardIndex < cards.Count; ++cardIndex)
					{
						Card card = cards[cardIndex];
						if (!card.LimitBreak && card.CardType == cardType && CardScores.ContainsKey(card))
						{
							CardScores[card].BestScore *= maxScoreScale;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Builds one AIAction per card and scored combatant, skipping cards whose overall score is not
	/// positive.
	/// </summary>
	public List<AIAction> GatherScores()
	{
		List<AIAction> actions = new List<AIAction>();
		foreach (CardScore score in CardScores.Values)
		{
			foreach (CombatantScore comScore in score.EffectScore.CombatantScores)
			{
				if (score.Score > 0.0f)
				{
					actions.Add(new AIAction(score.Card, comScore.Combatant, score.Score, comScore.Score));
				}
			}
		}
		return actions;
	}

	public Card SelectCard()
	{
		// keep only charged, enabled and inactive cards
		var cards = Combatant.GetComponentsInChildren<Card>().ToList<Card>();
		// A card qualifies if it has no Charge or a charge of at least 1, has no DisableCard in
		// its children, and is Inactive.
		cards = cards.FindAll(x => (x.gameObject.GetComponent<Charge>() == null || x.gameObject.GetComponent<Charge>().Value >= 1.0f) &&
			x.gameObject.GetComponentInChildren<DisableCard>() == null && x.CurrentState == Card.ECardState.Inactive);

		if (cards.Count > 0)
		{
			// select an available card at random
			float pick = Random.value * cards.Count;
			Card chosen = null;
			foreach (Card card in cards)
			{
				--pick;
				if (pick <= 0.0f)
				{
					chosen = card;
					break;
				}
			}
			return chosen;
		}
		return null;
	}

	/// <summary>
	/// Joins every card's score info with blank lines between, for the debug AI display in Update.
	/// </summary>
	public string GetCardScoreInfo()
	{
		string info = string.Empty;
		foreach (CardScore ScoreInfo in CardScores.Values)
		{
			info += ScoreInfo.GetInfo() + "\n\n";
		}
		return info;
	}

	///////////////////////////////////////////////////////////////////////////
	//
	//  Members 
	//  
	private Combatant Combatant;
	Dictionary<Card, CardScore> CardScores;
	private float ThinkingTime;
}
