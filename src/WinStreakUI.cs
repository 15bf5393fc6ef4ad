/*
 * Displays the current win streak, its bonus value and the time left until the streak ends,
 * reading the Pit singleton every frame.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class WinStreakUI : MonoBehaviour
{
    public TextMeshProUGUI winStreak;
    public TextMeshProUGUI winStreakBonus;
    public TextMeshProUGUI winStreakEnd;

    ActivationController activation = new ActivationController();

    void Start()
    {
        // Registers the end timer's object with the condition that the streak is positive.
        activation.Add(winStreakEnd.gameObject, () => Singleton<Pit>.Instance.WinStreak > 0 , false);
        activation.Update();
    }

    void Update()
    {
        activation.Update();

        winStreak.text = $"{Singleton<Pit>.Instance.WinStreak}";
        winStreakBonus.text = String.Format("Bonus: {0}".Localise("ARENA_BONUS"), Singleton<Pit>.Instance.winStreakBonus.ComputeLevelValue(Singleton<Pit>.Instance.WinStreak));
        TimeSpan time = new TimeSpan(0, 0, Singleton<Pit>.Instance.SecondsToWinStreakEnd);
        // Shows only the minutes and seconds components. For example, 125 seconds gives 02:05, and
        // 3725 seconds also gives 02:05 because the hour is dropped.
        winStreakEnd.text = String.Format("{0:mm\\:ss}", time);
    }
}
