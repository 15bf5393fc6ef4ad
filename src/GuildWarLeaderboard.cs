/*
 * A paged guild war leaderboard whose window start is kept in the shared
 * GuildWarController.LeaderboardRankToShow. Each navigation method changes that value and then
 * calls GetLeaderboard, whose callback PopulateLeaderboard rebuilds the rows from
 * LeaderboardEntries. PopulateLeaderboard also derives displayTier from the window start and shows
 * that tier's prize in topPrize. Update then enables the tier, top and my-guild buttons every
 * frame from displayTier. Tier 0 is the top tier, so moving to the "next" tier lowers the index
 * and moving to the "previous" tier raises it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildWarLeaderboard : MonoBehaviour 
{
	/// <summary>
	/// Holds -1 until the first PopulateLeaderboard and is at least 0 afterwards.
	/// </summary>
	private int displayTier = -1;

	public GuildWarRewardUI topPrize;	
	public GameObject leaderboardEntries;
	public GameObject leaderboardEntryPrefab;
	public Button tierUpButton;
	public Button tierDownButton;
	public Button myGuildButton;
	public Button topGuildsButton;
	public int numLeaderboardEntries;
	public GameObject leaderboardUpButtonPrefab;
	public GameObject leaderboardDownButtonPrefab;
	public Button closeButton;

	public bool TopPrizeButtonActive { get; set; }

	void Start() {
		if (closeButton != null) {
			closeButton.onClick.RemoveAllListeners();
			closeButton.onClick.AddListener(() => { 
				Destroy(this.gameObject);
			});
		}
	}

	void Update() {
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		// The up and top buttons work only when the view is not already on tier 0.
		topGuildsButton.interactable = tierUpButton.interactable = displayTier > 0;
		// FindPreviousTier returns the tier count when no lower tier has an eligible rank, and in
		// that case the down button is disabled.
		tierDownButton.interactable = (displayTier < relevantEvent.GetNumberOfTiers() - 1) && (FindPreviousTier() < relevantEvent.GetNumberOfTiers());
		// A rank of -1 means the guild has no rank, so the button is disabled, and it is also
		// disabled when the view already shows the guild's own tier.
		myGuildButton.interactable = Singleton<GuildWarController>.Instance.Rank != -1 && Singleton<GuildWarController>.Instance.GetGuildRewardsTierNumber() != displayTier;
	}

	public void ZoomToMyGuild()
	{
		Singleton<GuildWarController>.Instance.LeaderboardRankToShow = (int)Singleton<GuildWarController>.Instance.Rank;
		bool relative_to_player = true;

		// A guild without a rank falls back to the top of the board, and the request is then not
		// made relative to the player.
		if (Singleton<GuildWarController>.Instance.LeaderboardRankToShow == -1) {
			Singleton<GuildWarController>.Instance.LeaderboardRankToShow = 0;
			relative_to_player = false;
		}

		Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, relative_to_player, () => {
            PopulateLeaderboard ();
        });
	}

	public void ZoomToTop()
	{
		Singleton<GuildWarController>.Instance.LeaderboardRankToShow = 0;
        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => {
            PopulateLeaderboard ();
        });
	}

	public void NextLeaderboardPage()
	{
		// Example: with 10 entries and 25 guilds, a start of 10 becomes 20; since 20+10 exceeds 25
		// it is pulled back to 15, which shows ranks 15 to 24. When NumSignedUpGuilds is 0 or
		// less, no clamp is applied.
		Singleton<GuildWarController>.Instance.LeaderboardRankToShow += numLeaderboardEntries;

		// Check the rank is not too high
		if (Singleton<GuildWarController>.Instance.NumSignedUpGuilds > 0 && 
			Singleton<GuildWarController>.Instance.LeaderboardRankToShow + numLeaderboardEntries > Singleton<GuildWarController>.Instance.NumSignedUpGuilds) {
			Singleton<GuildWarController>.Instance.LeaderboardRankToShow = Singleton<GuildWarController>.Instance.NumSignedUpGuilds - numLeaderboardEntries;
		}

        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => {
            PopulateLeaderboard ();
        });
	}

	public void NextLeaderboardTier()
	{
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		int newTier = FindNextTier();

		// From tier 0, FindNextTier returns -1, so this keeps the view on tier 0.
		if (newTier < 0)
			newTier = 0;

		// The window jumps to the first rank of the chosen tier.
		Singleton<GuildWarController>.Instance.LeaderboardRankToShow = relevantEvent.GetRankForTier(newTier);

        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => {
            PopulateLeaderboard ();
        });
	}
    
	/// <summary>
	/// Walks toward tier 0 and skips tiers whose rank is -1, such as tiers with no eligible guilds;
	/// for example, from tier 3 with tier 2 empty it returns 1. It stops at 0 even when tier 0 is
	/// also -1.
	/// </summary>
	private int FindNextTier()
	{
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();

		// find next tier that has eligible guilds.  (e.g. not 'below 5%')
		int newTier = displayTier - 1;
		while (relevantEvent.GetRankForTier(newTier) == -1 && newTier > 0)
			newTier--;

		return newTier;
	}

	public void PreviousLeaderboardPage()
	{
		// Example: a start of 5 with 10 entries gives -5, which is clamped to 0.
		Singleton<GuildWarController>.Instance.LeaderboardRankToShow -= numLeaderboardEntries;
        
		// Check the rank is not too low
		if (Singleton<GuildWarController>.Instance.LeaderboardRankToShow < 0) {
			Singleton<GuildWarController>.Instance.LeaderboardRankToShow = 0;
		}

        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => {
            PopulateLeaderboard ();
        });
	}
    
	public void PreviousLeaderboardTier()
	{
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		int newTier = FindPreviousTier();

		// When no lower tier with an eligible rank exists, FindPreviousTier runs past the end and
		// the view does not move.
		if (newTier >= relevantEvent.RewardTiers.Count)
			return;

		Singleton<GuildWarController>.Instance.LeaderboardRankToShow = relevantEvent.GetRankForTier(newTier);

        Singleton<GuildWarController>.Instance.GetLeaderboard(numLeaderboardEntries, false, () => {
            PopulateLeaderboard ();
        });
	}

	/// <summary>
	/// Walks toward higher tier indexes and skips tiers with rank -1; it returns GetNumberOfTiers
	/// when none is found.
	/// </summary>
	private int FindPreviousTier()
	{
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();

		// find previous tier that has eligible guilds.  (e.g. not 'below 5%')
		int newTier = displayTier + 1;
		while (relevantEvent.GetRankForTier(newTier) == -1 && newTier < relevantEvent.GetNumberOfTiers())
			newTier++;

		return newTier;
	}

	private void PopulateLeaderboard(bool relative_to_player = false, bool only_display_tier = false)
	{
		// Rebuilding in this order puts the up button first, then the rows, then the down button
		// in sibling order.
		foreach (Transform child in leaderboardEntries.transform)
		{
			Destroy(child.gameObject);
		}

		// Check there's more results available above the current view
		if (Singleton<GuildWarController>.Instance.LeaderboardEntries.Count > 0 && Singleton<GuildWarController>.Instance.LeaderboardEntries [0].rank > 0) {
			GameObject go = UnityEngine.Object.Instantiate (leaderboardUpButtonPrefab);
			go.transform.SetParent (leaderboardEntries.transform, false);
			Button button = go.GetComponent<Button> ();
			button.onClick.AddListener (() => {
				PreviousLeaderboardPage ();
			});
		}

		// Populate
		foreach (GuildWarController.LeaderboardEntry entry in Singleton<GuildWarController>.Instance.LeaderboardEntries) 
		{
			GameObject go = UnityEngine.Object.Instantiate(leaderboardEntryPrefab);
			go.transform.SetParent(leaderboardEntries.transform, false);
			GuildWarLeaderboardEntryUI gv = go.GetComponent<GuildWarLeaderboardEntryUI>();
			gv.LeaderboardEntry = entry;
			gv.scoreText.text = entry.score.ToString ();
			gv.winsLossesText.text = string.Format ("{0}/{1}", entry.wins, entry.losses);
		}

		// Check there's more results available below the current view
		if (Singleton<GuildWarController>.Instance.NumSignedUpGuilds > -1 && 
			Singleton<GuildWarController>.Instance.LeaderboardRankToShow < Singleton<GuildWarController>.Instance.NumSignedUpGuilds - numLeaderboardEntries) {
			GameObject go = UnityEngine.Object.Instantiate (leaderboardDownButtonPrefab);
			go.transform.SetParent (leaderboardEntries.transform, false);
			Button button = go.GetComponent<Button> ();
			button.onClick.AddListener (() => {
				NextLeaderboardPage ();
			});
		}
		
		// Update top prize
		GuildWarEvent relevantEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		// The tier follows the window's start rank; a rank that maps to no tier (a negative
		// result) is treated as tier 0.
		displayTier = relevantEvent.GetTierForRank (Singleton<GuildWarController>.Instance.LeaderboardRankToShow);

		if (displayTier < 0)
			displayTier = 0;

		topPrize.RewardsTier = Singleton<GuildWarController>.Instance.GetRewardsTier(displayTier);
		topPrize.ButtonActive = TopPrizeButtonActive;
		// Populate is a coroutine because an on-demand card may have to load first, and it runs on
		// this component.
		StartCoroutine(topPrize.Populate());
	}
}
