/*
 * Stores and restores an ability that plays a card. Its play condition, first-round skip flag and
 * card id go into a nested JSON config, and on load the card is looked up by id through the
 * resource manager. GetConfig and LoadConfig mirror each other, and the description is built from
 * whichever card Card holds.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

public class ArchetypeAbilityPlayCard : ArchetypeAbilityPerformer
{
	private class ArchetypeAbilityPlayCardConfig : ArchetypeAbilityPerformerConfig
	{
		/// <summary>
		/// The converter writes the condition by its name rather than as a number, so a stored
		/// config reads StartOfRound or OnAllyDead.
		/// </summary>
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public EPlayCondition playCondition = EPlayCondition.StartOfRound;
		public bool skipFirstRound = false;
		public string cardID;
	}
	public enum EPlayCondition
	{
		StartOfRound,
		OnAllyDead,
	};
	
	public EPlayCondition playCondition = EPlayCondition.StartOfRound;
	public Combatant target = null;
	/// <summary>
	/// The inspector shows this flag only when IsAppliedEachRound is true, that is, only for
	/// StartOfRound.
	/// </summary>
	[AdvancedInspector.Inspect("IsAppliedEachRound")]
	public bool skipFirstRound = false;
	public Card Card;

	public bool IsAppliedEachRound()
	{
		return playCondition == EPlayCondition.StartOfRound;
	}
	
	public override void GetConfig(ref ConfigBase o)
	{
		// A null reference means the caller has no config yet. Creating the derived type here lets
		// base.GetConfig and the cast below work on it. A config passed in is reused as it is.
		if (o == null)
		{
			o = new ArchetypeAbilityPlayCardConfig();
		}
		
		// The base class fills its fields into the derived config created above. A missing Card
		// keeps the config's card id.
		base.GetConfig(ref o);
		ArchetypeAbilityPlayCardConfig Config = o as ArchetypeAbilityPlayCardConfig;
		Config.playCondition = playCondition;
		Config.skipFirstRound = skipFirstRound;
		Config.cardID = Card != null ? Card.Id : Config.cardID;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		ArchetypeAbilityPlayCardConfig Config = o as ArchetypeAbilityPlayCardConfig;

		// When no resource matches, Card is left null and the error is only logged. The flag and
		// condition below still load.
		Card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(Config.cardID);
		if (Card == null)
		{
			APPDebug.LogError(APPDebug.Category.Default, "Cannot find card with ID " + Config.cardID);
		}

		skipFirstRound = Config.skipFirstRound;
		playCondition = Config.playCondition;
	}
	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ArchetypeAbilityPlayCardConfig>(this);
		}
	}

	public override List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
	{
		return GetCardDescription(Card, prev_level, new_level);
	}
}
