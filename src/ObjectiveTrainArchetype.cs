/*
 * Quest objective that counts hero training. It builds a localised description from the owning
 * Quest's party requirement and quantity. It adds progress for each trained hero that meets that
 * requirement. The Quest component on the same object holds the requirement, archetype, class and
 * element that both the text and the matching read. Go opens the tavern upgrade screen for the
 * quest's archetype.
 */
using System;

public class ObjectiveTrainArchetype : ObjectiveBase
{
    public override string Description
    {
        get
        {
			string s = string.Empty;
			// A quantity above 1 picks the counted wording; 1 or less uses the single-train
			// wording.
			if(quantity > 1)
			{
				if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
				{
					s = string.Format("Train {0} {1} times".Localise("QS_TRAIN_SPECIFIC_HERO_TIMES"),GetComponent<Quest>().archetype.archetypeName.Localise(), quantity); 
				}else
				{ 
					s = string.Format("Train a hero {0} times".Localise("QS_TRAIN_HERO_TIMES"),quantity); 
				}
			}
			else
			{
				if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
				{
					s = string.Format("Train {0}".Localise("QS_TRAIN_SPECIFIC_HERO"),GetComponent<Quest>().archetype.archetypeName.Localise()); 	
				}
				else
				{
					s = "Train a hero".Localise("QS_TRAIN_HERO"); 
				}
			}
			
			// Class and element requirements go on an extra line after the main text; a specific
			// hero is already named in the main text, so nothing more is added for it.
			if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
			{
				s += ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_CLASS"),Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
			} else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
			{
				s += ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_ELEMENT"),Card.GetElementString(GetComponent<Quest>().archetypeElement));
			}
			return s;
        }
    }
    
    
	/// <summary>
	/// Returns whatever AddProgress returns for one step, or 0 when the hero does not match; with
	/// no class, element or specific hero requirement any hero counts.
	/// </summary>
	public int OnTrainArchetype(Archetype a)
	{
		if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
		{
			if(GetComponent<Quest>().archetype.Id == a.Id)
			{
				return AddProgress(1);
			}
		}
		else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
			if(GetComponent<Quest>().archetypeClass == a.archetypeClass)
			{
				return AddProgress(1);
			}
		}
		else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
		{
			// The element check passes if any of the hero's combatant elements equals the required
			// one.
			if(a.combatantPrefab.Elements.Contains(GetComponent<Quest>().archetypeElement))
			{
				return AddProgress(1);
			}
		}
		else
		{
			return AddProgress(1);
		}
		// Reached only when a requirement is set and the hero fails it.
		return 0;
	}
	
	public override void Go()
	{
		Singleton<TavernUI>.Instance.OpenUpgradeScreen(GetComponent<Quest>().archetype);
	}
}
