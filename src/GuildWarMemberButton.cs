/*
 * A member button that first lets its base class set up the scores and then shows the member's
 * total spins.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildWarMemberButton : GuildWarBattleMemberButton 
{
	public TextMeshProUGUI spinsText;

    public override void SetUpScores(GuildWar.GuildWarGuildMemberScore score)
    {
        base.SetUpScores(score);

        spinsText.text = string.Format("{0}", score.totalSpins);
	}
}
