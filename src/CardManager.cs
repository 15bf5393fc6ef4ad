/*
 * Holds the card system's tuning values and art references, and answers lookups about levels,
 * icons, status-effect immunities and status-effect termination. The numeric and effect-list
 * settings round-trip through the nested CardManagerConfig: GetConfig copies the fields out, and
 * LoadConfig copies them back in. Awake runs config patches first, then builds a dictionary from
 * StatusEffectImmunities, which HasStatusEffectImmunity depends on. Most getters index arrays or
 * lists by the integer value of a card enum, so entry order must follow that enum.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;
using System;
using UnityEngine.Serialization;
using Newtonsoft.Json;


public class CardManager : Singleton<CardManager>, IConfigResource
{
	[System.Serializable]
    	public class CardRarityStuff
        {
            public Sprite ElementBorder;
	    public Color ElementBGTint;
	    public Color BorderTint;
	    public Color CardBorderTint;
            public Color StarBaseTint;
            public Color BaseTint;
            public Color BannerBGTint;
        }

	[System.Serializable]
	public class CardGraphics
	{
		[CollectionAttribute(typeof(Archetype.Class))]
		public Sprite[] SpeedBorder;
			
		public Sprite InfoBG;
		
		[CollectionAttribute(typeof(Card.ECardRarity))]
		public List<CardRarityStuff> RarityGraphics;
		
		public Sprite Banner;
		public Sprite Corner;
		public Sprite Tip;

			public Sprite SSRBorder;
	}
	
	[System.Serializable]
	public class ElementalSprites
	{
			public CardManager.CardGraphics CardGraphics;
		public Sprite ElementIcon;
		public Sprite SpeedPip;
		public Sprite ActionTitleBar;
		
		public Color dungeonInfoColor;
		
		public Color feederBorderTint;
		public Color feederTitleTint;
		public Color feederRarityTint;
		
		public Color feederGlowTint;		
		public Material feederCardMaterial;

		public Sprite Banner;

		public Sprite BragEmblem;
	}
	
	[System.Serializable]
	public class StatusEffectImmunityList
	{
		public List<Card.ECardEffect> ImmuneTo;
		
		public StatusEffectImmunityList()
		{
			
		}
		
		/// <summary>
		/// Joins the effect names in upper case with ", " and falls back to "Nothing" when none are
		/// listed, so effects A and B give "Immune to: A, B".
		/// </summary>
		public override string ToString ()
		{
			// add up the effect names
			var nameList = string.Empty;
			foreach (var item in ImmuneTo)
			{
				if (nameList != string.Empty)
				{
					nameList += ", ";
				}
				nameList += item.ToString().ToUpper();
			}
			// if there are no names, set a default message
			if (nameList == string.Empty)
			{
				nameList = "Nothing";
			}
			
			// return our list
			return string.Format("Immune to: {0}", nameList);
		}
	}
	
	[System.Serializable]
	public class StatusEffectImmunityPair
	{
		public Card.ECardEffect ActiveEffect;
		public List<Card.ECardEffect> ImmuneTo;
		
		public StatusEffectImmunityPair()
		{
			ImmuneTo = new List<Card.ECardEffect>();
		}
		
		/// <summary>
		/// Unlike the list version, an empty ImmuneTo has no "Nothing" fallback, so the result ends
		/// right after "Immune to: ".
		/// </summary>
		public override string ToString ()
		{
			// add up the effect names
			var nameList = string.Empty;
			foreach (var item in ImmuneTo)
			{
				if (nameList != string.Empty)
				{
					nameList += ", ";
				}
				nameList += item.ToString().ToUpper();
			}
			
			// return our list
			return string.Format("{0} Immune to: {1}", ActiveEffect.ToString().ToUpper(), nameList);
		}
	}
	
	[System.Serializable]
	public class StatusEffectTerminateData
	{
		/// <summary>
		/// Picks which of the three Incoming fields a terminator matches on; the other two are
		/// ignored by GetStatusEffectsToTerminate.
		/// </summary>
		public enum ETriggerType
		{
			ElementType,
			EffectType,
			EventType,
		}
		
		[System.Serializable]
		public class Item
		{
			public Card.ECardEffect EffectType;
			public EStatusEffectDestroyMode DestroyMode;
			public string TextTag;
			public AudioClip SoundEffect;
			
			public override string ToString ()
			{
				return string.Format("{0} ({1}) [{2}]", EffectType.ToString().ToUpper(), DestroyMode, TextTag);
			}
		}
		
		public ETriggerType TriggerType;
		[InspectAttribute("IsElemental")] public Card.ECardElement IncomingElementalDamage;
		[InspectAttribute("IsEffect")] public Card.ECardEffect IncomingEffect;
		[InspectAttribute("IsEvent")] public CardEffectBase.EEffectEvent IncomingEvent;
		
		public List<Item> EffectsToTerminate;
		
		public StatusEffectTerminateData()
		{
			EffectsToTerminate = new List<Item>();
		}
		
		/// <summary>
		/// These predicates are referenced by name from the Inspect attributes on the three
		/// Incoming fields, each true only for its own trigger type.
		/// </summary>
		private bool IsElemental()
		{
			return (TriggerType == ETriggerType.ElementType);
		}
		
		private bool IsEffect()
		{
			return (TriggerType == ETriggerType.EffectType);
		}
		
		private bool IsEvent()
		{
			return (TriggerType == ETriggerType.EventType);
		}
		
		/// <summary>
		/// The separator logic matches the immunity lists, but each entry is formatted by
		/// Item.ToString as "EFFECT (mode) [tag]". Any TriggerType outside the three cases gives
		/// the *UNKNOWN* prefix.
		/// </summary>
		public override string ToString ()
		{
			// add up the effect names
			var nameList = string.Empty;
			foreach (var item in EffectsToTerminate)
			{
				if (nameList != string.Empty)
				{
					nameList += ", ";
				}
				nameList += item.ToString();
			}
			
			// return our list
			switch (TriggerType)
			{
			default:
				return string.Format("*UNKNOWN* Terminates: {0}", nameList);
				
			case ETriggerType.ElementType:
				return string.Format("{0} Damage Teminates: {1}", IncomingElementalDamage.ToString().ToUpper(), nameList);
				
			case ETriggerType.EffectType:
				return string.Format("{0} Teminates: {1}", IncomingEffect.ToString().ToUpper(), nameList);
				
			case ETriggerType.EventType:
				return string.Format("{0} Teminates: {1}", IncomingEvent.ToString().ToUpper(), nameList);
				
			}
		}
	}
	
	[System.Serializable]
	public class RarityIcons
	{
		public Sprite bgIcon;
		public Sprite materialRarityIcon;
		[Collection(typeof(Card.ECardRarity))]
		public List<Sprite> filledIcons;
	}
	
	[System.Serializable]
	public class CardBorderComponents
	{		
		//put these component graphics directly on the card
		public Sprite Shadow;
		public Sprite Base;
		public Sprite CardBorder;
		public Sprite IconBorder;
	}
	
	/// <summary>
	/// Inspector defaults only; LoadConfig overwrites all four percentages from the config.
	/// </summary>
	public float StandardWeaknessPercentage = 10.0f;
	public float StandardResistancePercentage = 10.0f;
	public float StandardCriticalPercentage = 10.0f;
	public float StandardShieldBreakPercentage = 100.0f;
	
	//Evolution stat increase modifiers
	[Collection(typeof(Card.ECardRarity))]
	public List<float> evolutionMaterialStatIncreaseWeights;
	
	[System.Serializable]
	public class EvolutionStatIncrease
	{
		public string evolutionStatIncreaseCategory;
		public int minStatIncrease;
		public int maxStatIncrease;
	}
	public List<EvolutionStatIncrease> evolutionStatIncreaseValues;
	
	//Card Stuff
	[Collection(typeof(Card.ECardRarity))]
	public List<int> totalLevels;
	
	//Card graphics
	public Sprite NoCardSpeedPip;
	[Collection(typeof(Card.ECardTypeIcon))] 
	public Sprite[] CardTypeGraphics;
	
	public List<RarityIcons>rarityIcons;
	
	// the actual stuff that surrounds the card
	public List<CardBorderComponents> CardRarityGraphics;

	/// <summary>
	/// JSON-shaped snapshot of the tunable settings, with per-rarity lists turned into dictionaries
	/// keyed by rarity.
	/// </summary>
	private class CardManagerConfig : ConfigBase
	{
		public Dictionary<Card.ECardRarity, int> totalLevels = new Dictionary<Card.ECardRarity, int>();
		public float standardWeaknessPercentage;
		public float standardResistancePercentage;
		public float standardCriticalPercentage;
		public float standardShieldBreakPercentage;
		
		public Dictionary<Card.ECardRarity, int> resaleGemAmount = new Dictionary<Card.ECardRarity, int>();
		public Dictionary<Card.ECardRarity, int> resaleFragmentAmount = new Dictionary<Card.ECardRarity, int>();
		public int minResaleMaterialsPercentage;
		public int maxResaleMaterialsPercentage;
		public int resaleXPCardPercentage;
		public int resaleEvoMaterialPercentage;
		
		public List<Card.ECardEffect> notBlockedByShields = new List<Card.ECardEffect>();
		public List<Card.ECardEffect> dontTerminateSelf = new List<Card.ECardEffect>();
		public List<Card.ECardEffect> curableEffects = new List<Card.ECardEffect>();
		public List<Card.ECardEffect> hideActivationText = new List<Card.ECardEffect>();
		public List<int> damageOverTimeRampStartPercent = new List<int>();
		public float matchingCardElementFeederScalar;
		public int archetypeLevelToEquipLegendary;
	}
	
	/// <summary>
	/// Builds a new snapshot and hands it back through the ref parameter, replacing whatever the
	/// caller passed in.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		o = new CardManagerConfig();
		var config = o as CardManagerConfig;
		// List position i becomes key (ECardRarity)i, so a list of five entries produces keys for
		// rarity values 0 to 4.
		for (int i = 0; i < totalLevels.Count; i++)
		{
			config.totalLevels[(Card.ECardRarity)i] = totalLevels[i];
		}
		for (int i = 0; i < resaleGemAmount.Count; i++)
		{
			config.resaleGemAmount[(Card.ECardRarity)i] = resaleGemAmount[i];
		}
		for (int i = 0; i < resaleFragmentAmount.Count; i++)
		{
			config.resaleFragmentAmount[(Card.ECardRarity)i] = resaleFragmentAmount[i];
		}
		config.standardCriticalPercentage = StandardCriticalPercentage;
		config.standardResistancePercentage = StandardResistancePercentage;
		config.standardWeaknessPercentage = StandardWeaknessPercentage;
		
		config.standardShieldBreakPercentage = StandardShieldBreakPercentage;
		
		config.minResaleMaterialsPercentage = minResaleMaterialsPercentage;
		config.maxResaleMaterialsPercentage = maxResaleMaterialsPercentage;
		
		config.resaleXPCardPercentage = resaleXPCardPercentage;
		config.resaleEvoMaterialPercentage = resaleEvoMaterialPercentage;
		
		// These four lists and damageOverTimeRampStartPercent are assigned by reference, so the
		// snapshot and this component share the same list objects.
		config.notBlockedByShields = NotBlockedByShields;
		config.dontTerminateSelf = DontTerminateSelf;
		config.curableEffects = CurableEffects;
		config.hideActivationText = HideActivationText;
		config.damageOverTimeRampStartPercent = damageOverTimeRampStartPercent;
		config.matchingCardElementFeederScalar = MatchingCardElementFeederScalar;
		
		config.archetypeLevelToEquipLegendary = archetypeLevelToEquipLegendary;
	}
	
	/// <summary>
	/// Expects a CardManagerConfig; any other type makes the cast yield null, and the first field
	/// read then throws.
	/// </summary>
	public void LoadConfig(object o)
	{
		var config = o as CardManagerConfig;

		StandardCriticalPercentage = config.standardCriticalPercentage;
		StandardResistancePercentage = config.standardResistancePercentage;
		StandardWeaknessPercentage = config.standardWeaknessPercentage;
		StandardShieldBreakPercentage = config.standardShieldBreakPercentage;
		
		minResaleMaterialsPercentage = config.minResaleMaterialsPercentage;
		maxResaleMaterialsPercentage = config.maxResaleMaterialsPercentage;
		
		resaleXPCardPercentage = config.resaleXPCardPercentage;
		resaleEvoMaterialPercentage = config.resaleEvoMaterialPercentage;
		
		MatchingCardElementFeederScalar = config.matchingCardElementFeederScalar;
		
		archetypeLevelToEquipLegendary = config.archetypeLevelToEquipLegendary;
		
		// Always rebuilds exactly five entries for rarity values 0 to 4, and the dictionary
		// indexer throws if any of those keys is missing from the config.
		totalLevels = new List<int>();
		for (int r = 0; r <= 4; r++)
		{
			totalLevels.Add(config.totalLevels[(Card.ECardRarity)r]);
		}
		resaleGemAmount = new List<int>();
		for (int r = 0; r <= 4; r++)
		{
			resaleGemAmount.Add(config.resaleGemAmount[(Card.ECardRarity)r]);
		}
		resaleFragmentAmount = new List<int>();
		for (int r = 0; r <= 4; r++)
		{
			resaleFragmentAmount.Add(config.resaleFragmentAmount[(Card.ECardRarity)r]);
		}
		
		NotBlockedByShields = config.notBlockedByShields;
		DontTerminateSelf = config.dontTerminateSelf;
		CurableEffects = config.curableEffects;
		HideActivationText = config.hideActivationText;
		
		damageOverTimeRampStartPercent = config.damageOverTimeRampStartPercent;
	}
	
    public string Id
    {
        get { return configId == null ? null : configId.Value; }
    }

    [SerializeField] private ConfigId configId;

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    private void Reset()
    {
        ResetId();
    }
	
	/// <summary>
	/// Patches are applied before the immunity lookup is built; that lookup is not part of
	/// CardManagerConfig and comes only from the serialized StatusEffectImmunities array.
	/// </summary>
	protected override void Awake()
	{
	        base.Awake();
		
	        ApplyConfigPatches();

		// Dictionary.Add throws if two pairs share the same ActiveEffect, so each active effect
		// may appear only once.
		StatusEffectImmunitiesLookup = new Dictionary<Card.ECardEffect, List<Card.ECardEffect>>();
		foreach (var pair in StatusEffectImmunities)
		{
			StatusEffectImmunitiesLookup.Add(pair.ActiveEffect, pair.ImmuneTo);
		}
	}

	/// <summary>
	/// Does nothing when no ConfigPatchManager instance exists, which leaves the inspector values
	/// in place.
	/// </summary>
	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
		        ConfigPatchManager.Instance.ApplyConfigPatches<CardManagerConfig>(this, false);
		}
	}
	
	private static Material feederCardDesaturationMaterial = null;

	/// <summary>
	/// Loaded on first access and cached in a static field shared by every instance; if the load
	/// returns null, the next access tries again.
	/// </summary>
	public static Material FeederCardDesaturationMaterial {
		get {
			if( feederCardDesaturationMaterial == null ) feederCardDesaturationMaterial = Resources.Load<Material>("ColourRamp_Desat");
			return feederCardDesaturationMaterial;
		}
	}
	
    /// <summary>
    /// Builds a new filtered list on every read from all Card resources, so callers may change it
    /// without affecting the source.
    /// </summary>
    public List<Card> HeroDeckCards
    {
        get
        {
            var cards = ConfigResourceManager.Instance.GetResources<Card>();
            return cards.FindAll(x => { return x.heroDeckCard; });
        }
    }
	
	//get the speed pips
	[Collection(typeof(Card.ECardElement))]
	public ElementalSprites[] ElementSprites;
	
	public Sprite MultiTargetEnemyIcon;
	public Sprite MultiTargetFriendlyIcon;
	
	public Sprite RandomTargetEnemyIcon;
	public Sprite RandomTargetFriendlyIcon;

	private Dictionary<string, Sprite> HealthModifierIconsLookup;
	
	[Collection(typeof(Card.ECardEffect))]
	public Sprite[] PerkIcons;

	[Collection(typeof(Card.ECardEffect))]
	public string[] PerkCardDetailsString;

	[Collection(typeof(Card.ECardEffect))]
	public Color[] PerkTextColors;
	
	[Collection(typeof(Card.ECardRarity))]
	public Color[] RarityTextColors;
	
	[Collection(typeof(Card.EBuffDirection))]
	public Sprite[] BuffDirectionIcons;
	
	[Collection(typeof(Card.ECardElement))]
	public StatusEffectImmunityList[] ElementalImmunities;
	
	public StatusEffectImmunityPair[] StatusEffectImmunities;
	private Dictionary<Card.ECardEffect, List<Card.ECardEffect>> StatusEffectImmunitiesLookup;
	
	public StatusEffectTerminateData[] StatusEffectTerminators;

	public List<Card.ECardEffect> NotBlockedByShields;
	
	public List<Card.ECardEffect> DontTerminateSelf;
	
	public List<Card.ECardEffect> CurableEffects;
	
	public List<Card.ECardEffect> HideActivationText;
	
	// card resale materials
	[Collection(typeof(Card.ECardRarity))]
	public List<int> resaleGemAmount;
	[Collection(typeof(Card.ECardRarity))]
	public List<int> resaleFragmentAmount;
	
	[Collection(typeof(Card.ECardEffect))]
	public List<int> damageOverTimeRampStartPercent;
	
	public int minResaleMaterialsPercentage, maxResaleMaterialsPercentage;
	public int resaleXPCardPercentage, resaleEvoMaterialPercentage;
	
	public float MatchingCardElementFeederScalar;
	
	public int archetypeLevelToEquipLegendary;
	
	/// <summary>
	/// Reads the list position equal to the enum's integer value, so rarity value 2 reads
	/// totalLevels[2]; a value past the end of the list throws.
	/// </summary>
	public int GetTotalLevels(Card.ECardRarity r)
	{
		return totalLevels[(int)r];
	}
	
	public Sprite GetCardTypeIcon(Card.ECardTypeIcon icon_type)
	{
		return CardTypeGraphics[(int)icon_type];
	}
	
	public Sprite GetElementIcon (Card.ECardElement element)
	{
		return ElementSprites[(int)element].ElementIcon;
	}

	/// <summary>
	/// Takes the first entry whose category string matches exactly, and returns 0 when no entry
	/// matches.
	/// </summary>
	public int GetEvolutionMinStatIncrease(string category)
	{
		var value = evolutionStatIncreaseValues.Find(x => { return x.evolutionStatIncreaseCategory == category; });
		if (value == null)
		{
			return 0;
		}

		return value.minStatIncrease;
	}
	
	/// <summary>
	/// Same lookup as the minimum: the first matching category wins, and an unknown category gives
	/// 0.
	/// </summary>
	public int GetEvolutionMaxStatIncrease(string category)
	{
		var value = evolutionStatIncreaseValues.Find(x => { return x.evolutionStatIncreaseCategory == category; });
		if (value == null)
		{
			return 0;
		}

		return value.maxStatIncrease;
	}

	/// <summary>
	/// Indexes ElementalImmunities by the element's integer value, so the array needs an entry for
	/// every element that is passed in.
	/// </summary>
	public bool HasElementalImmunity (Card.ECardElement character_element, Card.ECardEffect effect_type)
	{
		return ElementalImmunities[(int)character_element].ImmuneTo.Contains(effect_type);
	}
	
	/// <summary>
	/// Relies on the lookup that Awake builds; an active effect with no pair simply yields false.
	/// </summary>
	public bool HasStatusEffectImmunity(Card.ECardEffect active_effect, Card.ECardEffect effect_type)
	{
		bool has_immunity = false;
		
		if(StatusEffectImmunitiesLookup.ContainsKey(active_effect)) has_immunity = StatusEffectImmunitiesLookup[active_effect].Contains(effect_type);
		
		return has_immunity;
	}
	
	/// <summary>
	/// Gathers items from every elemental terminator for this element, in array order, so the same
	/// effect can appear more than once.
	/// </summary>
	public List<StatusEffectTerminateData.Item> GetStatusEffectsToTerminate(Card.ECardElement damage_element)
	{
		var list_to_terminate = new List<StatusEffectTerminateData.Item>();
		
		// find the elemental terminators that match this element
		foreach (var term_data in StatusEffectTerminators)
		{
			if (term_data.TriggerType == StatusEffectTerminateData.ETriggerType.ElementType && term_data.IncomingElementalDamage == damage_element)
			{
				list_to_terminate.AddRange(term_data.EffectsToTerminate);
			}
		}
		
		return list_to_terminate;
	}
	
	/// <summary>
	/// First gathers the items of matching effect-type terminators, then may add the incoming
	/// effect itself at the end.
	/// </summary>
	public List<StatusEffectTerminateData.Item> GetStatusEffectsToTerminate(Card.ECardEffect incomning_effect)
	{
		var list_to_terminate = new List<StatusEffectTerminateData.Item>();
		
		// find the effect terminators that match this effect
		foreach (var term_data in StatusEffectTerminators)
		{
			if (term_data.TriggerType == StatusEffectTerminateData.ETriggerType.EffectType && term_data.IncomingEffect == incomning_effect)
			{
				list_to_terminate.AddRange(term_data.EffectsToTerminate);
			}
		}

		// check for self-termination
		if (DontTerminateSelf.Contains(incomning_effect) == false)
		{
			var term_item = new StatusEffectTerminateData.Item();

			term_item.EffectType = incomning_effect;
			term_item.DestroyMode = EStatusEffectDestroyMode.Terminate;
			
			list_to_terminate.Add(term_item);
		}
		
		return list_to_terminate;
	}
	
	/// <summary>
	/// Same gathering as the elemental overload, matching on event type; no self-termination item
	/// is added.
	/// </summary>
	public List<StatusEffectTerminateData.Item> GetStatusEffectsToTerminate(CardEffectBase.EEffectEvent incomning_event)
	{
		var list_to_terminate = new List<StatusEffectTerminateData.Item>();
		
		// find the event terminators that match this event
		foreach (var term_data in StatusEffectTerminators)
		{
			if (term_data.TriggerType == StatusEffectTerminateData.ETriggerType.EventType && term_data.IncomingEvent == incomning_event)
			{
				list_to_terminate.AddRange(term_data.EffectsToTerminate);
			}
		}
		
		return list_to_terminate;
	}
	
	/// <summary>
	/// Indexed by the effect's integer value, so the list needs one entry per effect up to the
	/// largest value passed in.
	/// </summary>
	public int GetDamageOverTimeRampStartPercent(Card.ECardEffect effect_type)
	{
		return damageOverTimeRampStartPercent[(int)effect_type];
	}
}
