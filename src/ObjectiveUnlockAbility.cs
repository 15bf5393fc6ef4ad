/*
 * Quest objective for unlocking hero abilities, optionally limited to one ArchetypeAbility. The
 * chosen ability is saved to its config as an Id and restored by looking that Id up in the
 * resource manager; an empty Id means any ability. Progress comes from OnUnlockAbility for each
 * unlock event, or from OnRefreshAbilities, which scans the player's existing heroes. The
 * description adds the quest's hero requirement as an extra line.
 */
using UnityEngine;
using AdvancedInspector;

public class ObjectiveUnlockAbility : ObjectiveBase
{
	protected class ObjectiveUnlockAbilityConfig : ObjectiveConfig
	{
		public string ability = string.Empty;
	}
	public override void GetConfig(ref ConfigBase o)
	{
        // Creating this subclass when no config is passed lets the base fill its shared fields,
        // and the cast below still finds this type.
        if (o == null)
            o = new ObjectiveUnlockAbilityConfig();

		base.GetConfig(ref o);
		
		ObjectiveUnlockAbilityConfig config = o as ObjectiveUnlockAbilityConfig;
		config.ability = ability == null ? string.Empty : ability.Id;
	}
	
	public override void LoadConfig(object o)
	{
        base.LoadConfig(o);
		
        ObjectiveUnlockAbilityConfig objectiveUnlockAbilityConfig = o as ObjectiveUnlockAbilityConfig;
		// Cleared first, so an empty Id or a failed lookup leaves the objective counting any
		// ability.
		ability = null;
		if(objectiveUnlockAbilityConfig.ability != string.Empty)
		{
			ability = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbility>(objectiveUnlockAbilityConfig.ability);
			if(ability == null)
			{
				APPDebug.LogError("Could not find ability with id " + objectiveUnlockAbilityConfig.ability);
			}
		}
	}
	
	public override void ApplyConfigPatches()
	{
		if(Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ObjectiveUnlockAbilityConfig>(this, false);
	}
	
	[Help(HelpType.Info,"Leave this to None if you want any unlock to count")]
    public ArchetypeAbility ability;
	
    public override string Description
    {
        get
        {	
			string s = string.Empty;			
			if(ability != null)
			{
				s = string.Format("Unlock {0}".Localise("QS_UNLOCK_ABILITY"),ability.abilityName.Localise());
			}
			else
			{
				// Without a specific ability, the quantity is shown as the number of abilities to
				// unlock.
				s = string.Format("Unlock {0} abilities".Localise("QS_UNLOCK_ABILITIES"),quantity);
			}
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
            return (s);
        }
    }
    
    
	public int OnRefreshAbilities()
	{
		Quest q = GetComponent<Quest>();
		// With no specific ability this scan adds nothing; only a matching hero that already holds
		// that ability counts.
		if(ability != null && q)
		{
			foreach(Archetype a in Singleton<Session>.Instance.Player.Archetypes)
			{
				if(q.IsHeroCorrect(a))
				{
		            foreach (ArchetypeAbility aa in a.Abilities)
		            {
		                // An ability level of 0 or more counts as unlocked, and the first match
		                // returns, so one refresh adds at most one step.
		                if(ability.Id == aa.Id && aa.Level >= 0)
						{
		            		return AddProgress(1);
						}
		            }
				}
			}
		}
		return 0;
	}
	
	public int OnUnlockAbility(Archetype archetype, ArchetypeAbility unlocked_ability)
	{
		// A null ability accepts every unlock, and the onboarding event is sent before progress is
		// added.
		if(ability == null || unlocked_ability.Id == ability.Id)
		{
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("UnlockAbility");
			return AddProgress(1);
		}
		return 0;
	}
	
	public override void Go()
	{
		// When the onboarding manager accepts the event, the quest UI is sent Quit instead of
		// opening the upgrade screen.
		if(!Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ObjectiveOpenPartyScreen"))
		{
			Singleton<TavernUI>.Instance.OpenUpgradeScreen(GetComponent<Quest>().archetype);
		}
		else
			Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
	}
}
