/*
 * Counts arena wins only, optionally gated on a brag, and builds daily-quest text from
 * localisation keys composed out of the brag and the party requirement.
 */
using UnityEngine;

public class ObjectivePitVictories : ObjectivePitFights
{
	public override int OnPitVictory()
	{
        bool completed = false;
        // With a brag attached, a win counts only when the brag reports Completed; otherwise every
        // win counts.
        if (this.withBrag && this.brag != null)
        {
            completed = this.brag.Completed;
        }
        else
        {
            completed = true;
        }

        if ( completed )
		    return base.OnPitVictory();
        else
            return 0;
	}
	
	/// <summary>
	/// Defeats never count toward victories.
	/// </summary>
	public override int OnPitDefeat()
	{
		return 0;
	}

	public override string Description
	{
		get
		{
			if (IsDailyQuest())
				return GetDailyQuestDescription();
			else
				return GetRegularQuestDescription();
		}
	}
	
	public string GetRegularQuestDescription()
	{
		if (quantity > 1)
			return string.Format("Win {0} Arena fights".Localise("QS_ARENA_WINS"), quantity);
		return ("Win an Arena fight".Localise("QS_ARENA_WIN"));	
	}

	/// <summary>
	/// Keys start from DM_WIN_ARENA_BATTLES; a brag is checked before any requirement, so with a
	/// brag only the specific-hero case changes the key and a class requirement is ignored.
	/// </summary>
	public string GetDailyQuestDescription()
	{
		string description = string.Empty;
		string tag = string.Empty;
		Quest quest = GetComponent<Quest>();
		
		tag = "DM_WIN_ARENA_BATTLES";
					
		if (this.withBrag && this.brag != null)
		{
            if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
			{
				// E.g. DM_WIN_ARENA_BATTLES_HERO_SPECIFIC_ followed by the brag's TextTag,
				// formatted with quantity and the hero's name.
				tag += "_HERO_SPECIFIC_" + this.brag.TextTag;
				description = string.Format(tag.Localise(), quantity, quest.archetype.archetypeName.Localise());
			}
			else
			{
				tag += "_" + this.brag.TextTag;

                // Elemental-damage brags supply the localised element as the second format
                // argument.
                if (this.brag is SpecificElementalDamageBrag)
                    description = string.Format(tag.Localise(), quantity, ((SpecificElementalDamageBrag)this.brag).GetLocalisedElement());
                else
                    description = string.Format(tag.Localise(), quantity);
			}
		}
		else if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && quest.archetype)
		{
			tag += "_HERO_SPECIFIC";
			description = string.Format(tag.Localise(), quantity, quest.archetype.archetypeName.Localise());
		}
		else if (quest && quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
			tag += "_BRAG_CLASS_HEROES";
			description = string.Format(tag.Localise(), quantity, quest.archetypeClass.ToString().Localise());
		}
		else
		{
			description = string.Format(tag.Localise(), quantity);
		}
		return description;
	}
}
