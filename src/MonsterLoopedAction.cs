/*
 * Adds a timed loop to a monster attack. LoopState stays Into until the animator enters
 * Combat.LoopedAction, which switches it to Looping and raises "PerformAction". Looping
 * accumulates frame time, and once LoopTime is passed it shuts down the listed prop particles,
 * detaches their instances, raises "LoopFinished" and fires "LoopedActionOutOf". ScaleAdjuster is
 * serializable data pairing a bone attachment point with a scale for the inspector.
 */
using AdvancedInspector;

using UnityEngine;

using System.Collections.Generic;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class MonsterLoopedAction : MonsterAction
{
    /// <summary>
    /// Seconds, compared with a strict greater-than. With LoopTime 1.0 at 0.25-second frames, the
    /// exit happens on the fifth frame, at 1.25.
    /// </summary>
    public float LoopTime = 1.0f;
    public List<string> PropParticlesToShutdown = new List<string>();

    enum LoopedActionState
    {
        Into,
        Looping,
        WaitForParticleShutdown,
        OutOf
    }

    private LoopedActionState LoopState;
    private float CurrLoopTime;

    int LoopedActionStateID = Animator.StringToHash("Combat.LoopedAction");

    public override void Init(Performer performer, List<Performer> targets)
    {
        base.Init(performer, targets);

        // Reset on each Init so a reused instance waits for the loop state again.
        LoopState = LoopedActionState.Into;
        CurrLoopTime = 0.0f;
    }

    public override void Update()
    {
        base.Update();

        switch (LoopState)
        {
            case LoopedActionState.Into:
                break;

            case LoopedActionState.Looping:
                // Uses scaled frame time, so pausing or slowing time stretches the loop.
                CurrLoopTime += Time.deltaTime;
                if (CurrLoopTime > LoopTime)
                {
                    if (PropParticlesToShutdown.Count > 0)
                    {
                        LoopState = LoopedActionState.WaitForParticleShutdown;
                        // Each listed name goes to ShutdownParticles even if it is not a key in
                        // Props; only names found in Props have their instances detached.
                        foreach (string particle_name in PropParticlesToShutdown)
                        {
                            ShutdownParticles(particle_name);
                            if (Props.ContainsKey(particle_name))
                            {
                                foreach (GameObject prop_instance in Props[particle_name].PropInstances)
                                {
                                    if (prop_instance != null)
                                    {
                                        // Unparenting keeps world position, so the fading
                                        // particles stay where they are instead of following the
                                        // monster.
                                        prop_instance.transform.parent = null;
                                    }
                                }
                            }
                        }

                        Performer.DoEvent("LoopFinished");
                        LoopState = LoopedActionState.OutOf;
                        Performer.SetTrigger("LoopedActionOutOf");
                    }
                    else
                    {
                        Performer.DoEvent("LoopFinished");
                        LoopState = LoopedActionState.OutOf;
                        Performer.SetTrigger("LoopedActionOutOf");
                    }
                }
                break;

            case LoopedActionState.WaitForParticleShutdown:
                {
                    // Stays in this state until every instance of the listed props compares equal
                    // to null, as destroyed Unity objects do.
                    bool no_more_particles = true;

                    foreach (string particle_name in PropParticlesToShutdown)
                    {
                        if (Props.ContainsKey(particle_name))
                        {
                            foreach (GameObject prop_instance in Props[particle_name].PropInstances)
                            {
                                if (prop_instance != null)
                                {
                                    no_more_particles = false;
                                }
                            }
                        }
                    }

                    if (no_more_particles)
                    {
                        LoopState = LoopedActionState.OutOf;
                        Performer.SetTrigger("LoopedActionOutOf");
                    }
                }
                break;

            case LoopedActionState.OutOf:
                break;
        }

    }

    public override void OnAnimationStateChanged(int prev_state, int new_state)
    {
        base.OnAnimationStateChanged(prev_state, new_state);

        // Entering the loop state starts the timer phase but does not reset CurrLoopTime.
        if (new_state == LoopedActionStateID)
        {
            LoopState = LoopedActionState.Looping;
            Performer.DoEvent("PerformAction");
        }
    }
}

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
[System.Serializable]
public class ScaleAdjuster
{
    /// <summary>
    /// Plain inspector data; nothing in this class uses the bone or the scale.
    /// </summary>
    [AdvancedInspector.Inspect()]
    public AttachmentPoint Bone;
    [AdvancedInspector.Inspect()]
    public float AdjustmentScale = 1.0f;
}
