/*
 * Card objectives share a filter built from the quest's party requirement plus an optional card
 * type and rarity. ObjectiveCards stores these options, saves them to config, builds the
 * requirement lines appended to descriptions, and tests each card with Match. ObjectiveHaveCards
 * adds a minimum card level, checked before the inherited tests, and recounts the whole collection
 * with Match to set progress. Its Go opens card management, scoped to the required hero when there
 * is one.
 */
using UnityEngine;


public abstract class ObjectiveCards : ObjectiveBase
{
	public bool specificCardType;
	public bool specificRarity;

    protected class ObjectiveCardsConfig : ObjectiveConfig
    {
        public bool specificCardType;
        public Card.ECardType cardType;
        public bool specificRarity;
        public Card.ECardRarity rarity;
    }

	[AdvancedInspector.Inspect("IsSpecificCardType")]
	public Card.ECardType cardType;

	[AdvancedInspector.Inspect("IsSpecificRarity")]
	public Card.ECardRarity rarity;

	/// <summary>
	/// Every line starts with LINE_BREAK, so the result is empty when no requirement applies and
	/// otherwise can be appended directly after a description.
	/// </summary>
	protected string GetRequirementString()
	{
		string requirement = string.Empty;
		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
		{
            requirement = LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetype.archetypeClass));
			// Reads elements[0], so the hero's element list must contain at least one entry.
			requirement = requirement + LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetype.elements[0]));
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
            requirement = LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
		{
            requirement = LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
		}

		if (specificRarity)
		{
			requirement = requirement + LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_RARITY"), Card.GetRarityString(rarity));
		}

		if (specificCardType)
		{
            requirement = requirement + LINE_BREAK + string.Format("-{0}".Localise("QS_CARD_REQUIREMENT_TYPE"), Card.GetCardTypeNameForMission(cardType));
		}

		return requirement;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		// The config is created only by the first GetConfig in the chain. ObjectiveHaveCards
		// passes in its own subclass, which the cast below accepts.
		if (o == null) o = new ObjectiveCardsConfig();
		base.GetConfig(ref o);
		ObjectiveCardsConfig h = (ObjectiveCardsConfig)o;
		h.specificCardType = specificCardType;
		h.cardType = cardType;
		h.specificRarity = specificRarity;
		h.rarity = rarity;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		// Throws InvalidCastException if o is neither an ObjectiveCardsConfig nor a subclass of
		// it.
		ObjectiveCardsConfig h = (ObjectiveCardsConfig)o;
		specificCardType = h.specificCardType;
		cardType = h.cardType;
		specificRarity = h.specificRarity;
		rarity = h.rarity;
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null) ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveCardsConfig>(this);
    }

	private bool IsSpecificCardType()
	{
		return specificCardType;
	}

	private bool IsSpecificRarity()
	{
		return specificRarity;
	}

	/// <summary>
	/// The checks run in order and return false at the first failure: party requirement, then card
	/// type if specificCardType is set, then rarity if specificRarity is set. Any other party
	/// requirement skips the first stage.
	/// </summary>
	public virtual bool Match(Card card)
	{
		if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
		{
			if (card.archetypeClass != GetComponent<Quest>().archetypeClass)
			{
				return false;
			}
		}
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
		{
			if (card.CardElement != GetComponent<Quest>().archetypeElement)
			{
				return false;
			}
		}
		else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
		{
			// For a specific hero, the card's element must be one of that hero's elements and its
			// class must equal the hero's class.
			if (!GetComponent<Quest>().archetype.elements.Contains(card.CardElement))
			{
				return false;
			}

			if (card.archetypeClass != GetComponent<Quest>().archetype.archetypeClass)
			{
				return false;
			}
		}

		if (specificCardType)
		{
			if (card.CardType != cardType)
			{
				return false;
			}
		}

		if (specificRarity)
		{
			if (card.CardRarity != rarity)
			{
				return false;
			}
		}

		return true;
	}
}

public class ObjectiveHaveCards : ObjectiveCards
{
	public int level;

    protected class ObjectiveHaveCardsConfig : ObjectiveCardsConfig
    {
        public int level;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null) o = new ObjectiveHaveCardsConfig();
        base.GetConfig(ref o);
        ObjectiveHaveCardsConfig config = (ObjectiveHaveCardsConfig)o;
        config.level = level;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ObjectiveHaveCardsConfig config = (ObjectiveHaveCardsConfig)o;
        level = config.level;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null) ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveHaveCardsConfig>(this);
    }	

	public override bool Match(Card card)
	{
		// Cards below the minimum level are rejected before the inherited filters run; for
		// example, level 1 rejects a Level 0 card.
		if (card.Level < level)
		{
            return false;    
		}

		return base.Match(card);
	}

	public int OnRefreshCardCount()
	{
		int count = 0;
		foreach(Card card in Session.Instance.Player.Collection)
		{
			if (Match(card))
			{
				count++;
			}
		}

		// Progress follows the current number of matching cards by passing count minus Progress.
		// For example, 4 matches with Progress 6 passes -2.
		return AddProgress(count - Progress);
	}

	public override string Description
	{
		get
		{
			string description = string.Empty;
			if (quantity > 1)
			{
                description = string.Format("Have {0} ACTION cards".Localise("QS_HAVE_ACTION_CARDS"), quantity);
			}
			else
			{
                description = "Have an ACTION card".Localise("QS_HAVE_ACTION_CARD");
			}

			if (level > 0)
			{
				// Displayed as level + 1, so a stored level of 2 shows Level 3 or above.
				description += LINE_BREAK + string.Format("-Level {0} or above".Localise("QS_CARD_REQUIREMENT_MINIMUM_LEVEL"), level + 1);
			}


            return string.IsNullOrEmpty(GetRequirementString()) ? description : description + GetRequirementString();
		}
	}

	public override void Go()
	{
		// Card management opens only when SendEvent returns false for ObjectiveOpenCardManagement.
		if (!Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenCardManagement"))
		{
            // With no required party hero the generic screen opens. Otherwise the screen opens for
            // that hero, with true as the second argument.
            if (GetRequiredPartyArchetype() == null)
            {
                CardManagement.Instance.Open();
            }
            else
            {
                APPDebug.Log(GetRequiredPartyArchetype());
                CardManagement.Instance.Open(GetRequiredPartyArchetype(), true);
            }
		}
	}
}
