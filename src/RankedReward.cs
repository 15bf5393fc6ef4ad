/*
 * Adds a title and a tier size to a milestone reward and carries both through a derived config
 * subclass.
 */
using UnityEngine;

public class RankedReward : MilestoneReward
{
	public string title;
	public int tierSize;

	class RankedRewardConfig : MilestoneRewardConfig
	{
		public string title;
		public int tierSize;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		// The derived config is created before calling base, so base fills the shared milestone
		// fields into the same object that then receives title and tierSize.
		if (o == null)
		{
			o = new RankedRewardConfig();
		}

		base.GetConfig(ref o);

		var config = o as RankedRewardConfig;
		config.title = title;
		config.tierSize = tierSize;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);

		var config = o as RankedRewardConfig;
		title = config.title;
		tierSize = config.tierSize;
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<RankedRewardConfig>(this);
		}
	}
}
