/*
 * Computes a health value for a given level by reading a base integer from Globals under
 * baseValueCategory, adding baseValueOffset and passing the sum to levelUpData. GetConfig copies
 * the three inspector fields into a new private config object, while LoadConfig ignores its
 * argument. Id stays null until ResetId, which Unity's editor Reset callback also calls, creates
 * the config id.
 */
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public class HealthData : UnityEngine.MonoBehaviour , IConfigResource
{
	public string baseValueCategory;
	public int baseValueOffset;
	
    public LevelUpData levelUpData;
    
    private class HealthDataConfig : ConfigBase{
    	public string baseValueCategory;
		public float baseValueOffset;
		public LevelUpData levelUpData;
    }
    public void GetConfig(ref ConfigBase o)
    {
    	o=new HealthDataConfig();
    	HealthDataConfig o2=o as HealthDataConfig;
        o2.baseValueCategory=baseValueCategory;
    	// The int offset widens to float here, so the config holds the same number in a different
    	// type.
    	o2.baseValueOffset=baseValueOffset;
    	o2.levelUpData=levelUpData;
    }
    
    public void LoadConfig(object o){}
    
    [UnityEngine.SerializeField]
	private ConfigId configId;
   	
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
    
    public int GetHealth(int level)
    {
        int baseValue=0;
        Globals.Instance.GetBaseIntValue(baseValueCategory,ref baseValue);
        // With a base value of 100 and an offset of 20, ComputeLevelValue receives 120 for the
        // requested level.
        return levelUpData.ComputeLevelValue(level, baseValue+baseValueOffset);
    }
}
