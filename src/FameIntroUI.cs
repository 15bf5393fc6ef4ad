/*
 * Each frame, copies the session player's fame level plus one, name (empty when null) and the
 * fraction Fame / FameToNextLevel into the bound text fields and image fill.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FameIntroUI : MonoBehaviour
{
    public TextMeshProUGUI fameLevel;
    public TextMeshProUGUI playerName;
    public Image fameProgress;

	private void Update()
	{
        fameLevel.text = (Singleton<Session>.Instance.Player.FameLevel + 1).ToString();
        fameProgress.fillAmount = (float)Singleton<Session>.Instance.Player.Fame / Singleton<Session>.Instance.Player.FameToNextLevel;
        playerName.text = Singleton<Session>.Instance.Player.PlayerName != null ? Singleton<Session>.Instance.Player.PlayerName.ToString() : string.Empty;
	}
}
