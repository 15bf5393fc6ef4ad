/*
 * Turns healing into quest progress: each heal event adds its full amount, whoever healed and
 * whoever was healed. Go opens the dungeon picker with SetUpTeam as its callback, and Description
 * adds a party-requirement line.
 */
using UnityEngine;

public class ObjectiveHeal : ObjectiveBase
{
	public int OnHeal(Combatant healer, int amount, Combatant c)
	{
		return AddProgress(amount);
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(()=>{SetUpTeam();});
	}

	public override string Description
	{
		get
		{
			string description = string.Format("MISSION_HEAL".Localise(), quantity);
			// At most one requirement line is added; other partyRequirement values leave the
			// mission text alone.
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
				description += LINE_BREAK + string.Format("-Using {0}".Localise("QS_PARTY_REQUIREMENT_USING_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
				description += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
				description += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
			
			return description;
		}
	}
}
