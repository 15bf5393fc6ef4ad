/*
 * A closable panel that shows a guild's reward tier and its member ranking, either for the
 * player's own guild or for opponentGuild when that is set. Populate picks the "current" or
 * "final" text key depending on whether a guild war event is active. It then looks up the tier and
 * fills in the crest and name for an opponent. Next it asks GuildWarController for the member
 * ranks and builds the list in SetupGuildRanks once the callback fires. opponentGuild has to be
 * assigned before Populate, as GuildWarLeaderboardEntryUI does.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildWarGuildStanding : MonoBehaviour 
{
	public TextMeshProUGUI guildCurrentRewardText;
	public GameObject playersListEntryPrefab;
	public Transform playersList;
	public Button closeButton;
	public GameObject guildInfoContainer;
	public GuildCrest guildCrest;
	public Text guildName;

	public GuildWarController.LeaderboardEntry opponentGuild { get; set; }

	void Start() {
		if (closeButton != null) {
			// Clearing the listeners first leaves the close button with a single handler, and that
			// handler destroys the whole panel.
			closeButton.onClick.RemoveAllListeners();
			closeButton.onClick.AddListener(() => { 
				Destroy(this.gameObject);
			});
		}
	}

	public void Populate()
	{
		string description = Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent() ?
			"GW_CURRENT_REWARD_TIER" : "GW_TITLE_FINAL_REWARD_TIER";

		if (opponentGuild != null) {
			GuildWarEvent myRelevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
			// The opponent's reward tier comes from its leaderboard rank, mapped to a tier index
			// by the event and then to a tier object by the controller.
			int tierNumberOpponentGuildReward = myRelevantEvent.GetTierForRank (opponentGuild.rank);
			GuildWarEventRewardsTier rewardsTier = Singleton<GuildWarController>.Instance.GetRewardsTier (tierNumberOpponentGuildReward);

			// When no tier is found, the reward text keeps whatever it showed before.
			if (rewardsTier != null) {
				guildCurrentRewardText.text = string.Format (StringExtension.Localise (description), rewardsTier.GetTierTitle ());
			}

			if (guildInfoContainer != null) {
				guildInfoContainer.SetActive (true);
				guildCrest.Set(opponentGuild.crest_bg, opponentGuild.crest_bgBorder, opponentGuild.crest_icon);
				guildName.text = opponentGuild.name;
			}

			// The member list is built only after the asynchronous rank request completes, and the
			// callback reads OpponentGuildMembersRanks.
			Singleton<GuildWarController>.Instance.GetOpponentGuildRank (opponentGuild.id, () => {
				SetupGuildRanks ();
			});
		}
		else {
			GuildWarEventRewardsTier rewardsTier = Singleton<GuildWarController>.Instance.GetGuildRewardsTier ();

			if (rewardsTier != null) {
				guildCurrentRewardText.text = string.Format (StringExtension.Localise (description), rewardsTier.GetTierTitle ());
			}

			if (guildInfoContainer != null)
				guildInfoContainer.SetActive (false);

			Singleton<GuildWarController>.Instance.GetGuildRank (() => {
				SetupGuildRanks ();
			});
		}
	}

	private void SetupGuildRanks()
	{
		// The same opponentGuild test as in Populate decides which ranks list must exist; when it
		// is missing, the error is logged and the existing rows stay.
		if ((opponentGuild == null && Singleton<GuildWarController>.Instance.GuildMembersRanks == null) ||
			(opponentGuild != null && Singleton<GuildWarController>.Instance.OpponentGuildMembersRanks == null)) {
			APPDebug.LogError("No ranks within guild!");
			return;
		}

		// Unity defers Destroy to the end of the frame, so destroying children while enumerating
		// the transform does not disturb the loop.
		foreach (Transform child in playersList.transform)
		{
			Destroy(child.gameObject);
		}

		List<GuildWarController.GuildRankingEntry> rankings = (opponentGuild != null) ?
			Singleton<GuildWarController>.Instance.OpponentGuildMembersRanks :
			Singleton<GuildWarController>.Instance.GuildMembersRanks;

		foreach (GuildWarController.GuildRankingEntry memberData in rankings) 
		{
			GameObject go = UnityEngine.Object.Instantiate(playersListEntryPrefab);
			go.transform.SetParent(playersList.transform, false);
			GuildWarMemberButton mb = go.GetComponent<GuildWarMemberButton>();
			mb.SetUpScores(new GuildWar.GuildWarGuildMemberScore (memberData));

			// The button gets a GuildMember built from the ranking entry's id, name, fame level
			// and position.
			GuildMember guildMember = new GuildMember();
			guildMember.playerId = memberData.id;
			guildMember.name = memberData.name;
			guildMember.fameLevel = memberData.fameLevel;
			guildMember.position = memberData.position;
			mb.GuildMember = guildMember;
		}
	}
}
