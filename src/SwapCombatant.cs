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

	/// <summary>
	/// Swap keeps the same Combatant object, so references held elsewhere stay valid, but it
	/// replaces the performer, cards, AI and stats with those of the template.
	/// </summary>
	public override void OnApply(GameObject target)
	{
		Combatant component = target.GetComponent<Combatant>();
		if (!component)
		{
			return;
		}
		if ((bool)Effect && (bool)component.Performer)
		{
			GameObject gameObject = Object.Instantiate(Effect);
			gameObject.transform.position = component.Performer.transform.position;
		}
		Performer performer = component.Performer;
		GameObject gameObject2 = Object.Instantiate(Combatant.performerParent.GetReference());
		// The new performer is wired up before effects are terminated, so termination hooks see
		// the new visuals.
		component.Performer = gameObject2.GetComponentInChildren<Performer>();
		component.Performer.Combatant = component;
		var activeEffectsOfType = component.GetActiveEffectsOfType<CardEffectBase>(false);
		foreach (CardEffectBase cardEffectBase in activeEffectsOfType)
		{
			cardEffectBase.Terminate(EStatusEffectDestroyMode.Terminate, string.Empty, null);
		}
		Card[] componentsInChildren = component.GetComponentsInChildren<Card>(true);
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			Object.Destroy(componentsInChildren[i].gameObject);
		}
		component.CardInPlay = null;
		component.CardPrefabs = Combatant.CardPrefabs;
		component.LimitBreakCardPrefab = Combatant.LimitBreakCardPrefab;
		component.ResetCards();
		CombatantAI component2 = component.GetComponent<CombatantAI>();
		if ((bool)component2)
		{
			// The AI is rebuilt so it picks up the new card set.
			Object.Destroy(component2);
			component.gameObject.AddComponent<CombatantAI>();
		}
		HealthComponent component3 = component.GetComponent<HealthComponent>();
		HealthData component4 = Combatant.GetComponent<HealthData>();
		NPCLevel component5 = component.GetComponent<NPCLevel>();
		if ((bool)component3 && (bool)component4 && (bool)component5)
		{
			// The health fraction is kept: at 50 of 100 with a new maximum of 300, health becomes
			// 150.
			float num = (float)component3.CurrentHealth / (float)component3.MaxHealth;
			component3.MaxHealth = component4.GetHealth(component5.Level);
			component3.SetHealth((int)((float)component3.MaxHealth * num), true);
		}
		MonsterInfo component6 = component.GetComponent<MonsterInfo>();
		MonsterInfo component7 = Combatant.GetComponent<MonsterInfo>();
		if ((bool)component6 && (bool)component7)
		{
			component6.Data.Family = component7.Data.Family;
			component6.Data.Type = component7.Data.Type;
			component6.Data.Size = component7.Data.Size;
			component6.Data.Boss = component7.Data.Boss;
		}
		// The new performer takes the old one's parent and position before the old parent is
		// destroyed.
		gameObject2.transform.SetParent(performer.transform.parent.parent, false);
		gameObject2.transform.localPosition = performer.transform.localPosition;
		component.Performer.TransformUsing(TweenPrefab, performer);
		performer.DoShutdownParticles("ChargeParticles");
		Object.Destroy(performer.transform.parent.gameObject);
	}

	public override void OnFinished()
	{
	}
}
