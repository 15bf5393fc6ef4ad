/*
 * Grants the player one hero archetype as a reward and saves that archetype in the config system
 * by its Id. LoadConfig turns the saved id back into an archetype with ConfigBase.Load, and Awake
 * applies any patches from ConfigPatchManager. GiveReward gives the archetype to the player; the
 * callback passed to AddArchetype then raises the hire-hero progress event, the quest updates and
 * the onboarding event.
 */
using UnityEngine;

public class ArchetypeReward : MonoBehaviour, IConfigResource {
	
	public Archetype archetype;
	
	[SerializeField]
	private ConfigId configId;
	
	public void GetConfig (ref ConfigBase o)
	{
		// A new config object is always created here, replacing whatever o held when the call was
		// made.
		o = new ArchetypeRewardConfig();
		ArchetypeRewardConfig crc = o as ArchetypeRewardConfig;
		crc.archetype = archetype.Id;
	}
	
	public void LoadConfig(object o)
	{
		ArchetypeRewardConfig crc = o as ArchetypeRewardConfig;
		archetype = ConfigBase.Load<Archetype>(crc.archetype);
	}
	
	public string Id { get { return configId == null ? null : configId.Value; } }	
	
	public void ResetId ()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}
	
	void Reset ()
	{
		ResetId();
	}
	
	void Awake () {
		ApplyConfigPatches ();
	}
	
	public void ApplyConfigPatches () {
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<ArchetypeRewardConfig> (this, false);
		}
	}
	
	public void GiveReward()
	{
		Session.Instance.Player.AddArchetype(archetype, false, "add_archetype", () => {
			ProgressEvents.Instance.Add(new ProgressEvents.ProgressEventHireHero(archetype));
			ProgressEvents.Instance.Show(ProgressEvents.EventType.HireHero);

			QuestManager.Instance.OnRefreshCardCount();
			QuestManager.Instance.OnHireArchetype(archetype);

			Onboarding.OnboardingManager.Instance.SendEvent("HireHero");
		});
	}

	private class ArchetypeRewardConfig: ConfigBase {
		public string archetype;
	}

}
