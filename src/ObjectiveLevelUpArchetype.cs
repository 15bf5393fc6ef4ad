/*
 * Adds one progress per hero level-up and builds text that reflects the quest's party requirement.
 * Go defers to onboarding when it takes the event and otherwise opens the dungeon picker.
 */
using UnityEngine;

public class ObjectiveLevelUpArchetype : ObjectiveBase
{
	/// <summary>
	/// The levelled archetype is not checked against the requirement.
	/// </summary>
	public int OnArchetypeLevelUp(Archetype archetype)
	{
		return (AddProgress(1));
	}

	public override void	Go()
	{
        if (!Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenDungeon"))
			GoToRelevantDungeonUI.Open(()=>{SetUpTeam();});
        else
            QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
	}
	
	public override string Description
	{
		get
		{
            string description = string.Empty;
			
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				// Specific heroes get their own keys, with or without a count.
				if (quantity > 1)
					description = string.Format("Level up {0} {1} times".Localise("QS_LEVEL_UP_SPECIFIC_ARCHETYPE_TIMES"), GetComponent<Quest>().archetype.archetypeName.Localise(), quantity);
				else
					description = string.Format("Level up {0}".Localise("QS_LEVEL_UP_SPECIFIC_ARCHETYPE"), GetComponent<Quest>().archetype.archetypeName.Localise());
			}
			else
			{
				if (quantity > 1)
					description = string.Format("Level up a Hero {0} times".Localise("QS_LEVEL_UP_ARCHETYPE_TIMES"), quantity);
				else
					description = string.Format("Level up a Hero".Localise("QS_LEVEL_UP_ARCHETYPE"), quantity);
			}

			// Class and element are appended as bare names after a line break, without the
			// prefixed requirement keys used by other objectives.
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
				description += LINE_BREAK + Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass);
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
				description += LINE_BREAK + Card.GetElementString(GetComponent<Quest>().archetypeElement);
				
			return description;
		}
	}
}
