/*
 * Runs a transformation action that hides the performer's skinned mesh while this object's tween
 * animator plays, then reveals it near the end. Init caches both components and moves straight
 * into PerformingAction, where OnStateChanged hides the mesh. Update watches layer 0 of the
 * animator and, once it is almost finished, shows the performer again, forces its Appear state and
 * hides the tween's own mesh. The action can finish only after the mesh is visible, and cleanup
 * destroys this object.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public class TransformAction : ActionBase
{
	public override void Init(Performer performer, List<Performer> targets)
    {
        base.Init(performer, targets);
        // Takes the first SkinnedMeshRenderer found under the performer.
        SMR = Performer.GetComponentInChildren< SkinnedMeshRenderer >();
        TweenAnimator = GetComponent<Animator>();
        CurrentState = State.PerformingAction;
        ActionEvent("Begin");
    }
            
    public override void Update( )
    {
        base.Update();
        if( CurrentState != State.PerformingAction )
            return;

        // Once the mesh is re-enabled this returns early, so the reveal runs only once.
        if( SMR.enabled )
            return;

        if( TweenAnimator == null )
            return;

        var animatorstate = TweenAnimator.GetCurrentAnimatorStateInfo(0);
        // normalizedTime 1 is one full play of the state, so 0.97 reveals just before the tween
        // ends.
        if( animatorstate.normalizedTime >= 0.97f && SMR != null )
        {
            SMR.enabled = true;
            var parentSMR = SMR.GetComponentInParent< Performer >();
            if( parentSMR != null )
                parentSMR.ForceState("Appear", 0.0f, -1);
            var childSMR = TweenAnimator.GetComponentInChildren< SkinnedMeshRenderer >();
            // This is the tween object's own mesh, hidden so only the real performer remains
            // visible.
            childSMR.enabled = false;
        }
    }

    protected override void OnStateChanged(State old_state, State new_state)
    {
        base.OnStateChanged(old_state, new_state);

        switch (new_state)
        {
            case State.PerformingAction:
                // Hide
                if(SMR != null)
                    SMR.enabled = false;
                break;

            case State.CleaningUp:
                CleanUp();
                break;
        }
    }

    public void EnableProp(string name)
    {
        SetPropEnabled(name, true);
    }

    public override bool IsReadyToFinishPerformingAction()
    {
        // Finishing also waits for Update to have made the performer's mesh visible again.
        if( CanFinish() && SMR.enabled == true )
            return true;
        return false;
    }

    public override bool ActionEvent(string name)
    {
        bool original_result = base.ActionEvent(name);

        return original_result;
    }

    public override void CleanUp()
    {
        base.CleanUp();
        // The action object owns itself and is removed as part of cleanup.
        Destroy(this.gameObject);
    }

    SkinnedMeshRenderer SMR;
    Animator TweenAnimator;
}
