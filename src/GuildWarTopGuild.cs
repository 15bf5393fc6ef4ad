/*
 * Shows one guild leaderboard row: assigning LeaderboardEntry fills the rank, name, crest and a
 * background colour that marks the player's own guild.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GuildWarTopGuild : MonoBehaviour
{
	public TextMeshProUGUI	guildRank;
	public Text	guildName;
	public GuildCrest	crest;
	public Image bg;
	public Color	myGuildColor;
	public Color	otherColor;
	
	protected GuildWarController.LeaderboardEntry	leaderboardEntry;
	public GuildWarController.LeaderboardEntry	LeaderboardEntry
	{
		get { return leaderboardEntry; }
		set
		{
			leaderboardEntry = value;

			// Rank is zero-based, so rank 0 shows "#1"; assigning null stores it but leaves the
			// previous display unchanged.
			if (leaderboardEntry != null)
			{
				// display the guild ranking:
				guildRank.text = string.Format("#{0}", leaderboardEntry.rank + 1);

				// diplay the guild name:
				guildName.text = leaderboardEntry.name;

				// set the guild BG color:
				if (bg)
				{
					// The guild recorded for the war event takes priority over current membership,
					// and with neither the row uses otherColor.
					if (!string.IsNullOrEmpty(Singleton<Session>.Instance.Player.GuildForWarEvent))
					{
						bg.color = leaderboardEntry.id == Singleton<Session>.Instance.Player.GuildForWarEvent ? myGuildColor : otherColor;
					}
					else if (Singleton<GuildController>.Instance.PlayerGuild != null)
					{
						bg.color = leaderboardEntry.id == Singleton<GuildController>.Instance.PlayerGuild.id ? myGuildColor : otherColor;
					}
					else
					{
						bg.color = otherColor;
					}
				}

				// display the guild crest:
				crest.Set(leaderboardEntry.crest_bg, leaderboardEntry.crest_bgBorder, leaderboardEntry.crest_icon);
			}
		}
	}
}
