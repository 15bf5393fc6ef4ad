/*
 * A leaderboard row that, when tapped, opens a guild standing panel for its inherited leaderboard
 * entry; nothing happens when the entry is null or the controller returns no panel.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildWarLeaderboardEntryUI : GuildWarTopGuild 
{
	public TextMeshProUGUI scoreText;
	public TextMeshProUGUI winsLossesText;
	public GameObject guildStandingPrefab;

	public void OnTapMember()
	{
		if (leaderboardEntry != null) {
			GameObject go = Singleton<GuildWarController>.Instance.InstantiateUI(guildStandingPrefab);
			if (go) {
				GuildWarGuildStanding gwgs = go.GetComponent<GuildWarGuildStanding>();
				gwgs.opponentGuild = leaderboardEntry;
				gwgs.Populate();
			}
		}
	}
}
