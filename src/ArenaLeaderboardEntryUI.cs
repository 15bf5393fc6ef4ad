/*
 * Styles one leaderboard row by whether it belongs to the current player. SetCurrentPlayer turns
 * the highlight background and the optional rank and points icons on or off, and picks one of two
 * colours for the rank, name and score text.
 */
using UnityEngine;
using UnityEngine.UI;

public class ArenaLeaderboardEntryUI : MonoBehaviour {
	public TMPro.TextMeshProUGUI playerRank;
	public Text playerName;
	public TMPro.TextMeshProUGUI score;
	public Image bg; 
    public Image rankChangeIcon;
    public Image rankIcon;
    public Image pointsIcon;

    public Color currentPlayerTextColor;
	public Color otherPlayerTextColor;

	public GameObject premiumTime;

	public void SetCurrentPlayer(bool current, bool premium = false)
	{
		bg.enabled = current;
		playerRank.color = current ? currentPlayerTextColor : otherPlayerTextColor;
		playerName.color = current ? currentPlayerTextColor : otherPlayerTextColor;
		score.color = current ? currentPlayerTextColor : otherPlayerTextColor;

        if (rankIcon)
            rankIcon.enabled = current;
        if (pointsIcon)
            pointsIcon.enabled = current;

		// premiumTime follows its own flag, whether or not the row belongs to the current player.
		if (premiumTime)
			premiumTime.SetActive (premium);
	}
}
