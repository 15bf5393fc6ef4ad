/*
 * Shows a guild member's war record, score and up to three strike images, and opens a guild-war
 * duel team selection when the member is tapped.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;

public class GuildWarBattleMemberButton : GuildMemberInfoBase
{
	public TextMeshProUGUI wldwText;

	public TextMeshProUGUI scoreText;

	public List<Image> Strikes;

	public void OnTapMember()
	{
		if (GuildMember != null)
		{
			Singleton<GuildController>.Instance.OpenDuelTeamSelection(GuildMember, DungeonFlow.EGameMode.GuildWarBattle);
		}
	}

	public virtual void SetUpScores(GuildWar.GuildWarGuildMemberScore score)
	{
		wldwText.text = string.Format("GW_WINS_LOSSES_DEFENCES_COLOURS".Localise(), score.wins, score.losses, score.defensiveWins);
		scoreText.text = string.Format("{0}", score.score);
		if (Strikes == null || Strikes.Count <= 0)
		{
			return;
		}
		foreach (Image strike in Strikes)
		{
			strike.gameObject.SetActive(false);
		}
		// All images are hidden first, then the first min(strikes, 3) are lit; for example, 5
		// strikes lights 3.
		int litStrikes = (score.strikes > 3) ? 3 : score.strikes;
		for (int i = 0; i < litStrikes; i++)
		{
			Strikes[i].gameObject.SetActive(true);
		}
	}
}
