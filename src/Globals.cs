/*
 * Holds project-wide settings on a singleton: prefab, sprite and sound references set in the
 * inspector, lazily loaded shared materials, and a few tunable numbers. The tunable subset is
 * copied to and from a private GlobalsConfig so that config patches applied during Awake can
 * override it. That subset is the tween time, level-up data, base int values, conversion rate,
 * raid key price, maintenance time, and big-head day and month. The maintenance time is edited as
 * a DateTime and stored as milliseconds since the Unix epoch through Unity's serialization
 * callbacks.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;
using Newtonsoft.Json;
using BestHTTP;

public class Globals : Singleton<Globals>, ISerializationCallbackReceiver, IConfigResource
{
	/// <summary>
	/// A concrete non-generic subclass, so that Unity can serialize the dictionary as a field.
	/// </summary>
	[Serializable]
	public class GODictionary : UDictionary<GameObject, GameObject> { };

	/// <summary>
	/// PC prefab mappings. Allows substitution of problematic (mobile) prefabs for equivalent working (desktop) prefabs at run-time on PC.
	/// The normal (mobile) prefab should be the key in the dictionary. The replacement (desktop) should be the value.
	/// This allows us to easily identify problematic prefab use across the project.
	/// </summary>
	public GODictionary pcPrefabMappings;


	public Color disabledTextColor;

	public float uiTweenTime;
	
	public GameObject cardRewardUIPrefab;
	public GameObject completionScreenCardRewardUIPrefab;
	public GameObject cardRewardUnknownUIPrefab;
	public GameObject feederCardRewardUIPrefab;
	public GameObject completionScreenFeederCardRewardUIPrefab;
	public GameObject feederCardRewardUnknownUIPrefab;
	public GameObject wildcardRewardUIPrefab;
	public GameObject premiumTimeItemRewardUIPrefab;
	
	public GameObject largeGenericRewardUIPrefab;
	public GameObject largeMaterialRewardUIPrefab;
	
	public GameObject smallGenericRewardUIPrefab;
	public GameObject smallGenericRewardAltUIPrefab;
	public GameObject smallCardRewardUIPrefab;
	public GameObject smallMaterialRewardUIPrefab;
	
	public GameObject rewardCollectionPrefab;

	public GameObject goToRelevantDungeonUIPrefab;
	
	public MessageScroll messageScrollPrefab;
	
	public GameObject characterInfoUIPrefab;
	
	public GameObject coinSprayPrefab;
	
	public GameObject genericMissEffectPrefab;
	public GameObject genericBlockedEffectPrefab;
	
	public AudioClip genericBlockedSound;

    /// <summary>
    /// Each list tagged with an AdvancedInspector Collection attribute is laid out per value of the
    /// named enum, so its order follows that enum.
    /// </summary>
    [AdvancedInspector.Collection(typeof(Reward.RewardType))]
    public List<GameObject> rewardUIPrefabs;

    [AdvancedInspector.Collection(typeof(Reward.RewardType))]
    public List<Sprite> rewardUISprites;

    [AdvancedInspector.Collection(typeof(Reward.RewardType))]
    public List<Sprite> rewardSmallIcons;
    
    [AdvancedInspector.Collection(typeof(Card.ECardRarity))]
    public List<Sprite> rewardRarityIcons;

    [AdvancedInspector.Collection(typeof(Card.ECardRarity))]
    public List<Sprite> cardRewardRarityIcons;
    
    [AdvancedInspector.Collection(typeof(Card.ECardElement))]
    public List<Sprite> feederCardSmallIcons;
    public Sprite feederCardUnknownSmallIcon;
    
    public Sprite wildcardSmallIcon;
    
    public Sprite catacombsKeySprite;
    
    public Sprite actionCardSmallIcon;

    public int gemToGoldConversionRate;
    public GameObject gemToGoldConversionMessageBox;

    public GameObject ratingPromptPrefab;
    
    [AdvancedInspector.Collection(typeof(Card.ECardElement))]
    public List<Sprite> previewableElementSpecificHeroRuneIcons;
    public Sprite previewableHeroCrystalIcon;
    
    [AdvancedInspector.Collection(typeof(Card.ECardRarity))]
    public List<Sprite> previewableEvoMaterialIcons;
    
	/// <summary>
	/// Per-element icon list; previewableElementSpecificEvoMaterialIcons holds one of these per
	/// rarity, giving a rarity-then-element lookup.
	/// </summary>
	[Serializable]
    public class ElementalPreviewableEvoMaterialIcons
    {
         [AdvancedInspector.Collection(typeof(Card.ECardElement))]
         public List<Sprite> icons;
    }
    
    [AdvancedInspector.Collection(typeof(Card.ECardRarity))]
    public List<ElementalPreviewableEvoMaterialIcons> previewableElementSpecificEvoMaterialIcons;
    
    public GameObject specialOfferRewardsUIPrefab;
    
    public GameObject cardPrefab;
    public GameObject feederCardPrefab;
    
    public GameObject rewardEarnedPrefab;
    public GameObject wildcardPrefab;
	
	public enum ECurrency
	{
		Gold,
		Gems,
		Fragments
	}
	
	public GameObject cardFlipEffect;
    
    public GameObject cardInfoElementPrefab;
    
    public HeroCollectionItem heroCollectionItem;
    public GameObject cardDetailsWindow;
    public GameObject wildcardDetailsWindow;
    
    public int raidKeySalePrice;
    
    [AdvancedInspector.Collection(typeof(Card.ECardElement))]
    public List<string> offerBoosterTitles;
    [AdvancedInspector.Collection(typeof(Card.ECardRarity))]
    public List<string> offerRarities;
    
    /// <summary>
    /// Loaded from Resources on first access and cached in a static field shared by every instance;
    /// loading happens again if the cached value becomes null.
    /// </summary>
    private static Material diffuseDesaturationMaterial = null;
    public static Material DiffuseDesaturationMaterial
	{
		get
		{
			if ( diffuseDesaturationMaterial == null )
				diffuseDesaturationMaterial = Resources.Load<Material> ("DesaturationDiffuse");
			
			return diffuseDesaturationMaterial;
		}
	}
	
	private static Material uiDesaturationMaterial;	
	public static Material UIDesaturationMaterial
	{
		get
		{
			if ( uiDesaturationMaterial == null )
				uiDesaturationMaterial = Resources.Load<Material> ("desaturation-UI");
			
			return uiDesaturationMaterial;
		}
	}
	
	private static Material uiETC1Material;
	public static Material UIETC1Material
	{
		get
		{
			if ( uiETC1Material == null )
				uiETC1Material = Resources.Load<Material> ("UI-ETC1");
			
			return uiETC1Material;
		}
	}
    
    public int bigHeadDay = 0;
    /// <summary>
    /// Both default to zero and travel with the config.
    /// </summary>
    public int bigHeadMonth = 0;
	
	#region Backward Compatibility (Singleton -> ConfigSingleton)
	/// <summary>
	/// Shown in the inspector but not serialized by Unity; maintenanceDateTimeSerialized is the
	/// stored form.
	/// </summary>
	[NonSerialized]
	[Inspect]
	public DateTime maintenanceDateTime;
	[SerializeField, HideInInspector]
	private double maintenanceDateTimeSerialized;
	
	/// <summary>
	/// Converts the DateTime to milliseconds since the Unix epoch, so a time one day past the epoch
	/// is stored as 86,400,000.
	/// </summary>
	public void OnBeforeSerialize()
	{
		DateTime epochstart = new DateTime( 1970, 1, 1, 0, 0, 0, 0 );
		TimeSpan ts = maintenanceDateTime - epochstart;
		maintenanceDateTimeSerialized = ts.TotalMilliseconds;
	}
	
	/// <summary>
	/// Rebuilds the DateTime from the stored milliseconds, reversing OnBeforeSerialize.
	/// </summary>
	public void OnAfterDeserialize()
	{
		DateTime epochstart = new DateTime( 1970, 1, 1, 0, 0, 0, 0 );
		TimeSpan ts = TimeSpan.FromMilliseconds(maintenanceDateTimeSerialized);
		maintenanceDateTime = epochstart + ts;
	}
	
	[SerializeField]
	private ConfigId configId;

	/// <summary>
	/// Copies the tunable values into a new GlobalsConfig. baseIntValues is flattened to a
	/// dictionary keyed by category, so when two entries share a category the later one wins.
	/// levelUpData is passed by reference rather than copied.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		o = new GlobalsConfig();
		GlobalsConfig p = o as GlobalsConfig;
		p.uiTweenTime = uiTweenTime;
		p.levelUpData = levelUpData;
		foreach ( var item in baseIntValues )
		{
			p.baseIntValues[item.category] = item.value;
		}
		p.gemToGoldConversionRate = gemToGoldConversionRate;
		p.raidKeySalePrice = raidKeySalePrice;
		// The cast to long drops any fractional milliseconds.
		p.maintenanceDateTimeSerialized = (long)maintenanceDateTimeSerialized;
        p.bigHeadDay = bigHeadDay;
        p.bigHeadMonth = bigHeadMonth;
	}

	/// <summary>
	/// Applies a GlobalsConfig back onto this object. Level-up data is copied into a new list and
	/// base int values are rebuilt from the dictionary. OnAfterDeserialize is called last so that
	/// maintenanceDateTime matches the loaded milliseconds.
	/// </summary>
	public void LoadConfig(object o)
	{
		GlobalsConfig p = o as GlobalsConfig;
		uiTweenTime = p.uiTweenTime;
		levelUpData = new List<LevelUpData>(p.levelUpData);
		baseIntValues.Clear();
		foreach ( var key in p.baseIntValues.Keys )
		{
			baseIntValues.Add( new BaseIntValue( key, p.baseIntValues[key] ) );
		}
		gemToGoldConversionRate = p.gemToGoldConversionRate;
		raidKeySalePrice = p.raidKeySalePrice;
		maintenanceDateTimeSerialized = p.maintenanceDateTimeSerialized;
        bigHeadDay = p.bigHeadDay;
        bigHeadMonth = p.bigHeadMonth;
		OnAfterDeserialize();
	}
	
	/// <summary>
	/// Plain data holder for the tunable values, in the form used by config patches and by
	/// GetConfig and LoadConfig.
	/// </summary>
	private class GlobalsConfig : ConfigBase
	{
		public float uiTweenTime;
		public List<LevelUpData> levelUpData;
		public Dictionary<string, int> baseIntValues = new Dictionary<string, int>();
		public int gemToGoldConversionRate;
		public int raidKeySalePrice;
		public long maintenanceDateTimeSerialized;
        public int bigHeadDay;
        public int bigHeadMonth; 
	}

	public string Id
	{
		// Null when no ConfigId has been assigned.
		get { return configId == null ? null : configId.Value; }
	}
	
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}
	
	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<GlobalsConfig>(this, false);
		}
	}
	
	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, which gives it a fresh
	/// config id.
	/// </summary>
	void Reset()
	{
		ResetId();
	}

	/// <summary>
	/// Config patches are applied right after the base singleton setup.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		ApplyConfigPatches();
	}
	#endregion
    
    public static Globals GetGlobals()
	{
		return Singleton<Globals>.Instance;
	}

	void Start()
	{
        // Turns off multi-touch for the whole application.
        Input.multiTouchEnabled = false;
	}

	#region Level Up Data
	public List<LevelUpData> levelUpData;

	private Dictionary<string, LevelUpData> LevelUpDictionary; 
	/// <summary>
	/// Linear search that returns the first entry whose category matches, or null if none does.
	/// </summary>
	public LevelUpData GetLevelUpData(string category)
	{
		foreach (LevelUpData item in levelUpData)
		{
			if (item.category == category)
			{
				return item;
			}
		}
		return null;
	}
	#endregion

	#region Base Int Values
	public List<BaseIntValue> baseIntValues;

	[Serializable]
	public class BaseIntValue
	{
		public int value;
		public string category;

		/// <summary>
		/// Defaults to an empty category and a value of zero.
		/// </summary>
		public BaseIntValue()
		{
			category = string.Empty;
			value = 0;
		}

		public BaseIntValue(string c, int v)
		{
			category = c;
			value = v;
		}

		public override string ToString()
		{
			return string.Format("{0}: base value={1}", category, value);
		}
	}

	/// <summary>
	/// Writes the first matching category's value into base_value; with no match, base_value keeps
	/// what the caller passed in.
	/// </summary>
	public void GetBaseIntValue( string category, ref int base_value )
	{
		foreach ( var item in baseIntValues )
		{
			if ( item.category == category )
			{
				base_value = item.value;
				return;
			}
		}
	}

	#endregion

	#region Output Data

	// category, (a, b, base)
	private struct OutputItem 
	{
		public int a;
		public int b;
		public int base_value;
	}

	public void OutputCSV()
	{
		Dictionary<string, OutputItem> temp_dict = new Dictionary<string, OutputItem>();
	}
	#endregion Output Data
}
