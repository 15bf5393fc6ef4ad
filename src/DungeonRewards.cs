/*
 * Holds only a config id. GetConfig supplies an empty config when none is passed in and LoadConfig
 * reads nothing, so the component gives the config system an identity but no settings.
 */
using UnityEngine;

public class DungeonRewards : MonoBehaviour, IConfigResource {
	
	[SerializeField]
	private ConfigId configId;
	
	public string Id { get { return configId == null ? null : configId.Value; } }	
	
	public void ResetId ()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}
	
	public void GetConfig (ref ConfigBase o)
	{
		if (o == null)
			o = new DungeonRewardsConfig ();
		
		DungeonRewardsConfig drc = o as DungeonRewardsConfig;
	}
	
	public void LoadConfig (object o)
	{
		DungeonRewardsConfig drc = o as DungeonRewardsConfig;
	}

	protected class DungeonRewardsConfig: ConfigBase {
	}
}
