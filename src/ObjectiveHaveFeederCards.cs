/*
 * Feeder-card objective that recounts the player's feeder cards, filtered by rarity when
 * specificRarity is set, and sets progress from that count.
 */
using UnityEngine;

public class ObjectiveHaveFeederCards : ObjectiveFeederCards
{
	public override int OnAddFeederCard(FeederCard c)
	{
		// Adding one card triggers a full recount instead of adding one, so progress matches the
		// current collection.
		return OnRefreshFeederCardCount();
	}

	public int OnRefreshFeederCardCount()
	{
		int count = specificRarity ? Session.Instance.Player.FeederCards.FindAll(x => x.rarity == rarity).Count : Session.Instance.Player.FeederCards.Count;

		// Passes count minus Progress. For example, 3 cards with Progress 1 passes 2.
		return AddProgress(count - Progress);
	}

	public override string Description
	{
		get
		{
			string description = string.Empty;
			if (specificRarity)
			{
				if (quantity > 1)
				{
                    description = string.Format("Have {0} {1} feeder cards".Localise("QS_HAVE_FEEDER_CARDS_RARITY"), quantity, Card.GetRarityString(rarity));
				}
				else
				{
                    description = string.Format("Have a {0} feeder card".Localise("QS_HAVE_FEEDER_CARD_RARITY"), Card.GetRarityString(rarity), quantity);
				}
			}
			else
			{
				if (quantity > 1)
				{
					description = string.Format("Have {0} feeder cards".Localise("QS_HAVE_FEEDER_CARDS"), quantity);
				}
				else
				{
					description = "Have a feeder card".Localise("QS_HAVE_FEEDER_CARD");
				}
			}

			return description;
		}
	}
}
