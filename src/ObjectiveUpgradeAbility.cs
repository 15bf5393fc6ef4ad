/*
 * Quest objective for upgrading hero abilities, built the same way as the unlock objective: the
 * target ability is stored by Id and restored through the resource manager, and an empty Id means
 * any ability. OnUpgradeAbility adds one step per matching upgrade event. OnRefreshAbilities
 * inspects the player's heroes at the archetype level cap to credit abilities that are already
 * maxed. The description names the ability or, for any ability, lists the quest's hero
 * requirement, and it appends the count when quantity is above 1.
 */
using UnityEngine;
using AdvancedInspector;

public class ObjectiveUpgradeAbility : ObjectiveBase
{
	protected class ObjectiveUpgradeAbilityConfig : ObjectiveConfig
	{
		public string ability = string.Empty;
	}
	public override void GetConfig(ref ConfigBase o)
	{
        if (o == null)
            o = new ObjectiveUpgradeAbilityConfig();
		
        base.GetConfig(ref o);
		
        ObjectiveUpgradeAbilityConfig objectiveUpgradeAbilityConfig = o as ObjectiveUpgradeAbilityConfig;
		objectiveUpgradeAbilityConfig.ability = ability == null ? string.Empty : ability.Id;
	}
	
	public override void LoadConfig(object o)
	{
        base.LoadConfig(o);
		
        ObjectiveUpgradeAbilityConfig objectiveUpgradeAbilityConfig = o as ObjectiveUpgradeAbilityConfig;
		// Reset before the lookup, so a blank or unknown Id falls back to counting any upgrade.
		ability = null;
		if(objectiveUpgradeAbilityConfig.ability != string.Empty)
		{
			ability = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbility>(objectiveUpgradeAbilityConfig.ability);
			if(ability == null)
			{
				APPDebug.LogError("Could not find ability with id " + objectiveUpgradeAbilityConfig.ability);
			}
		}
	}
	
	public override void ApplyConfigPatches()
	{
		if(Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ObjectiveUpgradeAbilityConfig>(this, false);
	}
	
	[Help(HelpType.Info,"Leave this to None if you want any upgrade to count")]
    public ArchetypeAbility ability;
	
    public override string Description
    {
        get
        {	
			string s = string.Empty;
			if(ability != null)
			{
				s = string.Format("Upgrade {0}".Localise("QS_UPGRADE_SPECIFIC_ABILITY"),ability.abilityName.Localise());
			}
			else
			{
				s = string.Format("Upgrade a Hero Ability".Localise("QS_UPGRADE_ANY_ABILITY"),quantity);
				
				// The hero requirement line is shown only when no specific ability is set.
				if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
				{
					s += ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_CLASS"),Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
				}
				else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
				{
					s += ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_ELEMENT"),Card.GetElementString(GetComponent<Quest>().archetypeElement));
				}
				else if(GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
				{
					s += ObjectiveBase.LINE_BREAK + string.Format("-{0}".Localise("QS_HERO_REQUIREMENT_SPECIFIC"),GetComponent<Quest>().archetype.archetypeName.Localise());
				}
			}
			
			if(quantity > 1)
			{
				// For a quantity of 3, this appends a line showing 3 times.
				s += ObjectiveBase.LINE_BREAK + string.Format("-{0} times".Localise("QS_N_TIMES"),quantity);
			}
            return (s);
        }
    }
    
    
	public int OnRefreshAbilities()
	{
		Quest q = GetComponent<Quest>();
		if(q)
		{
			// For a specific ability, one step is credited when a matching max-level hero has that
			// ability, owned by that hero, at or above its level cap.
			if(ability)
			{
				//loop thru archetypes
				foreach(Archetype a in Singleton<Session>.Instance.Player.Archetypes)
				{
					//check they're at max level
					if(q.IsHeroCorrect(a) && a.Level == Singleton<Session>.Instance.Player.ArchetypeLevelCap)
					{						
						foreach (ArchetypeAbility aa in a.Abilities)
						{
						    // Comparing aa.Archetype.Id with the hero skips abilities whose owner
						    // is a different archetype.
						    if(a.Id == aa.Archetype.Id && aa.Id == ability.Id)
							{
								if(aa.Level >= aa.LevelCap)
								{
									// Returns on the first hit, so one refresh adds at most one
									// step.
									return AddProgress(1);
								}
							}
						}
					}
				}
			}
			else 
			{
				//check if complete
				bool completed = false;
				// atMaxLevel records that some matching hero is at the level cap; completed is set
				// when any ability of such a hero is below its own cap.
				bool atMaxLevel = false;
				foreach(Archetype a in Singleton<Session>.Instance.Player.Archetypes)
				{
					//check they're at max level
					if(q.IsHeroCorrect(a) && a.Level == Singleton<Session>.Instance.Player.ArchetypeLevelCap)
					{
						atMaxLevel = true;
						foreach (ArchetypeAbility aa in a.Abilities)
						{
						    if(aa.Level < aa.LevelCap)
							{
								// Example: with two matching capped heroes, if one has an ability
								// below its cap, completed becomes true and nothing is added, even
								// if the other hero is fully maxed.
								completed = true;
							}
						}
					}
				}
				
				// Progress needs a matching max-level hero with every ability at its cap.
				if(atMaxLevel && !completed)
				{
					return AddProgress(1);
				}
			}
		}
		return 0;
	}
	
	public int OnUpgradeAbility(Archetype archetype, ArchetypeAbility unlocked_ability)
	{
		// A null ability accepts any upgrade; unlike the unlock objective, no onboarding event is
		// sent.
		if(ability == null || unlocked_ability.Id == ability.Id)
		{
			return AddProgress(1);
		}
		return 0;
	}
	
	public override void Go()
	{
		Singleton<TavernUI>.Instance.OpenUpgradeScreen(GetComponent<Quest>().archetype);
	}
}
