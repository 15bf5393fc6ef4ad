/*
 * Accepts any card, or only one type when specificCardType is set, and formats the upgrade mission
 * text.
 */
using UnityEngine;
using AdvancedInspector;

[System.Serializable]
public class MissionParametersUpgradeCards : MissionParametersBase<MissionParametersUpgradeCards>
{
	[Inspect]
	public bool specificCardType;
	
	/// <summary>
	/// The inspector shows this only while IsSpecificCardType returns true.
	/// </summary>
	[Inspect("IsSpecificCardType")]
	public Card.ECardType cardType ;


	bool IsSpecificCardType()
	{
		return specificCardType;
	}
	
	public bool Match(Card card)
	{
		if (specificCardType && card.CardType != cardType)
		{
			return false;
		}
		
		return true;
	}
	
	public override string GetMissionDescription (int quantity)
	{
		// Both branches share one key; without a type, the name uses -1 cast to ECardType.
		if (specificCardType)
			return string.Format(StringExtension.Localise ("MISSION_UPGRADE_CARDS"), quantity, Card.GetCardTypeNameForMission (cardType));
		else
			return string.Format(StringExtension.Localise ("MISSION_UPGRADE_CARDS"), quantity, Card.GetCardTypeNameForMission ((Card.ECardType)(-1)));
	}
}
