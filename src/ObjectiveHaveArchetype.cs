/*
 * Objective for owning heroes that meet the quest's party requirement, optionally at or above a
 * minimum level. The config adds the level to the inherited fields. OnRefreshArchetypes recounts
 * matching heroes to set progress, while OnHireArchetype and OnArchetypeLevelUp react to single
 * events. Go checks whether the player already has enough matching heroes and then chooses between
 * the tavern's upgrade and hire screens.
 */
using UnityEngine;
using System.Collections.Generic;

public class ObjectiveHaveArchetype : ObjectiveArchetype
{
	/// <summary>
	/// The description shows level + 1, so a stored level of 2 reads as Level 3 or above.
	/// </summary>
	public int level;

    protected class ObjectiveHaveArchetypeConfig : ObjectiveConfig
    {
        public int level;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null) o = new ObjectiveHaveArchetypeConfig();
        base.GetConfig(ref o);
        ObjectiveHaveArchetypeConfig config = (ObjectiveHaveArchetypeConfig)o;
        config.level = level;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ObjectiveHaveArchetypeConfig config = (ObjectiveHaveArchetypeConfig)o;
        level = config.level;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null) ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveHaveArchetypeConfig>(this);
    }

	public override string Description
	{
		get
		{
			string description = string.Empty;
			// The wording depends on the party requirement. SpecificArchetype names the hero;
			// otherwise the text states a count, using the singular form when quantity is 1 or
			// less.
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
                description = string.Format("Have {0} in your party".Localise("QS_HAVE_SPECIFIC_HERO"), GetComponent<Quest>().archetype.archetypeName.Localise());
			}
			else if (quantity > 1)
			{
				description = string.Format("Have {0} Heroes in your party".Localise("QS_HAVE_HEROES"), quantity);
			}
			else
			{
				description = "Have a Hero in your party".Localise("QS_HAVE_HERO");
			}

			// A level of 0 adds no level line.
			if (level > 0)
			{
				description += LINE_BREAK + string.Format("-Level {0} or above".Localise("QS_HERO_REQUIREMENT_LEVEL"), level + 1);
			}

			return description + GetRequirementString();
		}
	}

    public override int OnHireArchetype(Archetype a)
    {
        // When a minimum level is set, hiring alone never counts; progress then comes from
        // level-ups or the refresh.
        if (level > 0)
        {
            return 0;
        }
        return base.OnHireArchetype(a);
    }

	public int OnArchetypeLevelUp(Archetype archetype)
	{
		// Matches only when the hero's Level equals level exactly, so a hero already above that
		// level adds nothing here.
		if (archetype.Level == level)
		{
			return AddProgress();
		}

		return 0;
	}

	public int OnRefreshArchetypes()
	{
		// Each branch filters the player's heroes by the party requirement plus Level >= level,
		// then passes the count minus Progress. For example, Progress 1 with 3 matching heroes
		// passes 2.
		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
		{
			List<Archetype> archetypes = Session.Instance.Player.Archetypes.FindAll(x => 
			x.Id == GetComponent<Quest>().archetype.Id &&
			x.Level >= level);

			return AddProgress(archetypes.Count - Progress);
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
			List<Archetype> archetypes = Session.Instance.Player.Archetypes.FindAll(x =>
				x.archetypeClass == GetComponent<Quest>().archetypeClass && x.Level >= level);

			return AddProgress(archetypes.Count - Progress);
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
		{
			List<Archetype> archetypes = Session.Instance.Player.Archetypes.FindAll(x =>
			x.elements.Contains(GetComponent<Quest>().archetypeElement) &&
			x.Level >= level);

			return AddProgress(archetypes.Count - Progress);
		}
		else
		{
			List<Archetype> archetypes = Session.Instance.Player.Archetypes.FindAll(x =>
			x.Level >= level);

			return AddProgress(archetypes.Count - Progress);
		}
	}

	public override void Go ()
	{
		// Unlike the refresh, these checks ignore level. SpecificArchetype only needs the hero to
		// be owned; the other requirements need at least quantity matching heroes.
		bool hasRequirement = false;

		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
		{
			if (Session.Instance.Player.Archetypes.Find(x => x.Id == GetComponent<Quest>().archetype.Id) != null)
			{
				hasRequirement = true;
			}
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
            List<Archetype> archetypes = Session.Instance.Player.Archetypes.FindAll(x =>
                x.archetypeClass == GetComponent<Quest>().archetypeClass);

			if (archetypes.Count >= quantity)
			{
				hasRequirement = true;
			}
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
		{
            List<Archetype> archetypes = Session.Instance.Player.Archetypes.FindAll(x =>
				x.elements.Contains(GetComponent<Quest>().archetypeElement));
			
			if (archetypes.Count >= quantity)
			{
				hasRequirement = true;
			}
		}
		else
		{
			if (Session.Instance.Player.Archetypes.Count >= quantity)
			{
				hasRequirement = true;
			}
		}

        // In campaign mode the campaign tap and then the tavern tap run before a tavern screen is
        // opened below.
        if (WorldMap.Instance.Campaign)
        {
            WorldMap.Instance.OnCampaignTapped();
            WorldMap.Instance.OnTavernTapped();
        }
        
		// Do we already have a valid archetype in our party to level up?
		if (hasRequirement)
		{
			// A specific hero opens its own upgrade screen; every other requirement opens the
			// general upgrade screen.
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
			{
				TavernUI.Instance.OpenUpgradeScreen(GetComponent<Quest>().archetype);
			}
			else
			{
				TavernUI.Instance.OpenUpgradeScreen();
			}
		}
		else
		{
			// When there are too few matching heroes, the player is sent to the hire screen.
			TavernUI.Instance.OpenHireScreen();
		}
	}
}
