/*
 * Holds public references to a button, a team item and two text labels.
 */
using UnityEngine;
using UnityEngine.UI;

public class DonatedArchetypeUI : MonoBehaviour
{
	public Button button;

	public NewHeroTeamItem teamItem;

	public TMPro.TextMeshProUGUI keys;

	public Text donor;
}
