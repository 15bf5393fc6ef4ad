/*
 * Drives a monster's attack animation. Entering Charging sets the attack type and fires the charge
 * trigger; when a physical shield is held or the charge is instant, it fires the masked variant
 * and tweens the arm mask weight up. Entering PerformingAction picks a blocked or normal attack
 * from the targets' shield effects and tweens the shield and arm weights down. ShutingDown redraws
 * the shield and applies the effect. Update watches for a shield lost mid-charge, and ActionEvent
 * draws or sheathes the performer's current weapon.
 */
using AdvancedInspector;

using System.Collections.Generic;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class MonsterAction : ActionBase
{
    /// <summary>
    /// Compared literally with "Charge" and "ChargeInstant"; the masked trigger name appends
    /// "Masked", for example "ChargeInstantMasked".
    /// </summary>
    public string ChargeTrigger = "Charge";
    public string AttackTrigger = "Attack";
    public string BlockedAttackTrigger = "BlockedAttack";

    /// <summary>
    /// Set when a masked charge starts, so Update can tell that the shield disappeared during the
    /// charge.
    /// </summary>
    private bool HadPhysicalShield;

    public override void Init(Performer performer, List<Performer> targets)
    {
        base.Init(performer, targets);
    }

    public override void Update()
    {
        base.Update();

        if( CurrentState == State.Charging )
        {
            // Fires the plain charge once when the shield vanishes; clearing the flag first stops
            // it repeating every frame.
            if( HadPhysicalShield && Performer.HasPhysicalShield() == false )
            {
                HadPhysicalShield = false;
                Performer.SetTrigger(ChargeTrigger);
            }
        }
    }

    protected override void OnStateChanged(State old_state, State new_state)
    {
        base.OnStateChanged(old_state, new_state);

        switch(new_state)
        {
            case State.Charging:
                if( Performer != null )
                {
                    Performer.SetAttackType(AttackType);

                    if( (Performer.HasPhysicalShield() && ChargeTrigger == "Charge"  ) || ChargeTrigger == "ChargeInstant" )
                    {
                        // Tweens 0 to 1 over 0.2 seconds, calling OnUpdateArmWeight by name on
                        // each step, so renaming that method silently stops the tween's effect.
                        iTween.ValueTo( gameObject, iTween.Hash( "from", 0.0f, "to", 1.0f, "time", 0.2f, "onupdatetarget", gameObject, "onupdate", "OnUpdateArmWeight" ) );

                        Performer.SetTrigger(ChargeTrigger + "Masked");
                        HadPhysicalShield = true;
                    }
                    else
                    {
                        Performer.SetTrigger(ChargeTrigger);
                    }
                }
                break;

            case State.PerformingAction:
                bool has_shield_effect = false;

                for(int i = 0; i != TargetList.Count; ++i)
                {
                    Performer target = TargetList[i];
                    if( target != null && target.HasShieldEffect )
                    {
                        has_shield_effect = true;
                    }
                }

                // Unlike the hero, the performer's HasBlockedAttack is not consulted; any shielded
                // target with CanBeBlocked is enough.
                if( CanBeBlocked && has_shield_effect )
                {
                    if( Performer != null ) Performer.SetTrigger(BlockedAttackTrigger);
                }
                else
                {
                    if( Performer != null ) Performer.SetTrigger(AttackTrigger);
                }

                // Like the null checks above, this line checks Performer before use.
                if( Performer != null && Performer.HasPhysicalShield() )
                {
                    // Shield-equipped and arm mask weights both fade from 1 to 0 over the same 0.2
                    // seconds.
                    iTween.ValueTo( gameObject, iTween.Hash( "from", 1.0f, "to", 0.0f, "time", 0.2f, "onupdatetarget", gameObject, "onupdate", "OnUpdateShield" ) );
                    iTween.ValueTo( gameObject, iTween.Hash( "from", 1.0f, "to", 0.0f, "time", 0.2f, "onupdatetarget", gameObject, "onupdate", "OnUpdateArmWeight" ) );
                }

                break;

            case State.ShutingDown:
                if( Performer.HasPhysicalShield() )
                {
                    Performer.SetTrigger("DrawShield");
                }

                ApplyEffect();

                break;

            case State.CleaningUp:
                // Zeroes the arm mask in case a tween left it partway.
                Performer.SetArmMaskWeight(0.0f);
                CleanUp();
                break;
        }
    }

    /// <summary>
    /// Tween callbacks named by string in OnStateChanged; each forwards the current tween value to
    /// the performer.
    /// </summary>
    void OnUpdateShield(float f)
    {
        Performer.SetShieldEquipped(f);
    }
    void OnUpdateArmWeight(float f)
    {
        Performer.SetArmMaskWeight(f);
    }

    public override bool ActionEvent(string name)
    {
        bool result = base.ActionEvent(name);
        if( result == false )
        {
            return result;
        }

        // Reads ActiveWeapon at event time rather than a copy taken at Init.
        if( Performer.ActiveWeapon )
        {
            if( name == "DrawWeapon" )
            {
                Performer.ActiveWeapon.Hold();

                ParticleProjectile particle_projectile = Performer.ActiveWeapon.GetComponent<ParticleProjectile>();
                if( particle_projectile )
                {
                    particle_projectile.Equip();
                }
            }
            if( name == "SheatheWeapon" )
            {
                Performer.ActiveWeapon.Sheathe();
            }
        }

        return result;
    }

    public override void CleanUp()
    {
        base.CleanUp();
    }
}
