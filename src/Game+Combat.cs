/*
 * Holds the Game component's inspector references for turn-count, speed, win-streak, pit-timer,
 * exit-prompt, letterbox and limit-break announcement UI.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class Game : MonoBehaviour
{
	public GameObject TurnRemainingUI = null;
	public Image TurnsFill;
	public Image TurnsFillOutline;
	public GameObject SpeedButton = null;
	public GameObject WinStreakUI = null;
	public GameObject PitTimerUI = null;

	public GameObject tapToExit;

	public LetterBox LetterBox = null;

	public LimitBreakAnnounceUI LimitBreakAnnounce = null;
}
