using UnityEngine;

/// <summary>
/// Sits on a card's root: when the card is drawn, PerkUp rolls the card's perk chance (which grows
/// with the card's level); a perked-up card also fires its effects marked with Perk. Effects of
/// ModifyPerkChance on the owner make the perk certain or impossible.
/// </summary>
public class PerkActivator : MonoBehaviour
{
	/// <summary>
	/// Status the perk gives, for the perk icon; None shows no icon.
	/// </summary>
	public Card.ECardEffect perkType = Card.ECardEffect.None;

	/// <summary>
	/// Chance in percent at level 0, scaled with the card's level by levelUpData.
	/// </summary>
	public int probability;
	public LevelUpData levelUpData;

	/// <summary>
	/// Localisation tag of the floater shown when a perked-up card fires its perk.
	/// </summary>
	public string activationText = "EFFECT_PERK_ACTIVATE";

	public bool PerkedUp { get; private set; }

	/// <summary>
	/// True when the perk came from the roll, so the card tells the player as it is charged; a
	/// forced perk stays silent.
	/// </summary>
	public bool NeedsToInformOfPerk { get; set; }

	public string ActivationText
	{
		get { return activationText.Localise(); }
	}

	/// <summary>
	/// Perk chance in percent (0-100) at the given card level.
	/// </summary>
	public int GetProbability(int level)
	{
		int value = probability;
		if (levelUpData != null)
		{
			value = levelUpData.ComputeLevelValue(level, probability);
		}
		return Mathf.Clamp(value, 0, 100);
	}

	public void PerkUp()
	{
		if (PerkedUp)
		{
			return;
		}

		Card card = GetComponent<Card>();
		int chance = GetProbability(card ? card.Level : 0);

		if (card && card.Owner)
		{
			foreach (ModifyPerkChance modifier in card.Owner.GetActiveEffectsOfType<ModifyPerkChance>(false))
			{
				chance = Mathf.Clamp(chance + modifier.GetDirectedAmount(), 0, 100);
			}
		}

		if (chance > 0 && Random.Range(0, 100) < chance)
		{
			PerkedUp = true;
			NeedsToInformOfPerk = true;
		}
	}

	public void ForcePerk()
	{
		PerkedUp = true;
		NeedsToInformOfPerk = false;
	}
}
