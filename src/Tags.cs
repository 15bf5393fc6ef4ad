using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

/// <summary>
/// When placed on a GameObject the contents will be config loaded into memory at the start of the scene.
/// </summary>
[DisallowMultipleComponent]
[AdvancedInspector]
public class Tags : MonoBehaviour, IConfigResource
{
	#region Config Interface

	private class TagsConfig : ConfigBase
	{
		public List<string> names;
	}

	public void GetConfig( ref ConfigBase o )
	{
		// Always replaces whatever ConfigBase the caller passed in with a new TagsConfig.
		o = new TagsConfig();

		TagsConfig log = o as TagsConfig;

		// Copies Names so later edits to the component list do not change the saved config.
		log.names = new List<string>(Names);
	}

	public void LoadConfig( object o )
	{
	}

	public string Id
	{
		get { return (configId == null) ? null : configId.Value; }
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	#endregion

	[Inspect]
	public List<string> Names;

	/// <summary>
	/// Reset gives a fresh empty tag list and a new config id when the component is added or reset.
	/// </summary>
	private void Reset()
	{
		Names = new List<string>();
		ResetId();
	}

	[SerializeField]
	private ConfigId configId;
}
