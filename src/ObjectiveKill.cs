/*
 * Counts kills of monsters that match the configured monsterData. The field is copied into an
 * ObjectiveKillConfig and back, so it goes through config save, load and patching with the base
 * fields. Description comes from the monster data plus an optional party-requirement line, and Go
 * opens the dungeon picker filtered by that monster.
 */
using UnityEngine;

public class ObjectiveKill : ObjectiveBase
{
	protected class ObjectiveKillConfig : ObjectiveBase.ObjectiveConfig
	{		
		public MonsterInfo.MonsterInfoData	monsterData;
	}

	public MonsterInfo.MonsterInfoData monsterData;

	/// <summary>
	/// A null o is replaced with the subclass config before the base fills its fields, so one
	/// object carries both; a passed-in o must already be an ObjectiveKillConfig.
	/// </summary>
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null) o = new ObjectiveKillConfig();
		
		base.GetConfig(ref o);
		
		ObjectiveKillConfig c = o as ObjectiveKillConfig;
		c.monsterData = monsterData;
	}
	
	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);
		
		ObjectiveKillConfig c = o as ObjectiveKillConfig;
		monsterData = c.monsterData;
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			// Patches are looked up by the ObjectiveKillConfig type and skipped when no manager
			// exists.
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveKillConfig>(this);
		}
	}

	public override string Description
	{
		get
		{
			string description = monsterData.GetObjectiveDescription(quantity, GetType());
			if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
				description += LINE_BREAK + string.Format("-Using {0}".Localise("QS_PARTY_REQUIREMENT_USING_SPECIFIC"), GetComponent<Quest>().archetype.archetypeName.Localise());
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
				description += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_CLASS"), Archetype.GetArchetypeClassString(GetComponent<Quest>().archetypeClass));
			else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
				description += LINE_BREAK + string.Format("-Using a {0} Hero".Localise("QS_PARTY_REQUIREMENT_USING_ELEMENT"), Card.GetElementString(GetComponent<Quest>().archetypeElement));
			
			return description;
		}
	}

	public int OnKill(Combatant killer, Combatant c)
	{
        MonsterInfo m = c.GetComponent<MonsterInfo>();

		// Victims without a MonsterInfo never count, and the killer is not checked.
		if (m != null && monsterData.Match(m.Data))
			return AddProgress(1);
		
		return 0;
	}

	private bool IsValid(Dungeon d)
	{
		return d.ContainsMonster(monsterData);
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(()=>{SetUpTeam();}, monsterData);
	}
}
