/*
 * Objective whose progress is the damage itself, counted only when the target carries a
 * MonsterInfo whose data matches monsterData. monsterData is copied into config as a value, not
 * saved as a reference string. Description builds the target text from monsterData and adds one
 * line naming the party requirement of the Quest component on the same object.
 */
using UnityEngine;

/// <summary>
/// Progress is the total damage dealt to monsters matching monsterData, by any hero the quest's
/// party requirement accepts (checked by Quest.OnDealDamage).
/// </summary>
public class ObjectiveDealDamage : ObjectiveBase
{
	protected class ObjectiveDealDamageConfig : ObjectiveBase.ObjectiveConfig
	{
		public MonsterInfo.MonsterInfoData monsterData;
	}

	public MonsterInfo.MonsterInfoData monsterData;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null) o = new ObjectiveDealDamageConfig();

		base.GetConfig(ref o);

		ObjectiveDealDamageConfig c = o as ObjectiveDealDamageConfig;
		c.monsterData = monsterData;
	}

	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);

		ObjectiveDealDamageConfig c = o as ObjectiveDealDamageConfig;
		monsterData = c.monsterData;
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveDealDamageConfig>(this);
		}
	}

	public override string Description
	{
		get
		{
			string description = monsterData.GetObjectiveDescription(quantity, GetType());
			// Reads the Quest component on the same GameObject, so this objective must sit beside
			// a Quest; requirements other than these three add no line.
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
				description += LINE_BREAK + string.Format("-Using {0}".Localise("QS_PARTY_REQUIREMENT_USING_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
				description += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
				description += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));

			return description;
		}
	}

	public int OnDealDamage(Combatant dealer, int amount, Combatant c)
	{
		MonsterInfo m = c.GetComponent<MonsterInfo>();

		// Zero or negative damage, targets without MonsterInfo and monsters that do not match all
		// return 0; a 250 hit on a matching monster adds 250. dealer is not checked here.
		if (amount > 0 && m != null && monsterData.Match(m.Data))
			return AddProgress(amount);

		return 0;
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(()=>{SetUpTeam();}, monsterData);
	}
}
