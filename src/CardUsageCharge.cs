/*
 * Adds one charge when a used card's modifiers cover every tag this charge requires.
 * UpdateModifiers rebuilds cardTypeTags from cardTypes and reports whether they changed; the
 * config saves and restores the derived tag list rather than cardTypes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AdvancedInspector;

public class CardUsageCharge : Charge 
{
	public List<BuffType> cardTypes;
	
	class CardUsageChargeConfig : ChargeConfig
	{
		public List<string> cardTypes;
	}
	
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new CardUsageChargeConfig();
		}
		
		base.GetConfig(ref o);
		var config = o as CardUsageChargeConfig;

		config.cardTypes = cardTypeTags;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		var config = o as CardUsageChargeConfig;
		
		cardTypeTags = config.cardTypes;
	}
	
	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardUsageChargeConfig>(this, false);
	}
		
	[AdvancedInspector.ReadOnly]
	public List<string> cardTypeTags;

	public override string GetDurationTag()
	{
		return string.Empty;
	}
	
	public bool UpdateModifiers()
	{
		// The old tags are copied before the in-place Clear; SequenceEqual is order-sensitive, so
		// the same tags in a new order count as a change.
		List<string> oldCardTypeTags = new List<string>();
		oldCardTypeTags.AddRange(cardTypeTags);
		cardTypeTags.Clear();
		
		foreach (var cardType in cardTypes)
		{
			string tag = cardType.GetTag();
			if (tag != string.Empty)
			{
				cardTypeTags.Add(tag);
			}
		}
		
		bool changes = false;
		if (!cardTypeTags.SequenceEqual(oldCardTypeTags))
		{
			changes = true;
		}

		return changes;
	}
		
	public void OnCardUsed(List<string> modifiers)
	{
		if (cardTypeTags.Count == 0)
		{
			AddCharge(1.0f);		
		}
		else if (cardTypeTags.Intersect(modifiers).Count() == cardTypeTags.Distinct().Count())
		{
			AddCharge(1.0f);
		}
	}
}
