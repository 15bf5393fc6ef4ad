/*
 * Describes which monsters a mission targets and turns that description into localised mission
 * text. MonsterInfoData holds family, type, size and boss values, and Match tests another
 * description against it. GetConfig and LoadConfig move size, boss and family, but not Type,
 * through MonsterInfoDataConfig. On Awake the component applies config patches, but only when a
 * ConfigPatchManager instance exists.
 */
using System;
using AdvancedInspector;

public class MonsterInfo : UnityEngine.MonoBehaviour, IConfigResource
{
    public enum MonsterBoss
    {
        No,
        Yes,
        DontCare
    }

    public enum MonsterSize
    {
        Normal,
        Giant,
        DontCare 
    }
    
    /// <summary>
    /// A snapshot of family, size and boss. Type is not carried, so a GetConfig/LoadConfig round
    /// trip leaves Type as it was.
    /// </summary>
    public class MonsterInfoDataConfig{
		public string family;
		public MonsterInfo.MonsterSize size;
		public MonsterInfo.MonsterBoss boss;
    	public MonsterInfoDataConfig(MonsterInfo.MonsterInfoData data){
    		family=data.Family;
        	size=data.Size;
        	boss =data.Boss;
    	}
    }
    
    [System.Serializable]
    public class MonsterInfoData : IDataChanged
    {
        [Inspect]
        [UnityEngine.Serialization.FormerlySerializedAs("MonsterFamily")]
        public string Family;
        [Inspect]
        [UnityEngine.Serialization.FormerlySerializedAs("MonsterType")]
        public string Type;
        [Inspect]
        public MonsterSize Size;
        [Inspect]
        public MonsterBoss Boss;
        

        public event GenericEventHandler OnDataChanged;
        public void DataChanged()
        {
            if (Family == "Any")
            {

            }
        }

        /// <summary>
        /// Only an empty string and "Any" count as unset, so a null Type counts as set.
        /// </summary>
        public bool IsTypeSet()
        {
            return Type != string.Empty && Type != "Any";
        }
        public bool IsFamilySet()
        {
            return Family != string.Empty && Family != "Any";
        }

        /// <summary>
        /// Boss and Size act as wildcards when either side is DontCare, but Type and Family are
        /// wildcards only on this side. For example, this Family "Orc" against other Family "Any"
        /// fails, while this "Any" against other "Orc" passes.
        /// </summary>
        public bool Match(MonsterInfoData other)
        {
            //vérification des adjectifs
            if (other.Boss != MonsterInfo.MonsterBoss.DontCare && Boss != MonsterInfo.MonsterBoss.DontCare && Boss != other.Boss)
                return false;
            if (other.Size != MonsterInfo.MonsterSize.DontCare && Size != MonsterInfo.MonsterSize.DontCare && Size != other.Size)
                return false;

            //vérification des substantifs
            if(IsTypeSet() && Type!=other.Type)
                return false;
            if(IsFamilySet() && Family!=other.Family)
                return false;

            return true;
        }
        
        /// <summary>
        /// Newtonsoft writes the public fields Family, Type, Size and Boss, with the enums as
        /// numbers by default.
        /// </summary>
        public string Serialize()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static MonsterInfoData Deserialize(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<MonsterInfoData>(json);
        }

        /// <summary>
        /// Type takes precedence over Family, so Type "orc" gives the key MISSION_MONSTERTYPE_ORC.
        /// When neither is set, the generic key is used.
        /// </summary>
        public string GetMonsterTypeName()
        {
            if(IsTypeSet())
            {
                return ("MISSION_MONSTERTYPE_"+Type.ToUpper()).Localise();
            }

            if(IsFamilySet())
            {
                return ("MISSION_MONSTERFAMILY_"+Family.ToUpper()).Localise();
            }

            return "MISSION_MONSTER_GENERIC".Localise();
        }

        /// <summary>
        /// Returns its argument unchanged and does not use this instance's fields.
        /// </summary>
        public string GetMonsterFamilyName(string family_name)
        {
            return family_name;
        }

        public string GetMonsterDescription()
        {
            return GetMonsterTypeName();
        }

        /// <summary>
        /// The format key depends on the objective kind, on Boss being Yes and on Size being Giant,
        /// so No and DontCare both pick the plain wording. The format gets the quantity as {0} and
        /// the type name as {1}. Any other objective type logs an error and yields an empty string.
        /// </summary>
        public string GetObjectiveDescription(int quantity, System.Type objective_type)
        {
            if (objective_type == typeof(ObjectiveKill))
            {
                if (Boss == MonsterInfo.MonsterBoss.Yes)
                {
                    if (Size == MonsterInfo.MonsterSize.Giant)
                        return string.Format("MISSION_KILL_GIANT_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName());
                    return string.Format("MISSION_KILL_BOSS_MONSTERS".Localise(),quantity, GetMonsterTypeName());
                }
                if (Size == MonsterInfo.MonsterSize.Giant)
                    return string.Format("MISSION_KILL_GIANT_MONSTERS".Localise(),quantity, GetMonsterTypeName());
                return string.Format("MISSION_KILL_MONSTERS".Localise(),quantity, GetMonsterTypeName());
            }
            else if (objective_type == typeof(ObjectiveDealDamage))
            {
                if (Boss == MonsterInfo.MonsterBoss.Yes)
                {
                    if (Size == MonsterInfo.MonsterSize.Giant)
                        return string.Format("MISSION_DAMAGE_GIANT_BOSS_MONSTERS".Localise(),quantity, GetMonsterTypeName());
                    return string.Format("MISSION_DAMAGE_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName());
                }
                if (Size == MonsterInfo.MonsterSize.Giant)
                    return string.Format("MISSION_DAMAGE_GIANT_MONSTERS".Localise(),quantity, GetMonsterTypeName());
                return string.Format("MISSION_DAMAGE_MONSTERS".Localise(), quantity, GetMonsterTypeName());
            }
            APPDebug.LogError("Trying to get monster info description on a non-compatible objective type "+objective_type);
            return string.Empty;
        }
    }

   

    public MonsterInfoData Data;
    
    private class MonsterInfoConfig : ConfigBase{
    	public MonsterInfoDataConfig data;
    }
    /// <summary>
    /// Any incoming value of o is replaced by a new config, so callers only use it as an output.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
    	o=new MonsterInfoConfig();
    	MonsterInfoConfig o2=o as MonsterInfoConfig;
        o2.data=new MonsterInfoDataConfig(Data);
    }
    
    /// <summary>
    /// Expects the MonsterInfoConfig shape that GetConfig builds. Type is left untouched.
    /// </summary>
    public void LoadConfig(object o){
    	MonsterInfoConfig o2=o as MonsterInfoConfig;
        this.Data.Boss=o2.data.boss;
    	this.Data.Size=o2.data.size;
    	this.Data.Family=o2.data.family;
    }
   	
   	[UnityEngine.SerializeField]
	private ConfigId configId;
   	
    /// <summary>
    /// Null until ResetId creates the config id.
    /// </summary>
    public string Id
   	{
   		get
		{
			 return configId==null? null : configId.Value;
		}
   	}
	
	public void ResetId()
	{
		configId = new ConfigId(); 
		configId.ResetValue();
	}
    
    void Reset()
    {
       ResetId();
    }
    
    
    /// <summary>
    /// Patching in Awake lets patched values reach Data before Start or later code reads them.
    /// </summary>
    void Awake()
    {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<MonsterInfoConfig>(this, false);
        }
    }
};
