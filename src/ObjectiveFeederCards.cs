/*
 * Base class for feeder-card objectives. It holds an optional rarity filter and copies that filter
 * to and from a config object along with the base objective fields. Go passes the filter to the
 * dungeon picker. Each subclass decides how an added feeder card becomes progress by implementing
 * OnAddFeederCard.
 */
using UnityEngine;

public abstract class ObjectiveFeederCards : ObjectiveBase
{
	public bool specificRarity;

    protected class ObjectiveHaveFeederCardsConfig : ObjectiveConfig
    {
        public bool specificRarity;
        public Card.ECardRarity rarity;
    }

	/// <summary>
	/// The attribute names IsSpecificRarity, which returns specificRarity, so this field's
	/// inspector display is tied to that flag.
	/// </summary>
	[AdvancedInspector.Inspect("IsSpecificRarity")]
	public Card.ECardRarity rarity;
	
	public override void GetConfig(ref ConfigBase o)
	{
		// The config is created only by the first GetConfig in the chain, so the base call fills
		// the same object and the cast below succeeds.
		if (o == null) o = new ObjectiveHaveFeederCardsConfig();
		base.GetConfig(ref o);
		ObjectiveHaveFeederCardsConfig h = (ObjectiveHaveFeederCardsConfig)o;
		h.specificRarity = specificRarity;
		h.rarity = rarity;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		ObjectiveHaveFeederCardsConfig h = (ObjectiveHaveFeederCardsConfig)o;
		specificRarity = h.specificRarity;
		rarity = h.rarity;
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null) ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveHaveFeederCardsConfig>(this);
    }
	
	private bool IsSpecificRarity()
	{
		return specificRarity;
	}
	
	public override void Go()
	{
        GoToRelevantDungeonUI.Open(() =>
        {
        },
        specificRarity, rarity);
	}

	public abstract int OnAddFeederCard(FeederCard c);
}
