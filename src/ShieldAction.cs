/*
 * Runs a shield action that brings out a physical shield, first putting away one that is already
 * out. On entering PerformingAction, it either triggers the sheathe animation and sets a flag or
 * draws at once. OnAnimationStateChanged waits for the animator to go from the sheathe state to
 * idle before drawing. DrawShield applies the effect directly only when no "PerformAction" custom
 * event is defined.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public class ShieldAction : ActionBase
{
    /// <summary>
    /// These hashes only match when the animator's states have these exact layer-qualified names.
    /// </summary>
    int DrawShieldStateID = Animator.StringToHash("Combat.DrawShield");
    int IdleStateID = Animator.StringToHash("Combat.Idle");
    protected int SheatheShieldStateID = Animator.StringToHash("Combat.SheatheShield");

    /// <summary>
    /// Set while a sheathe is in progress, so the draw follows exactly once, after the sheathe
    /// reaches idle.
    /// </summary>
    bool SheathingShield = false;

    public override void Init(Performer performer, List<Performer> targets)
    {
        base.Init(performer, targets);
    }

    protected override void OnStateChanged(State old_state, State new_state)
    {
        base.OnStateChanged(old_state, new_state);

        switch (new_state)
        {
            case State.Charging:
                // ChargeShield fires only when the performer has no physical shield but one is
                // already playing.
                if (!Performer.HasPhysicalShield())
                {
                    if (Performer.IsPlayingPhysicalShield())
                    {
                        Performer.SetTrigger("ChargeShield");
                    }
                }
                break;

            case State.PerformingAction:
                if (Performer.HasPhysicalShield())
                {
                    Performer.SetTrigger("SheatheShield");
                    SheathingShield = true;
                }
                else
                {
                    DrawShield();
                }
                break;

            case State.CleaningUp:
                CleanUp();
                break;
        }
    }

    void DrawShield()
    {
        Performer.SetTrigger("DrawShield");
        if (!CustomEvents.ContainsKey("PerformAction"))
        {
            ApplyEffect();
        }
    }

    public override void OnAnimationStateChanged(int prev_state, int new_state)
    {
        base.OnAnimationStateChanged(prev_state, new_state);

        // Both hashes must match, so other transitions out of SheatheShield do not trigger a draw.
        if (SheathingShield && prev_state == SheatheShieldStateID && new_state == IdleStateID)
        {
            SheathingShield = false;
            DrawShield();
        }
    }

    public override void CleanUp()
    {
        base.CleanUp();
    }

}
