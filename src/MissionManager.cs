/*
 * Keeps the list of configured missions and treats each child object of this manager as one active
 * mission. ActivateMission clones a mission prefab under this transform, and ActiveMissions
 * rebuilds the active list from those children on every call. Each game event handler forwards its
 * arguments to every active mission. GetConfig turns the configured missions into a list of ids,
 * and LoadConfig resolves those ids back into Mission resources. Config patches are applied once,
 * during Awake.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

[AdvancedInspector(InspectDefaultItems = true)]
public class MissionManager : Singleton<MissionManager>, IConfigResource
{
	public int maxActiveMissions;

	public bool alwaysGetNewMissions;

	public List<Mission> missions;

	public List<Mission> testMissions;

	public bool testMode;

	[SerializeField]
	private ConfigId configId;

	private class MissionManagerConfig : ConfigBase
	{
		public int maxActiveMissions;

		public List<string> missions = new List<string>();
	}

	/// <summary>
	/// Replaces the caller's reference with a new config object, so anything o pointed to before is
	/// discarded. Missions are stored by Id only, in list order.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		o = new MissionManagerConfig();
        MissionManagerConfig missionManagerConfig = (MissionManagerConfig)o;
		missionManagerConfig.maxActiveMissions = maxActiveMissions;
		missions.ForEach(delegate(Mission x)
		{
			missionManagerConfig.missions.Add(x.Id);
		});
	}

	public void LoadConfig(object o)
	{
		MissionManagerConfig missionManagerConfig = o as MissionManagerConfig;
		maxActiveMissions = missionManagerConfig.maxActiveMissions;
		// The list is cleared first, so an id that cannot be resolved is dropped and logged, and
		// the list can end up shorter than the config. For example, three ids with one unknown
		// give two missions.
		missions.Clear();
		foreach (string missionId in missionManagerConfig.missions)
		{
			Mission resource = Singleton<ConfigResourceManager>.Instance.GetResource<Mission>(missionId);
			if (resource != null)
			{
				missions.Add(resource);
			}
			else
			{
			    APPDebug.LogError("Failed to find mission with ID " + missionId);
			}
		}
	}

	public string Id
	{
		get
		{
			// Returns null until ResetId or Reset has assigned a ConfigId.
			return (configId == null) ? null : configId.Value;
		}
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so each new manager
	/// gets its own fresh id.
	/// </summary>
	private void Reset()
	{
		ResetId();
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<MissionManagerConfig>(this);
		}
	}

	protected override void Awake()
	{
		// The Singleton base setup runs before the patches are applied. Patching is skipped when
		// no ConfigPatchManager instance exists.
		base.Awake();
		ApplyConfigPatches();
	}

	private void Update()
	{
		// This check runs every frame, so the event is sent again on each frame for as long as a
		// mission stays complete and a FrontEnd exists.
		ActiveMissions.ForEach(delegate(Mission x)
		{
			if (x.Complete && (bool)FrontEnd.Instance)
			{
				Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("MissionComplete");
			}
		});
	}

	public void ActivateMission(Mission m, Mission.Persistence persistence)
	{
		// The clone becomes active only because it is parented under this transform, which is
		// where ActiveMissions looks for it. Its saved progress is then restored from the
		// persistence data.
		GameObject missionObject = UnityEngine.Object.Instantiate<GameObject>(m.gameObject);
		missionObject.transform.SetParent(base.transform);
		missionObject.GetComponent<Mission>().CopyFromPersistence(persistence);
	}

	public List<Mission> ActiveMissions
	{
		get
		{
			// A new list is built on each call by reading the Mission component of every child.
			// This relies on every child being a mission placed there by ActivateMission.
			List<Mission> activeMissions = new List<Mission>();
			foreach (Transform child in base.transform)
			{
				activeMissions.Add(child.GetComponent<Mission>());
			}
			return activeMissions;
		}
	}

	public void OnKill(Combatant killer, Combatant c)
	{
		ActiveMissions.ForEach(delegate(Mission x)
		{
			x.OnKill(killer, c);
		});
	}

	public void OnDealDamage(Combatant dealer, int amount, Combatant c)
	{
		ActiveMissions.ForEach(delegate(Mission x)
		{
			x.OnDealDamage(dealer, amount, c);
		});
	}

	public void OnHeal(Combatant healer, int amount, Combatant c)
	{
		ActiveMissions.ForEach(delegate(Mission x)
		{
			x.OnHeal(healer, amount, c);
		});
	}

	public void OnShield(Combatant shielder, int amount, Combatant c)
	{
		ActiveMissions.ForEach(delegate(Mission x)
		{
			x.OnShield(shielder, amount, c);
		});
	}

	public void OnDungeonComplete(DungeonBase d)
	{
		ActiveMissions.ForEach(delegate(Mission x)
		{
			x.OnDungeonComplete(d);
		});
	}

	public void OnCollectGold(int gold)
	{
		ActiveMissions.ForEach(delegate(Mission x)
		{
			x.OnCollectGold(gold);
		});
	}

	public void OnRefreshCardCount()
	{
		ActiveMissions.ForEach(delegate(Mission x)
		{
			x.OnRefreshCardCount();
		});
	}

	public void OnUpgradeCard(Card card, int levels)
	{
		// An upgrade of zero or negative levels is not passed to the missions.
		if (levels > 0)
		{
			ActiveMissions.ForEach(delegate(Mission x)
			{
				x.OnUpgradeCard(card, levels);
			});
		}
	}

	public void CollectReward(string id)
	{
		// Matches the first active mission with this Id. If none matches, only an error is logged.
		Mission mission = ActiveMissions.Find((Mission x) => x.Id == id);
		if (mission == null)
		{
            APPDebug.LogError("Couldn't find active mission with id " + id);
		}
		else
		{
			mission.CollectReward();
		}
	}
}
