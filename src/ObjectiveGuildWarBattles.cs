/*
 * Objective that counts every Guild War battle as one step, win or lose. Its Go closes an active
 * daily-quests panel before showing the Guild War battle log.
 */
using UnityEngine;

public class ObjectiveGuildWarBattles : ObjectiveBase
{
    public virtual int OnGuildWarBattleWin()
    {
        return AddProgress(1);
    }

	public virtual int OnGuildWarBattleLose()
	{
		return AddProgress(1);
	}

    public override string Description
    {
        get
        {
            return string.Format("Play {0} Guild War battles".Localise("DM_GUILD_WAR_BATTLES"), quantity);
        }
    }

    public override void Go()
    {
		if (DailyQuestsUI.Instance != null)
		{
			if (DailyQuestsUI.Instance.IsActive())
			{
				DailyQuestsUI.Instance.Deactivate();
			}
		}
		
		GuildWarController.Instance.ShowBattlelog();
    }
}
