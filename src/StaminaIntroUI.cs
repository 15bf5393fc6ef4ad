/*
 * Each frame, writes the player's current and maximum stamina into `staminaText` using a localised
 * "{0}/{1}" format.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class StaminaIntroUI : MonoBehaviour
{
    public TextMeshProUGUI staminaText;
    public Button staminaButton;

    private void Update()
    {
        staminaText.text = string.Format(Singleton<LocalisationManager>.Instance.GetLocalisedText("{0}/{1}"), Session.Instance.Player.Stamina, Session.Instance.Player.MaxStamina);
    }
}
