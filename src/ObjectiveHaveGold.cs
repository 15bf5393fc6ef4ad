/*
 * Objective for holding an amount of gold. Each gold collection passes the current Gold minus
 * Progress and ignores the amount collected.
 */
using UnityEngine;


public class ObjectiveHaveGold : ObjectiveGold
{
	public override string Description
	{
		get
		{
            return string.Format("Have {0} Gold".Localise("QS_HAVE_GOLD"), quantity);
		} 
	}

	public override int OnCollectGold(int amount)
	{
		return AddProgress(Session.Instance.Player.Gold - Progress);
	}
}
