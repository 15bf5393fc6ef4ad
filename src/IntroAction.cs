/*
 * Plays an intro animation as an action. Init jumps straight to PerformingAction without charging
 * and sends the "Begin" event. Entering PerformingAction forces the performer into the "Intro"
 * animator state, and CleaningUp calls CleanUp.
 */
using AdvancedInspector;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class IntroAction : ActionBase
{
    public override void Init(Performer performer, System.Collections.Generic.List<Performer> targets)
    {
        base.Init(performer, targets);

        // Set before ActionEvent so "Begin" is handled with the action already performing.
        CurrentState = State.PerformingAction;
        ActionEvent("Begin");
    }

    protected override void OnStateChanged(State old_state, State new_state)
    {
        base.OnStateChanged(old_state, new_state);

        switch(new_state)
        {
            case State.Charging:
                break;

            case State.PerformingAction:
                if( Performer != null )
                {
                    Performer.ForceState("Intro", 0, -1);
                }
                break;

            case State.ShutingDown:
                break;

            case State.CleaningUp:
                CleanUp();
                break;
        }
    }

    public override void CleanUp()
    {
        base.CleanUp();
    }
}
