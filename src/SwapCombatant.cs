/*
 * Transforms a target combatant into the Combatant template while keeping the same Combatant
 * object. OnApply builds a new performer from the template, terminates all active effects and
 * swaps the card decks and AI. It then rescales health and monster data, moves the new performer
 * into the old one's place and destroys the old performer.
 */
using AdvancedInspector;
using UnityEngine;

[AddComponentMenu("Card/Effects/Swap Combatant")]
[RequireComponent(typeof(CombatantTargeting))]
public class SwapCombatant : CardEffectBase
{
	private class SwapCombatantConfig : CardEffectBaseConfig
	{
		public string combatant;
	}

	public Animator TweenPrefab;

	public Combatant Combatant;

	public GameObject Effect;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new SwapCombatantConfig();
		}
		base.GetConfig(ref o);
		SwapCombatantConfig swapCombatantConfig = o as SwapCombatantConfig;
		swapCombatantConfig.combatant = Combatant.Id;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		SwapCombatantConfig swapCombatantConfig = o as SwapCombatantConfig;
		Combatant = ConfigResourceManager.Instance.GetResource<Combatant>(swapCombatantConfig.combatant);
		if (Combatant == null)
		{
			APPDebug.LogError("Failed to find combatant with ID " + swapCombatantConfig.combatant);
		}
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<SwapCombatantConfig>(this, false);
		}
	}

	public override void OnApply(GameObject target)
	{
		Combatant combatant = target.GetComponent<Combatant>();
		if (!combatant)
		{
			return;
		}
		if ((bool)Effect && (bool)combatant.Performer)
		{
			GameObject effectInstance = Object.Instantiate(Effect);
			effectInstance.transform.position = combatant.Performer.transform.position;
		}
		// The old performer is captured before combatant.Performer is reassigned, because its
		// transform positions the new one and its parent is destroyed at the end.
		Performer oldPerformer = combatant.Performer;
		GameObject newPerformerParent = Object.Instantiate(Combatant.performerParent.GetReference());
		combatant.Performer = newPerformerParent.GetComponentInChildren<Performer>();
		combatant.Performer.Combatant = combatant;
		var activeEffectsOfType = combatant.GetActiveEffectsOfType<CardEffectBase>(false);
		// Unlike Resurrect, this terminates every active effect, permanent ones included.
		foreach (CardEffectBase cardEffectBase in activeEffectsOfType)
		{
			cardEffectBase.Terminate(EStatusEffectDestroyMode.Terminate, string.Empty, null);
		}
		// Inactive cards are included, so no card from the old deck survives before ResetCards
		// runs with the template's prefabs.
		Card[] cards = combatant.GetComponentsInChildren<Card>(true);
		for (int i = 0; i < cards.Length; i++)
		{
			Object.Destroy(cards[i].gameObject);
		}
		combatant.CardInPlay = null;
		combatant.CardPrefabs = Combatant.CardPrefabs;
		combatant.LimitBreakCardPrefab = Combatant.LimitBreakCardPrefab;
		combatant.ResetCards();
		CombatantAI ai = combatant.GetComponent<CombatantAI>();
		if ((bool)ai)
		{
			// Unity destroys the old AI at the end of the frame, so both AI components are
			// attached for the rest of this frame.
			Object.Destroy(ai);
			combatant.gameObject.AddComponent<CombatantAI>();
		}
		HealthComponent health = combatant.GetComponent<HealthComponent>();
		HealthData templateHealth = Combatant.GetComponent<HealthData>();
		NPCLevel npcLevel = combatant.GetComponent<NPCLevel>();
		if ((bool)health && (bool)templateHealth && (bool)npcLevel)
		{
			// Health keeps its fraction of the maximum: 30 of 60 is 0.5, so a new maximum of 100
			// gives 50.
			float healthFraction = (float)health.CurrentHealth / (float)health.MaxHealth;
			health.MaxHealth = templateHealth.GetHealth(npcLevel.Level);
			health.SetHealth((int)((float)health.MaxHealth * healthFraction), true);
		}
		MonsterInfo monsterInfo = combatant.GetComponent<MonsterInfo>();
		MonsterInfo templateMonsterInfo = Combatant.GetComponent<MonsterInfo>();
		if ((bool)monsterInfo && (bool)templateMonsterInfo)
		{
			monsterInfo.Data.Family = templateMonsterInfo.Data.Family;
			monsterInfo.Data.Type = templateMonsterInfo.Data.Type;
			monsterInfo.Data.Size = templateMonsterInfo.Data.Size;
			monsterInfo.Data.Boss = templateMonsterInfo.Data.Boss;
		}
		// The new performer parent goes under the old parent's parent at the old performer's local
		// position, then tweens from the old performer before that old parent is destroyed.
		newPerformerParent.transform.SetParent(oldPerformer.transform.parent.parent, false);
		newPerformerParent.transform.localPosition = oldPerformer.transform.localPosition;
		combatant.Performer.TransformUsing(TweenPrefab, oldPerformer);
		oldPerformer.DoShutdownParticles("ChargeParticles");
		Object.Destroy(oldPerformer.transform.parent.gameObject);
	}

	public override void OnFinished()
	{
	}
}
