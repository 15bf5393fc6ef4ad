/*
 * Drives a hero's combat animation through the action lifecycle inherited from ActionBase.
 * Entering Charging sets the equipped and transition weapon to AttackType and fires the draw or
 * charge triggers, using arm-masked variants when a physical shield is held. Entering
 * PerformingAction either attacks at once or first plays a shield sheathe and defers the attack.
 * While that sheathe runs, SheathingShield is shared by LateUpdate,
 * IsReadyToFinishPerformingAction and OnAnimationStateChanged, and the last of these fires the
 * attack when the sheathe ends. ActionEvent turns animation event names into weapon hold, sheathe,
 * load and release calls.
 */
using AdvancedInspector;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class HeroAction : ActionBase
{
    /// <summary>
    /// Hashes of full animator state paths, compared in OnAnimationStateChanged against the state
    /// ids passed in.
    /// </summary>
    protected int IdleStateID         = UnityEngine.Animator.StringToHash("Combat.Idle");
    protected int DrawWeaponStateID   = UnityEngine.Animator.StringToHash("Combat.Draw");
    protected int SheatheShieldFromChargeStateID = UnityEngine.Animator.StringToHash("Combat.SheatheShieldFromCharge");
    protected int SheatheShieldStateID = UnityEngine.Animator.StringToHash("Combat.SheatheShield");
    protected int ChargeStateID = UnityEngine.Animator.StringToHash("Combat.Charge");

    /// <summary>
    /// Animator trigger names; DrawTrigger is also compared literally with "Draw" and "Charge" to
    /// choose masked variants, so renaming it changes which branch runs.
    /// </summary>
    public string DrawTrigger = "Draw";
    public string AttackTrigger = "Attack";
    public string BlockedAttackTrigger = "AttackBlocked";
    public bool CanUseArmMask = true;
    /// <summary>
    /// When the animator goes from Draw back to Charge and finds the weapon sheathed, this decides
    /// whether it is put back in hand.
    /// </summary>
    public bool WeaponHeldAfterCharge = true;
    public bool InstantAttack = false;
    public bool InstantSheatheShield = false;

    private float AttackBlendBegin;
    private float AttackBlendEnd;
    private float AttackBlendProgress;


    protected WeaponAttacher Weapon;

    /// <summary>
    /// True from entering PerformingAction with a shield sheathe animation until the animator
    /// leaves the sheathe state. While true the attack is deferred and the action cannot finish.
    /// </summary>
    private bool SheathingShield = false;

    public override void Init(Performer performer, System.Collections.Generic.List<Performer> targets)
    {
        base.Init(performer, targets);

        // Cleared on every Init so a flag left from an earlier run cannot defer this one.
        SheathingShield = false;

        // Captured once, so later changes to Performer.ActiveWeapon are not seen by this action.
        Weapon = Performer.ActiveWeapon;
    }

    public override void LateUpdate()
    {
        // The base update is skipped only while waiting in PerformingAction; in other states it
        // runs even if the flag is set.
        if(CurrentState == State.PerformingAction && SheathingShield)
        {
            //don't update animator
            return;
        }
        base.LateUpdate();
    }

    public override bool IsReadyToFinishPerformingAction()
    {
        // Holds the action open until the deferred DoAttack has fired.
        if(SheathingShield)
        {
            return false;
        }

        return base.IsReadyToFinishPerformingAction();
    }

    protected override void OnStateChanged(State old_state, State new_state)
    {
        base.OnStateChanged(old_state, new_state);

        switch(new_state)
        {
            case State.Charging:
                if( Weapon )
                {
                    Performer.SetEquippedWeapon(AttackType);
                    Performer.SetTransitionWeapon(AttackType);
                }
                else
                {
                    Performer.SetEquippedWeapon(AttackType);
                    Performer.SetTransitionWeapon(AttackType);
                }

                // With InstantAttack no draw or charge trigger fires here; all shield handling
                // waits for PerformingAction.
                if( InstantAttack == false )
                {
                    // The shield is put away and its equipped weight zeroed at once, so the
                    // unmasked draw can play.
                    if( InstantSheatheShield && Performer.HasPhysicalShield() && Performer.ActiveShield )
                    {
                        Performer.ActiveShield.Sheathe();
                        Performer.SetShieldEquipped(0.0f);
                        Performer.SetTrigger(DrawTrigger);
                        if( DrawTrigger == "Charge" ) Performer.SetTrigger("ChargeMasked");
                    }
                    else if( Performer.HasPhysicalShield() && DrawTrigger == "Draw" && CanUseArmMask )
                    {
                        // The shield stays in hand, so the draw plays through the arm mask at full
                        // weight; DoAttack later sets the weight back to 0.
                        Performer.SetArmMaskWeight(1.0f);
                        Performer.SetTrigger("DrawMasked");
                        Performer.SetTrigger("Charge");
                    }
                    else
                    {
                        Performer.SetTrigger(DrawTrigger);
                        if( DrawTrigger == "Charge" ) Performer.SetTrigger("ChargeMasked");
                    }
                }

                break;

            case State.PerformingAction:
                // There are three outcomes with a shield: attack at once, sheathe first and defer,
                // or attack because the shield was already sheathed in Charging.
                if( Performer.HasPhysicalShield() )
                {
                    // Skips the sheathe animation entirely by sheathing directly and resetting the
                    // performer to idle before the attack trigger.
                    if( InstantAttack && Performer.ActiveShield)
                    {
                        Performer.ActiveShield.Sheathe();
                        Performer.ResetToIdle(0);
                        DoAttack();
                    }
                    else if( InstantSheatheShield == false )
                    {
                        Performer.SetTrigger("SheatheShield");
                        // DoAttack is called later from OnAnimationStateChanged once the sheathe
                        // transition completes.
                        SheathingShield = true;
                    }
                    else
                    {
                        DoAttack();
                    }
                }
                else
                {
                    DoAttack();
                }

                break;

            case State.ShutingDown:
                // Shutdown redraws the shield and returns the weapon to its sheath if it is still
                // held.
                if( Performer.HasPhysicalShield() )
                {
                    Performer.SetTrigger("DrawShield");
                }

                if( Weapon && Weapon.IsSheathed() == false )
                {
                    Weapon.Sheathe();
                }

                break;

            case State.CleaningUp:
                CleanUp();
                break;
        }
    }

    private string GetAttackTrigger()
    {
        // True if any non-null target carries a shield effect.
        bool has_shield_effect = false;

        foreach( Performer target in TargetList )
        {
            if( target != null && target.HasShieldEffect )
            {
                has_shield_effect = true;
            }
        }

        bool is_not_defense_card = (Card != null && Card.CardType != Card.ECardType.Defense);
        // All three conditions are needed. For example, with a shielded target and CanBeBlocked
        // true but HasBlockedAttack false, the plain AttackTrigger is used.
        if( CanBeBlocked && has_shield_effect && Performer.HasBlockedAttack )
        {
            return BlockedAttackTrigger;
        }
        else
        {
            return AttackTrigger;
        }
    }

    public void DoAttack()
    {
        Performer.SetTrigger( GetAttackTrigger() );

        // Zeroes the arm mask set for the masked draw so it no longer weighs on the attack.
        Performer.SetArmMaskWeight(0.0f);
    }

    public override void CleanUp()
    {
        Performer.SetEquippedWeapon(-1);
        base.CleanUp();
    }

    public override bool ActionEvent(string name)
    {
        // If the base rejects the event, no weapon handling runs.
        bool result = base.ActionEvent(name);
        if( result == false )
        {
            return result;
        }

        // Without a weapon every event below is ignored, and names not listed here do nothing.
        if( Weapon )
        {
            if( name == "DrawWeapon" )
            {
                Weapon.Hold();

                ParticleProjectile particle_projectile = Weapon.GetComponent<ParticleProjectile>();
                if( particle_projectile )
                {
                    particle_projectile.Equip();
                }
            }
            if( name == "DrawSecondaryWeapon" )
            {
                Weapon.HoldSecondary();
            }
            if( name == "SheatheWeapon" )
            {
                Weapon.Sheathe();
            }
            if( name == "SheatheSecondaryWeapon" )
            {
                Weapon.SheatheSecondary();
            }
            if( name == "LoadWeapon" )
            {
                Weapon.Load();
            }
            if( name == "ReleaseWeapon" )
            {
                // Detaches the weapon while keeping its world position, so it no longer follows
                // the performer.
                Weapon.transform.SetParent(null, true);
            }
        }

        return result;
    }

    public override void OnAnimationStateChanged(int prev_state, int new_state)
    {
        base.OnAnimationStateChanged(prev_state, new_state);

        if( new_state == ChargeStateID )
        {
            // do we need to hold weapon again because of "cancel" trigger?
            if( prev_state == DrawWeaponStateID && Weapon && Weapon.IsSheathed() && WeaponHeldAfterCharge )
            {
                Weapon.Hold();
            }
        }

        if( SheathingShield )
        {
            // The sheathe counts as finished on either SheatheShieldFromCharge to Charge or
            // SheatheShield to Idle; && binds tighter than ||.
            if( prev_state == SheatheShieldFromChargeStateID && new_state == ChargeStateID
                || ( prev_state == SheatheShieldStateID && new_state == IdleStateID ) )
            {
                // The deferred attack fires here, right after the flag is cleared so LateUpdate
                // and finishing resume.
                SheathingShield = false;

                DoAttack();

                FrameCount = 0; // reset the animator's update frame so we can update it again this frame
            }
        }
    }
}
