/*
 * Checks cards against a minimum level and an optional type, and builds the localised mission text
 * from those same settings.
 */
using UnityEngine;
using AdvancedInspector;

[System.Serializable]
public class MissionParametersHaveCards : MissionParametersBase<MissionParametersHaveCards>
{
	public bool specificCardType;

	[Inspect("IsSpecificCardType")]
	public Card.ECardType cardType ;

	public int level;

	bool IsSpecificCardType()
	{
		return specificCardType;
	}

	public bool Match(Card card)
	{
		// Cards below level fail, whatever their type.
		if (card.Level < level)
		{
			return false;
		}

		if (specificCardType && card.CardType != cardType)
		{
			return false;
		}

		return true;
	}

	public override string GetMissionDescription (int quantity)
	{
		// The text shows level plus one, so a stored 0 displays as 1.
		if (specificCardType)
			return string.Format( StringExtension.Localise ("MISSION_HAVE_CARDS_OF_TYPE"), quantity, Card.GetCardTypeNameForMission (cardType), level + 1);
		else
			return string.Format( StringExtension.Localise ("MISSION_HAVE_CARDS"), quantity, level + 1);
	}
}
