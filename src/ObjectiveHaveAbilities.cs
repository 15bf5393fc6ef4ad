/*
 * Objective that tracks how many abilities of one type the player's eligible heroes have. The type
 * is saved in config as its enum name and chooses the description text. OnRefreshAbilities
 * recomputes the total from the player's heroes on each call instead of adding increments.
 */
using UnityEngine;

public class ObjectiveHaveAbilities : ObjectiveBase
{
	public ArchetypeAbility.AbilityType abilityType;

    protected class ObjectiveHaveAbilityConfig : ObjectiveConfig
    {
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ArchetypeAbility.AbilityType abilityType;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null) o = new ObjectiveHaveAbilityConfig();
        base.GetConfig(ref o);
        ObjectiveHaveAbilityConfig config = (ObjectiveHaveAbilityConfig)o;
        config.abilityType = abilityType;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ObjectiveHaveAbilityConfig config = (ObjectiveHaveAbilityConfig)o;
        abilityType = config.abilityType;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null) ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveHaveAbilityConfig>(this);
    }

	public override string Description
	{
		get
		{
			switch (abilityType)
			{
			case ArchetypeAbility.AbilityType.Trait:
				return string.Format("QS_HAVE_ABILITY_TRAIT".Localise(), quantity);
			case ArchetypeAbility.AbilityType.Active:
				return string.Format("QS_HAVE_ABILITY_ACTIVE".Localise(), quantity);
			case ArchetypeAbility.AbilityType.Passive:
				return string.Format("QS_HAVE_ABILITY_PASSIVE".Localise(), quantity);
			}

			// Any ability type other than the three handled cases gets an empty description.
			return string.Empty;
		}
	}

	public int OnRefreshAbilities()
	{
		Quest quest = GetComponent<Quest>();

		int count = 0;
		// Without a Quest component the count stays 0, so the call below moves progress back
		// toward zero.
		if (quest)
		{
			foreach(Archetype archetype in Session.Instance.Player.Archetypes)
			{
                if (quest.IsHeroCorrect(archetype))
                {
                    foreach (ArchetypeAbility ability in archetype.Abilities)
                    {
                        // An ability counts only if it has the configured type and a Level of 0 or
                        // above, across every hero that the quest's IsHeroCorrect accepts.
                        if (this.abilityType == ability.abilityType &&
                            ability.Level >= 0)
                        {
                            count++;
                        }
                    }
                }
			}
		}

		// Passes the gap between the new count and the current Progress. For example, Progress 2
		// with 5 matching abilities passes 3, and with 1 matching ability passes -1.
		return AddProgress(count - Progress);
	}
	
	public override void Go()
	{
		TavernUI.Instance.OpenUpgradeScreen(GetComponent<Quest>().archetype);
	}
}
