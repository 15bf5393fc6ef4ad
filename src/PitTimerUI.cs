/*
 * Shows the time left in the Pit's current event each frame, with negative values clamped to zero.
 */
using UnityEngine;
using System;
using TMPro;

public class PitTimerUI : MonoBehaviour
{
    public TextMeshProUGUI eventTimer;

    void Update()
    {
        int secondsRemaining = Singleton<Pit>.Instance.SecondsToCurrentEventEnd;
        // A negative value would make the TimeSpan negative.
        if (secondsRemaining < 0)
            secondsRemaining = 0;

        TimeSpan t = new TimeSpan(0, 0, secondsRemaining);
        eventTimer.text = RealtimeManager.TimeSpanToString(t);
    }
}
