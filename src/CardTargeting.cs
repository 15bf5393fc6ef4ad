/*
 * Picks card GameObjects for an effect and caches them in CachedTargetList. With ApplyToSelf it
 * returns only the card on the parent transform; otherwise it gathers every Card beneath the
 * combatants from GetCombatantTargets, keeps inactive non-limit-break cards that pass the
 * enemy-aura and tag checks, and randomly drops any beyond MaxTargets. CardTargetType entries name
 * a card type, attack type or element and turn it into an upper-case tag. The config round trip
 * adds DeckEffectorText to the base targeting fields.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public class CardTargeting : Targeting
{
	[System.Serializable]
	public class CardTargetType
	{
		public enum ECardTargetType
		{
			CardType,
			AttackType,
			Element
		}
		public ECardTargetType TargetType;

		/// <summary>
		/// The Inspect conditions show only the enum field that matches TargetType in the
		/// inspector.
		/// </summary>
		[Inspect("IsCardType")]
		public Card.ECardType CardType;

		[Inspect("IsAttackType")]
		public Card.ECardAttackType AttackType;

		[Inspect("IsElement")]
		public Card.ECardElement Element;

		private bool IsCardType()
		{
			return TargetType == ECardTargetType.CardType;
		}

		private bool IsAttackType()
		{
			return TargetType == ECardTargetType.AttackType;
		}

		private bool IsElement()
		{
			return TargetType == ECardTargetType.Element;
		}

		/// <summary>
		/// Returns the chosen enum value's name in upper case; an AttackType of None breaks out of
		/// the switch and yields an empty string instead.
		/// </summary>
		public string GetTag()
		{
			switch (TargetType)
			{
				case ECardTargetType.CardType:
					return CardType.ToString().ToUpper();
				case ECardTargetType.AttackType:
					if (AttackType != Card.ECardAttackType.None)
					{
						return AttackType.ToString().ToUpper();
					}
					break;
				case ECardTargetType.Element:
					return Element.ToString().ToUpper();
			}

			return string.Empty;
		}

		public override string ToString()
		{
			string str = string.Empty;

			switch (TargetType)
			{
				case ECardTargetType.CardType:
					str += "CardType - " + CardType;
					break;
				case ECardTargetType.AttackType:
					str += "AttackType - " + AttackType;
					break;
				case ECardTargetType.Element:
					str += "Element - " + Element;
					break;
			}

			return str;
		}
	}

	public bool ApplyToSelf;

	public List<CardTargetType> TargetTypes;

	public string DeckEffectorText;
	
	[Restrict("RestrictToDeckEffectorTypes")]
	public string DeckEffectorParticles;
	
	class CardTargetingConfig : TargetingConfig
	{
		public string deckEffectorText;
	}
	
	public override void GetConfig(ref ConfigBase o)
	{
		// A null config is given a CardTargetingConfig so the base call fills the shared fields on
		// the subclass and the cast below succeeds.
		if (o == null)
		{
			o = new CardTargetingConfig();
		}
		
		base.GetConfig(ref o);
		var config = o as CardTargetingConfig;

		config.deckEffectorText = DeckEffectorText;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		var config = o as CardTargetingConfig;
		
		DeckEffectorText = config.deckEffectorText;
	}
	
	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardTargetingConfig>(this, false);
	}
	
	public override List<GameObject> GetTargets()
	{
		// Once built, the same list is returned on later calls, so filtering and the random trim
		// run again only after CachedTargetList is set back to null.
		if (CachedTargetList != null)
		{
			return CachedTargetList;
		}
		CachedTargetList = new List<GameObject>();

		if (ApplyToSelf && transform.parent)
		{
			Card parentCard = transform.parent.GetComponent<Card>();
			CachedTargetList.Add(parentCard.gameObject);
			return CachedTargetList;
		}

		List<GameObject> intermediateTargets = GetCombatantTargets();
		List<Card> targets = new List<Card>();
		foreach (GameObject target in intermediateTargets)
		{
			targets.AddRange(target.GetComponentsInChildren<Card>());
		}

		// weed out bad targets
		foreach (Card target in targets)
		{
			// Only cards that are not limit break and are in the Inactive state can be picked.
			if (target.LimitBreak)
			{
				// is limit break
				continue;
			}
			
			if (target.CurrentState != Card.ECardState.Inactive)
			{
				// can't be stunned, evaded, dead, etc
				continue;
			}
			
			// For enemy-targeting effects, a card that already carries an active effect whose
			// CardTargeting also targets enemies is skipped, so two such effects never land on one
			// card.
			if (TargetFaction == ETargetFaction.Enemy)
			{
				bool ignore = false;

				List<GameObject> auras = target.GetActiveEffects();
				foreach (GameObject aura in auras)
				{
					if (aura)
					{
						CardTargeting cardTargeting = aura.GetComponent<CardTargeting>();
						if (cardTargeting.TargetFaction == ETargetFaction.Enemy)
						{
							ignore = true;
							break;
						}
					}
				}
				
				if (ignore)
				{
					continue;
				}
			}

			// if it has no tags, add it
			if (Tags.Count == 0)
			{
				CachedTargetList.Add(target.gameObject);
				continue;
			}

			// if it has the tag, add it
			Tags targetTags = target.GetComponent<Tags>();
			// A card qualifies when any of its tag names matches any entry in this targeting's
			// Tags.
			if (targetTags != null && Tags.Intersect(targetTags.Names).Count() > 0)
			{
				CachedTargetList.Add(target.gameObject);
				continue;
			}
		}

		// Removes random entries until the count fits; for example 5 candidates with MaxTargets 2
		// lose 3 picked at random, while MaxTargets 0 keeps them all.
		if (MaxTargets > 0)
		{
			while (CachedTargetList.Count > MaxTargets && CachedTargetList.Count > 0)
			{
				// if over max targets, start removing
				CachedTargetList.RemoveAt(Random.Range(0, CachedTargetList.Count));
			}
		}

		return CachedTargetList;
	}
}
