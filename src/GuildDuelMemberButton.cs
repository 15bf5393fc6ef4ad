/*
 * Opens duel team selection in guild duel mode for this button's member, and does nothing when no
 * member is set.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuildDuelMemberButton : GuildMemberInfoBase
{
	public Button button;
	
	public void OnTapMember()
	{
		if (GuildMember != null)
		{
			Singleton<GuildController>.Instance.OpenDuelTeamSelection(GuildMember, DungeonFlow.EGameMode.GuildDuel);
		}
	}
}
