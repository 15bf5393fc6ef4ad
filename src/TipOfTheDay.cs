/*
 * Holds the tip list as a config-backed singleton. GetConfig and LoadConfig copy the list to and
 * from a TipOfTheDayConfig, and Awake applies config patches when a ConfigPatchManager exists.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

public class TipOfTheDay : Singleton<TipOfTheDay>, IConfigResource 
{
	private class TipOfTheDayConfig : ConfigBase
	{
		public List<TipOfTheDayItem> items;
	}
	
	public List<TipOfTheDayItem> Items;

	[SerializeField]
	private ConfigId configId;

	/// <summary>
	/// Creates the config when o is null; the list is passed by reference, not copied.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		if(null == o)
		{
            o = new TipOfTheDayConfig();
        }
		TipOfTheDayConfig c = o as TipOfTheDayConfig;
		c.items = Items;
	}
	
	public void LoadConfig(object o)
	{
		TipOfTheDayConfig c = o as TipOfTheDayConfig;
		Items = c.items;
    }
	
	public string Id
	{
		get	{ return (null == configId) ? null : configId.Value; }
	}
	
	public void ResetId() 
	{
        configId = new ConfigId();
        configId.ResetValue();
	}
	
	/// <summary>
	/// Unity calls Reset in the editor when the component is added or reset, which gives it a new
	/// id.
	/// </summary>
	private void Reset()
	{
		ResetId();
	}

	protected override void Awake()
	{
		base.Awake();
		ApplyConfigPatches();			
	}
	
	public void ApplyConfigPatches()
	{
		if(ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<TipOfTheDayConfig>(this, false);
		}
	}

	[Serializable]
	public class TipOfTheDayItem
	{
		public string Title;
		public string Body;
	}

	public string GetTip()
	{
		if(Items.Count > 0)
		{
			// The int overload of Random.Range leaves out the upper bound, so any index can be
			// picked.
			var item = Items[UnityEngine.Random.Range(0, Items.Count)];
			// The title, localised and green with a colon, then a blank line, then the localised
			// body.
			return "<color=#00ff00>" + item.Title.Localise() + ":</color>\n\n" + item.Body.Localise();
		}
		return string.Empty;
	}
}
