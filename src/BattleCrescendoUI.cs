/*
 * Runs the battle crescendo display each frame during a round, but only while no InfoBoxUI
 * instance exists. It reads the BattleCrescendoManager singleton: a turns counter appears while
 * both turns remaining and the next percentage are positive, and the current damage bonus is shown
 * on the Game's crescendo object, which is deactivated whenever the bonus is zero or less. A
 * change in the bonus also raises an announcement.
 */
using UnityEngine;
using TMPro;

public class BattleCrescendoUI : MonoBehaviour
{
    public TextMeshProUGUI Text;

    public GameObject TurnsContainer;
    public TextMeshProUGUI TurnsText;

    public Transform NotifierPosition;

    /// <summary>
    /// Last bonus percentage announced; it starts at zero, so the first positive value read in
    /// Update is announced, and later ones only when they differ.
    /// </summary>
    private float currentPercentage = 0;

    private void Update()
    {
        if (Game.Instance && Game.Instance.GameManager.IsPlayingRound() && InfoBoxUI.Instance == null)
        {
            int turnsRemaining = Singleton<BattleCrescendoManager>.Instance.GetRemainingTurnsUntilPercentageChange();
            float nextPercentage = Singleton<BattleCrescendoManager>.Instance.GetNextPercentageValue();

            // For example, 2 turns remaining until a next value of 10 fills the localised message
            // with 10 and then 2.
            if (turnsRemaining > 0 && nextPercentage > 0)
            {
                if (!TurnsContainer.activeInHierarchy)
                {
                    TurnsContainer.SetActive(true);
                }

                TurnsText.text = string.Format("BATTLE_CRESCENDO_TURNS_REMAINING".Localise(), nextPercentage, turnsRemaining);
            }
            else
            {
                if (TurnsContainer.activeInHierarchy)
                {
                    TurnsContainer.SetActive(false);
                }
            }

            // This local shadows the field of the same name, so the code below uses this. to reach
            // the stored value.
            float currentPercentage = Singleton<BattleCrescendoManager>.Instance.GetCurrentPercentageValue();
            if (currentPercentage > 0)
            {
                if (this.currentPercentage != currentPercentage)
                {
                    this.currentPercentage = currentPercentage;

                    // Show new percentage value in notifications, if it's a new one
                    Game.Instance.LimitBreakAnnounce.Show("BATTLE_CRESCENDO_ABILITY".Localise(),
                        string.Format("BATTLE_CRESCENDO_DAMAGE_INCREASED".Localise(), currentPercentage));
                }

                if (!Game.Instance.BattleCrescendoUI.activeInHierarchy)
                {
                    Game.Instance.BattleCrescendoUI.SetActive(true);
                }

                Text.text = string.Format("BATTLE_CRESCENDO_BONUS".Localise(), currentPercentage);
            }
            else
            {
                if (Game.Instance.BattleCrescendoUI.activeInHierarchy)
                {
                    Game.Instance.BattleCrescendoUI.SetActive(false);
                }
            }
        }
    }
}
