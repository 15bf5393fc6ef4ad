/*
 * Gives a config resource an id but no settings of its own. GetConfig supplies an empty config
 * only when none is passed in, LoadConfig reads nothing, and Awake runs ApplyConfigPatches so that
 * ConfigPatchManager can patch the component.
 */
using UnityEngine;


public class CatacombsFailureReward : MonoBehaviour, IConfigResource {
	public class CatacombsFailureRewardConfig: ConfigBase {
	}
	
	[SerializeField]
	private ConfigId configId;
	
	public void GetConfig (ref ConfigBase o)
	{
		if (o == null)			
			o = new CatacombsFailureRewardConfig ();
	}
	
	public void LoadConfig (object o)
	{
	}
	
	public string Id { get { return configId == null ? null : configId.Value; } }	
	
	public void ResetId ()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}
	
	protected virtual void Reset ()
	{
		ResetId();
	}
	
	protected virtual void Awake () {
		ApplyConfigPatches ();
	}
	
	public virtual void ApplyConfigPatches () {
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<CatacombsFailureRewardConfig> (this, false);
		}
	}
}
