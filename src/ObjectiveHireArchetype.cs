/*
 * Counts hired heroes that satisfy the quest's party requirement. ObjectiveArchetype holds the
 * shared matching and requirement text, read from the Quest on the same object;
 * ObjectiveHireArchetype adds the tavern wording and routes Go either to onboarding or to the
 * tavern hire screen.
 */
using Onboarding;
using UnityEngine;

public abstract class ObjectiveArchetype : ObjectiveBase
{
	/// <summary>
	/// A hire adds 1 when it meets the active requirement or when the requirement is none of the
	/// three kinds; a hero failing an active requirement adds nothing.
	/// </summary>
	public virtual int OnHireArchetype(Archetype a)
	{
		// Specific archetype match
		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype && GetComponent<Quest>().archetype.Id == a.Id)
			return AddProgress(1);
		// Archetype class match
		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass && GetComponent<Quest>().archetypeClass == a.archetypeClass)
			return AddProgress(1);
		// Archetype element match
		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement && a.combatantPrefab.Elements.Contains(GetComponent<Quest>().archetypeElement))
			return AddProgress(1);
		// No requirement
		if (GetComponent<Quest>().partyRequirement != Quest.PartyRequirement.SpecificArchetype && GetComponent<Quest>().partyRequirement != Quest.PartyRequirement.ArchetypeClass && GetComponent<Quest>().partyRequirement != Quest.PartyRequirement.ArchetypeElement)
			return AddProgress(1);
		return 0;
	}
	
	/// <summary>
	/// Only class and element requirements produce text, each starting with LINE_BREAK so callers
	/// can append it; the specific-hero case yields nothing here, and Description names that hero
	/// in its main sentence instead.
	/// </summary>
	public string GetRequirementString()
	{
		string description = string.Empty;
		
		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			description += LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			description += LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
			
		return description;
	}
}

public class ObjectiveHireArchetype : ObjectiveArchetype
{	
	public override string Description
	{
		get
		{
			string description = string.Empty;
			
			// A specific hero takes precedence over quantity when choosing the sentence.
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
				description = string.Format("Hire {0} from the Tavern".Localise("QS_HIRE_SPECIFIC_HERO"), GetComponent<Quest>().archetype.archetypeName.Localise());
			else if (quantity > 1)
				description = string.Format("Hire {0} new Heroes from the Tavern".Localise("QS_HIRE_HEROES"), quantity);
			else
				description = ("Hire a Hero from the Tavern".Localise("QS_HIRE_HERO"));

			return description + GetRequirementString();
		}
	}

	public override void	Go()
	{
		// If onboarding takes the event, the quest UI is told to quit instead of opening the hire
		// screen.
		if (!OnboardingManager.Instance.SendEvent("ObjectiveOpenTavernScreen"))
			TavernUI.Instance.OpenHireScreen(GetComponent<Quest>().archetype);
		else
			QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
	}
}
