/*
 * Maps each card-speed name to an ally time cost, an enemy time cost, a notch count and a UI
 * colour, with config save, load and patching handled the same way as the other config resources.
 * Every lookup scans Speeds for the first entry whose name equals the card's CardSpeed. A missing
 * name logs an error and returns a fallback value.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

[System.Serializable]
public class CardSpeedEntry
{
	public string CardSpeed;
	public float AllyTimeCost;
	public float EnemyTimeCost;
	public int Notches;
	
	/// <summary>
	/// Json.NET leaves this colour out of serialized config.
	/// </summary>
	[JsonIgnore]
	public Color UIColor;
}

public class CardSpeeds : Singleton<CardSpeeds>, IConfigResource
{
	public float SecondsPerNotch;
	public List<CardSpeedEntry> Speeds = new List<CardSpeedEntry>();
	
	private class CardSpeedsConfig : ConfigBase
	{
		public List<CardSpeedEntry> speeds;
		public float secondsPerNotch;
	}
	
	/// <summary>
	/// Copies the list itself, but the entries inside are the same objects as in Speeds.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		o = new CardSpeedsConfig();
		var config = o as CardSpeedsConfig;
		config.speeds = new List<CardSpeedEntry>(Speeds);
		config.secondsPerNotch = SecondsPerNotch;
	}
	
	/// <summary>
	/// Replaces Speeds with the list held by the config rather than merging into it.
	/// </summary>
	public void LoadConfig(object o)
	{
		var config = o as CardSpeedsConfig;
		Speeds = config.speeds;
		SecondsPerNotch = config.secondsPerNotch;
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

    protected override void Awake()
	{
	        base.Awake();

	        ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
		        ConfigPatchManager.Instance.ApplyConfigPatches<CardSpeedsConfig>(this, false);
		}
	}
	
	//Lookup method for speeds
	public float GetTime(Card card, bool ally)
	{
		foreach (var speed in Speeds)
		{
			if (speed.CardSpeed == card.CardSpeed)
				return ally ? speed.AllyTimeCost : speed.EnemyTimeCost;
		}
		
		APPDebug.LogError("Unknown card speed \"" + card.CardSpeed + "\" in card \"" + card.name + "\"");
		return 1.0f;
	}
	
	/// <summary>
	/// An unknown speed logs an error and returns 1 notch.
	/// </summary>
	public int GetNotches(Card card)
	{
		foreach (var speed in Speeds)
		{
			if (speed.CardSpeed == card.CardSpeed)
				return speed.Notches;
		}
		
		APPDebug.LogError("Unknown card speed \"" + card.CardSpeed + "\" in card \"" + card.name + "\"");
		return 1;
	}
	
	/// <summary>
	/// An unknown speed logs an error and returns white.
	/// </summary>
	public Color GetColor(Card card)
	{
		foreach (var speed in Speeds)
		{
			if (speed.CardSpeed == card.CardSpeed)
				return speed.UIColor;
		}
		
		APPDebug.LogError("Unknown card speed \"" + card.CardSpeed + "\" in card \"" + card.name + "\"");
		return Color.white;
	}
}
