/*
 * Summons a copy of the Combatant template into a free slot on the owner's side. OnCardUsed must
 * run before OnApply: it reserves the slot and marks the owner as casting into it. OnApply then
 * creates the combatant there at the owner's NPC level, adds the summon visual, registers the
 * combatant and recalculates turn order. The AI scores the card 1 while a free slot exists and 0
 * otherwise.
 */
using AdvancedInspector;
using System;
using UnityEngine;

[AddComponentMenu("Card/Effects/Summon Combatant")]
[RequireComponent(typeof(CombatantTargeting))]
public class SummonCombatant : CardEffectBase
{
	private class SummonCombatantConfig : CardEffectBaseConfig
	{
		public string combatant;
	}

	public Combatant Combatant;

	public GameObject Effect;

	private CombatantSlot ReservedSlot;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new SummonCombatantConfig();
		}
		base.GetConfig(ref o);
		SummonCombatantConfig summonCombatantConfig = o as SummonCombatantConfig;
		// The template is stored by Id and resolved back through ConfigResourceManager on load; an
		// unknown Id logs an error and leaves Combatant null.
		summonCombatantConfig.combatant = Combatant.Id;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		SummonCombatantConfig summonCombatantConfig = o as SummonCombatantConfig;
		Combatant = ConfigResourceManager.Instance.GetResource<Combatant>(summonCombatantConfig.combatant);
		if (Combatant == null)
		{
			APPDebug.LogError("Failed to find combatant with ID " + summonCombatantConfig.combatant);
		}
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<SummonCombatantConfig>(this, false);
		}
	}

	public override float GetAIScore()
	{
		if ((bool)Owner && Game.Instance.GetFreeSlot(Owner.Faction) != null)
		{
			return 1f;
		}
		return 0f;
	}

	public override void OnCardUsed()
	{
		ReservedSlot = Game.Instance.GetFreeSlot(Owner.Faction);
		if ((bool)ReservedSlot)
		{
			ReservedSlot.CombatantCastingInto = Owner;
		}
		else
		{
			string text = string.Empty;
			if ((bool)Card)
			{
				text += Card.name;
			}
			if ((bool)Owner)
			{
				text = text + " " + Owner.name;
			}
			APPDebug.LogError("Unable to reserve slot to summon into : " + text);
		}
	}

	public override void OnApply(GameObject target)
	{
		if ((bool)ReservedSlot)
		{
			// Only owners with an NPCLevel summon, and the new combatant takes that level and
			// reward level.
			NPCLevel ownerLevel = Owner.GetComponent<NPCLevel>();
			if ((bool)ownerLevel)
			{
				Combatant combatant = Game.Instance.CreateEnemyCombatant(Combatant.gameObject, ownerLevel.Level, ownerLevel.RewardLevel, null, ReservedSlot);
				if ((bool)combatant.Performer && (bool)Game.Instance.SummonEffect)
				{
					GameObject summonEffect = UnityEngine.Object.Instantiate(Game.Instance.SummonEffect);
					summonEffect.transform.SetParent(combatant.Performer.transform, false);
				}
				if ((bool)combatant)
				{
					Game.Instance.GameManager.RegisterCombatant(combatant);
					Game.Instance.GameManager.CalculateTurnOrder();
				}
			}
		}
	}

	/// <summary>
	/// Empty override, so finishing this effect runs no base logic.
	/// </summary>
	public override void OnFinished()
	{
	}
}
