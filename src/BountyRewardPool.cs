/*
 * Holds a configurable list of reward containers and round-trips it through BountyRewardPoolConfig
 * as a list of reward ids, applying config patches when the component wakes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BountyRewardPool : MonoBehaviour, IConfigResource
{
    /// <summary>
    /// Saved as ids by GetConfig and rebuilt from those ids by LoadConfig.
    /// </summary>
    public List<RewardContainer> Rewards = new List<RewardContainer>();

    [Serializable]
    public class BountyRewardPoolConfig : ConfigBase
    {
        public List<string> rewardIds = new List<string>();
    }

    [SerializeField]
    ConfigId configId;
    public string Id { get { return configId == null ? null : configId.Value; } }
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }
    /// <summary>
    /// Creates the config object when null is passed, then replaces its id list with one saved from
    /// Rewards.
    /// </summary>
    public void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new BountyRewardPoolConfig();
        }

        BountyRewardPoolConfig config = configBase as BountyRewardPoolConfig;
        config.rewardIds = ConfigBase.Save<RewardContainer>(Rewards);
    }
    public void LoadConfig(System.Object configBase)
    {
        BountyRewardPoolConfig config = configBase as BountyRewardPoolConfig;
        Rewards = ConfigBase.Load<RewardContainer>(config.rewardIds);
    }
    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which assigns a fresh
    /// config id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    void Awake()
    {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<BountyRewardPoolConfig>(this, false);
        }
    }
}
