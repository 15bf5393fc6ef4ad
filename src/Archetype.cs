/*
 * Defines a configurable character archetype resource that loads its combatant, abilities,
 * starting cards and elements from a serialised config by resolving string IDs through
 * ConfigResourceManager, and writes them back as IDs in GetConfig. At runtime Awake applies config
 * patches, instantiates each configured ability as a child object and creates an empty Deck. The
 * Abilities property reads those children, so per-player ability levels live on the instances and
 * not on the configured prefab list. Level, experience, ability levels and deck are saved and
 * restored through ArchetypePersistence. The Experience setter drives level-ups, notifying
 * progress events, analytics and quests.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

public class Archetype : TimedResource, IConfigResource
{
	/// <summary>
	/// Serialised form of the archetype; references to other resources are stored as string IDs,
	/// and the two lists start empty so GetConfig can append to them directly.
	/// </summary>
	protected class ArchetypeConfig : TimedResourceConfig
	{
		public string combatantId;
		public ExperienceLevels experienceLevels;
		public string archetypeName;
		/// <summary>
		/// Written as the enum name rather than its number.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public Class archetypeClass;
		public string description;
		public List<Card.ECardElement> elements;
		public List<string> abilities = new List<string>();
		public List<string> initialCards = new List<string>();
	}

	public enum Class
	{
		Melee		= 0,
		Ranged		= 1,
		Magic		= 2,
	}

	[System.Serializable]
	public class ExperienceLevels
	{
		public int					baseValue;
		public LevelUpData			levelUpData;
	}

	/// <summary>
	/// Per-player saved state; abilityLevels maps an ability Id to its level, and deck holds card
	/// persistence IDs rather than config IDs.
	/// </summary>
	public class ArchetypePersistence
	{
		public					string  id;
		public					int     experience;
		public					int     level;
		public					List<string> deck;
		public Dictionary<string,int> abilityLevels	= new Dictionary<string, int>();
    }

	public Combatant				combatantPrefab;
	public string					archetypeName;
	public string                   description;
	public Color					textColor;
	public Sprite					archetypeIcon;
	public Sprite					limitBreakChargeFill;
	public Sprite					limitBreakBorder;
	public Sprite					achetypeBanner;
	public Sprite					archetypeBoard;
	public Sprite					archetypeBodyIcon;

	public Class					archetypeClass;
	public ExperienceLevels			experienceLevels;
	/// <summary>
	/// Configured ability prefabs; the live, levelled copies are the children returned by
	/// Abilities.
	/// </summary>
	public List<ArchetypeAbility>	abilities;
	public List<WeaponReplacement>	WeaponReplacements;
	public List<WeaponScale>		WeaponFamilyScale;
	public List<Card>				initialCards;
	/// <summary>
	/// Initial cards that could not be resolved at load time are kept as on-demand references, and
	/// GetConfig writes both lists back into one initialCards list.
	/// </summary>
	public List<OnDemandConfigResource>	onDemandInitialCards;
	public List<Card.ECardElement>	elements;

	public ArchetypePersistence GetPersistentData()
	{
		ArchetypePersistence persistence = new ArchetypePersistence();
		persistence.id = Id;
		persistence.experience = experience;
		persistence.level = level;
		persistence.deck = new List<string>();

		// Reads the child instances, not the prefab list; abilities still at the -1 level set in
		// Awake are left out of the save.
		foreach( ArchetypeAbility ability in Abilities )
		{
			if( ability.Level >= 0 )
			{
				persistence.abilityLevels.Add( ability.Id, ability.Level );
			}
		}

		foreach( Card card in Deck )
		{
			persistence.deck.Add( card.PersistenceId );
		}

		return persistence;
	}

	public override void LoadConfig( object o )
	{
		base.LoadConfig( o );

		// The object must be an ArchetypeConfig; otherwise the cast yields null and the reads
		// below throw.
		ArchetypeConfig config = o as ArchetypeConfig;

		experienceLevels = config.experienceLevels;
		archetypeName = config.archetypeName;
		archetypeClass = config.archetypeClass;

		combatantPrefab = Singleton<ConfigResourceManager>.Instance.GetResource<Combatant>( config.combatantId );
		if( combatantPrefab == null )
		{
			APPDebug.LogError( "Failed to find combatant with ID " + config.combatantId );
		}

		// Cleared first so reloading a config replaces the list instead of adding to it;
		// unresolved IDs are logged and dropped.
		abilities.Clear();
		foreach( string ability_id in config.abilities )
		{
			ArchetypeAbility ability = Singleton<ConfigResourceManager>.Instance.GetResource<ArchetypeAbility>( ability_id );
			if( ability != null )
			{
				abilities.Add( ability );
			}
			else
			{
				APPDebug.LogError( "Failed to find archetype ability with ID " + ability_id );
			}
		}

		description = config.description;

		initialCards.Clear();
		onDemandInitialCards.Clear();
		// Each ID is tried as a loaded Card, then as an on-demand Card; an ID matching neither is
		// dropped without a log.
		foreach( string card_id in config.initialCards )
		{
			Card card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>( card_id );
			if( card != null )
			{
				initialCards.Add( card );
			}
			else
			{
				OnDemandConfigResource on_demand_card = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<Card>( card_id );
				if( on_demand_card != null )
				{
					onDemandInitialCards.Add( on_demand_card );
				}
			}
		}

		elements = config.elements;
	}

	/// <summary>
	/// A null o gets a fresh ArchetypeConfig; with an existing one, the ID lists are appended to,
	/// so entries already in it stay.
	/// </summary>
	public override void GetConfig( ref ConfigBase o )
	{
		if( o == null )
		{
			o = new ArchetypeConfig();
		}

		base.GetConfig( ref o );

		ArchetypeConfig config = o as ArchetypeConfig;
		// Needs a resolved combatantPrefab; a failed lookup in LoadConfig leaves it null.
		config.combatantId = combatantPrefab.Id;
		config.experienceLevels = experienceLevels;
		config.archetypeName = archetypeName;
		config.archetypeClass = archetypeClass;
		config.description = description;

		foreach( ArchetypeAbility ability in abilities )
		{
			config.abilities.Add( ability.Id );
		}

		foreach( Card card in initialCards )
		{
			config.initialCards.Add( card.Id );
		}

		foreach( OnDemandConfigResource on_demand_card in onDemandInitialCards )
		{
			config.initialCards.Add( on_demand_card.Id );
		}

		config.elements = elements;
	}

	/// <summary>
	/// Returns the icon of the first configured ability whose performer prefab is a limit-break
	/// ability, otherwise the charge-fill sprite.
	/// </summary>
	public Sprite limitBreakIcon
	{
		get
		{
			foreach( ArchetypeAbility ability in abilities )
			{
				ArchetypeAbilityLimitBreak lb_ability = ability.performerPrefab as ArchetypeAbilityLimitBreak;
				if( lb_ability )
				{
					return ability.icon;
				}
			}
			return limitBreakChargeFill;
		}
	}

	private int experience;
	private int level;

	public List<Card> Deck { get; set; }
	
	private void Awake()
	{
		// Patches run before the loop so a patched ability list is the one instantiated.
		ApplyConfigPatches();

		// Each copy is parented here, linked back to this archetype and given level -1.
		foreach( ArchetypeAbility ability in abilities )
		{
			GameObject ab_go = Instantiate( ability.gameObject );
			ab_go.transform.SetParent ( this.transform );
			ab_go.GetComponent<ArchetypeAbility>().Archetype = this;
			ab_go.GetComponent<ArchetypeAbility>().Level = -1;

		}

		Deck = new List<Card>();
	}

	public override void ApplyConfigPatches()
	{
		if ( Singleton<ConfigPatchManager>.Instance != null )
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ArchetypeConfig>(this, false);
		}
	}

	public int Experience
	{
		get { return experience; }
		set
		{	
			experience = value;
			// Loops so one large gain can cross several levels. With costs of 100 at level 0 and
			// 150 at level 1, setting 300 at level 0 gives level 1 with 200, then level 2 with 50.
			// At the player's cap, experience is clamped to the next level's cost.
			while( experience >= ExperienceToNextLevel )
			{
				if( level >= Singleton<Session>.Instance.Player.ArchetypeLevelCap )
				{
					experience = ExperienceToNextLevel;
					break;		// Don't allow xp to go beyond next levels xp
				}

				APPDebug.Log( string.Format( "Archetype {0} levelling up from level {1} to level {2}", archetypeName, level, level + 1 ) );

				experience -= ExperienceToNextLevel;
				level++;

				Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventArchetypeLevel(this, level));

				Analytics.OnArchetypeLevelUp(this);

				Singleton<QuestManager>.Instance.OnArchetypeLevelUp(this);
			}
		}
	}

	public int ExperienceToNextLevel
	{
		get { return experienceLevels.levelUpData.ComputeLevelValue(level,experienceLevels.baseValue); }
	}

	public int Level
	{
		get { return level; }
		set { level = value; }
	}
	public int GetExperienceToNextLevel(int l)
	{
		return experienceLevels.levelUpData.ComputeLevelValue(l, experienceLevels.baseValue);
	}

	/// <summary>
	/// Total experience gained since an earlier (level, xp) snapshot. With costs of 150 at level 1
	/// and 200 at level 2, from level 1 with 40 to level 3 with 20: (150-40)+200+20 = 330.
	/// </summary>
	public int GetExperienceDelta(int previous_level, int previous_xp)
	{
		if (previous_level == this.Level)
		{
			return this.Experience - previous_xp;
		}
		else
		{
			int delta = experienceLevels.levelUpData.ComputeLevelValue(previous_level, experienceLevels.baseValue) - previous_xp;
			for (int i = previous_level + 1; i < Level; i++)
			{
				delta += experienceLevels.levelUpData.ComputeLevelValue(i, experienceLevels.baseValue);
			}
			return delta + Experience;
		}
	}

	/// <summary>
	/// Sets the fields directly, bypassing the Experience setter, so loading fires no level-up
	/// events; Awake must already have created the ability children and Deck.
	/// </summary>
	public void CopyFromPersistence( Player player, ArchetypePersistence persistence )
	{
		level = persistence.level;
		experience = persistence.experience;

		foreach( string ability_id in persistence.abilityLevels.Keys )
		{
			string temp_ability_id = ability_id;
			ArchetypeAbility ability = Abilities.Find( x => x.Id == temp_ability_id );
			if( ability != null )
			{
				ability.Level = persistence.abilityLevels[ ability_id ];
			}
			else
			{
				APPDebug.LogError( "Cannot find the right ability from archetype persistence" );
			}
		}

		Deck.Clear();

		foreach( string card_id in persistence.deck )
		{
			string temp_cardid = card_id;
			// Cards are matched by persistence ID in the player's collection; missing ones are
			// logged and skipped.
			Card card = player.Collection.Find( x => x.PersistenceId == temp_cardid );
			if ( card == null )
			{
				APPDebug.LogError( "Cannot find card in collection of "+player.PlayerName+" with persistence id "+card_id );
			}
			else
			{
				Deck.Add( card );
			}
		}
	}

	protected override void Reset()
	{
		base.Reset();
		
		level		= 0;
		experience	= 0;
	}

	public int Health
	{
		// Health for the current level comes from a HealthData component on the same object.
		get { return GetComponent<HealthData>().GetHealth(Level); }
	}

    public int GetHealth(int l)
    {
        return GetComponent<HealthData>().GetHealth(l);
    }

    /// <summary>
    /// The first replacement whose resolved base weapon is this exact object wins; otherwise the
    /// weapon is returned unchanged.
    /// </summary>
    public GameObject GetReplacementWeapon( GameObject base_weapon )
	{
		if ( WeaponReplacements != null )
		{
			foreach( WeaponReplacement replacement_weapon in WeaponReplacements )
			{
				if( replacement_weapon.onDemandBaseWeapon.GetReference() == base_weapon )
				{
					return replacement_weapon.onDemandReplacementWeapon.GetReference();
				}
			}
		}

		return base_weapon;
	}

	public Vector3 GetWeaponScale( GameObject base_weapon )
	{
		if ( WeaponFamilyScale != null )
		{
			foreach( WeaponScale weapon_scale in WeaponFamilyScale )
			{
				// Case-insensitive substring match of the family on the object name; the first
				// match scales all axes equally.
				if( base_weapon.name.ToLower().Contains(weapon_scale.Family.ToLower()) )
				{
					return weapon_scale.ScaleModifier*Vector3.one;
				}
			}
		}

		return Vector3.one;
	}

	public static string GetArchetypeClassString( Class archetype_class )
	{
		// Builds a localisation key, e.g. Ranged gives "ARCHETYPE_CLASS_RANGED".
		return ("ARCHETYPE_CLASS_"+archetype_class.ToString().ToUpper()).Localise();
	}

	public List<ArchetypeAbility> Abilities
	{
		// Builds a new list from child components on every call.
		get { return GetComponentsInChildren<ArchetypeAbility>().ToList(); }
	}

	public bool CanEquip(Card c)
	{
		// Class must match, and the card's element must be Neutral or one of this archetype's
		// elements.
		return (c.archetypeClass == this.archetypeClass) && (c.CardElement == Card.ECardElement.Neutral || elements.Contains (c.CardElement));

	}

	public int TrainCost
	{
		get
		{
			// Fraction of the current level already earned; the cost scales by the remainder,
			// rounded up. With 30 of 120 xp and a base cost of 200: ceil(0.75 × 200) = 150.
			float percent_trained = (float)Experience / (float)experienceLevels.levelUpData.ComputeLevelValue(Level,experienceLevels.baseValue);
			return (int)Mathf.Ceil((1.0f-percent_trained) * Singleton<ArchetypeManager>.Instance.archetypeTrainCost.ComputeLevelValue(Level));
		}
	}

	public int RateAgainstElements(List<Card.ECardElement> elements)
	{
		// For every pair of given element and combatant element: +1 when the combatant element
		// beats it, -1 when it beats the combatant element. A combatant with no elements rates 0.
		int rating = 0;
		if (combatantPrefab.Elements.Count > 0)
		{
			foreach (Card.ECardElement e in elements)
			{
				foreach (Card.ECardElement combatant_element in combatantPrefab.Elements)
				{
		            if (Combatant.GetElementBeatenBy(combatant_element) == e)
		            {
                        rating += 1;
		            }
		            if (Combatant.GetElementWhichBeats(combatant_element) == e)
		            {
                        rating -= 1;
		            }
				}
			}
		}
		return rating;
	}
}
