/*
 * Revives a fallen combatant in two stages that share TargetCombatant. OnApply finds the target
 * and strips its transient state. DoResurrection later restores health, re-registers the combatant
 * and resets its animation. DoResurrection acts only if OnApply found a target, and in every case
 * it ends and destroys this effect.
 */
using System;
using UnityEngine;
using AdvancedInspector;

public class Resurrect : CardEffectLevelUpBase
{
	private class ResurrectConfig : CardEffectLevelUpBaseConfig
	{
	}

	/// <summary>
	/// Set by OnApply and read by DoResurrection; it is null when the target has no Combatant, and
	/// then DoResurrection skips straight to cleanup.
	/// </summary>
	private Combatant TargetCombatant;

	public Resurrect()
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ResurrectConfig();
		}
		base.GetConfig(ref o);
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ResurrectConfig>(this, false);
		}
	}

	public override void OnApply(GameObject target)
	{
		base.OnApply(target);
		TargetCombatant = target.GetComponent<Combatant>();
		if ((bool)TargetCombatant)
		{
			var activeEffectsOfType = TargetCombatant.GetActiveEffectsOfType<CardEffectBase>(false);
			foreach (CardEffectBase cardEffectBase in activeEffectsOfType)
			{
				// Permanent effects and effects bound to an Ability survive; every other active
				// effect is terminated.
				if (!cardEffectBase.permanent && cardEffectBase.Ability == null)
				{
					cardEffectBase.Terminate(EStatusEffectDestroyMode.Terminate, string.Empty, null);
				}
			}
			if ((bool)TargetCombatant.Performer)
			{
				TargetCombatant.Performer.TerminateAction(0.5f);
			}
			if ((bool)TargetCombatant.CardInPlay)
			{
				UnityEngine.Object.Destroy(TargetCombatant.CardInPlay.gameObject);
				TargetCombatant.CardInPlay = null;
			}
		}
	}

	public void DoResurrection()
	{
		if ((bool)TargetCombatant)
		{
			HealthComponent health = TargetCombatant.GetComponent<HealthComponent>();
			if ((bool)health)
			{
				health.RawModifyHealth(Value);
				health.Resurrecting = false;
			}
			BragManager.Instance.OnArchetypeResurrected(TargetCombatant);
			// The combatant is registered again and the lists are re-sorted so it rejoins the game
			// manager's ordering.
			Game.Instance.GameManager.RegisterCombatant(TargetCombatant);
			Game.Instance.GameManager.SortLists();
			if ((bool)TargetCombatant.Performer)
			{
				TargetCombatant.Performer.SetFloat("AllyAlive", 1f);
				TargetCombatant.Performer.Alive = true;
				TargetCombatant.Performer.SetTriggerDeath(false);
				foreach (Transform child in TargetCombatant.Performer.transform)
				{
					// Any direct child whose name contains coffin, in any letter case, gets the
					// Life trigger.
					if (child.name.ToLower().Contains("coffin"))
					{
						Animator animator = child.gameObject.GetComponent<Animator>();
						if ((bool)animator)
						{
							animator.SetTrigger("Life");
						}
					}
				}
			}
		}
		Terminate(EStatusEffectDestroyMode.Terminate, string.Empty, null);
		UnityEngine.Object.Destroy(this);
	}
}
