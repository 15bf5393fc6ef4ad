/*
 * Pauses gameplay by holding Time.timeScale at 0 while its state machine is in "Active", and
 * otherwise eases the time scale back, toward GameSpeed during a round or toward 1 outside one.
 */
using UnityEngine;

public class PauseController : Singleton<PauseController>
{
    protected override bool Persistent { get { return false; } }

    public GameObject ui;
    public GameObject pauseButton;

    ActivationController activation = new ActivationController();
    StateMachine sm;

    void Update()
    {
        activation.Update();

        if (sm.CurrentState == "Active")
        {
            Time.timeScale = 0;
        }
        else if (Game.Instance.GameManager.IsPlayingRound())
        {
            // Each frame moves 20% of the remaining gap. With GameSpeed 2 and starting from 0, the
            // scale goes 0.4, then 0.72, and so on toward 2.
            Time.timeScale = Mathf.Lerp(Time.timeScale, 1 * Game.Instance.GameSpeed, 0.2f);
        }
        else
        {
            Time.timeScale = Mathf.Lerp(Time.timeScale, 1, 0.2f);
        }
    }

    void Start()
    {
        sm = GetComponent<StateMachine>();

        activation.Add(ui, () => { return sm.CurrentState == "Active"; });
        // The pause button is shown only during a round after the "AllowQuitDungeon" onboarding
        // step is completed.
        activation.Add(pauseButton, () => { return Game.Instance.GameManager.IsPlayingRound() && Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("AllowQuitDungeon"); });
    }

    public void QuitDungeon()
    {
        Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        sm.SendEvent("Deactivate");
        // The scale is reset at once instead of easing, so play resumes at normal speed.
        Time.timeScale = 1;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Resetting here keeps the game from staying frozen if this object is destroyed mid-pause.
        Time.timeScale = 1;
    }
}
