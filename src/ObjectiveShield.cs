/*
 * Turns shielding into quest progress: each shield event adds its full amount, whoever shielded
 * and whoever received it. Go opens the dungeon picker with SetUpTeam as its callback.
 */
using UnityEngine;

public class ObjectiveShield : ObjectiveBase
{
	public int OnShield(Combatant shielder, int amount, Combatant c)
	{
		return AddProgress(amount);
	}

	public override void	Go()
	{
		GoToRelevantDungeonUI.Open(()=>{SetUpTeam();});
	}

	public override string Description
	{
		get
		{
			string description = string.Format("MISSION_SHIELD".Localise(), quantity);
			// One party-requirement line is appended for a specific hero, class or element; other
			// requirement values leave the mission text as is.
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
