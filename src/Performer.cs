/*
 * Drives the visible side of one battle character. It runs the Animator and tracks the current
 * Combat and HitReact layer states. It attaches and swaps weapons and shields, tints renderers
 * from scene lights, turns the body toward its target, runs the character into its slot, and fires
 * sounds, props and partner hit reactions from animation events. Awake finds layers, parameters,
 * bones and weapons. BeginChargingAction installs a CurrentAction that Update, LateUpdate and
 * DoEvent consult each frame until CleanUpCurrentAction or TerminateAction clears it. Animation
 * events are queued and run at the start of the next Update. The parent transform is treated as
 * the movable, rotatable body root, and the grandparent as the slot.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public class Performer : MonoBehaviour
{

    /// <summary>
    /// Lower bound of the random speed range. A uniform Random.value lerps between MinSpeed and
    /// MaxSpeed, so 0.5 gives 1.0 with these defaults. The range feeds the SpeedRandomiser
    /// parameter in Awake and animator.speed on death and celebration.
    /// </summary>
    public float MinSpeed = 0.8f;
    public float MaxSpeed = 1.2f;
    [HideInInspector]
    public Performer Target;
    [HideInInspector]
    public Camera SceneCamera;
    /// <summary>
    /// Bone names are matched case-insensitively by FindAttachment, searching depth-first from this
    /// transform. A name that is not found leaves its attachment point to the fallbacks in
    /// SetUpAttachmentPoints.
    /// </summary>
    public string RootBoneName = "SKL_Root_MD";
    public string HipBoneName = "SKL_Hip_MD";
    public string ProjectileTargetBoneName = "SKL_Chest_MD";
    public string LeftHandBoneName = "SKL_Weapon_LF";
    public string RightHandBoneName = "SKL_Weapon_RT";
    public string HeadBoneName = "SKL_Head_MD";
    /// <summary>
    /// Defaults to the same bone as HipBoneName, so the Custom and BaseBone attachment points
    /// coincide unless this is changed.
    /// </summary>
    public string CustomBoneName = "SKL_Hip_MD";
    /// <summary>
    /// Trigger set on every enemy performer by TriggerDeathCelebrationIfAppropriate once this
    /// character's faction has lost.
    /// </summary>
    public string CelebrationTrigger = "Celebrate";
    public bool IsHero;
    /// <summary>
    /// Units per second along the parent's local z during the run-in. At zero or below,
    /// RunIntoPlace skips the run and marks the character Stopped.
    /// </summary>
    public float RunSpeed = 0.0f;

    /// <summary>
    /// Once the parent is within this distance of local z = 0, the run-in speed is scaled down
    /// toward MaxDeceleration along a DecelerationPow curve, and the "ToIdle" trigger is sent.
    /// </summary>
    public float DecelerationDist = 0.7f;
    float MaxDeceleration = 0.4f;
    float DecelerationPow = 2.0f;

    public float DefaultHeadScale = 1.0f;
    public GameObject DeathEffect = null;

    /// <summary>
    /// Run-in progress. Running lasts until the deceleration zone is reached. Stopping follows once
    /// "ToIdle" has been sent. Stopped comes once local z reaches 0. IsRunning is true for both
    /// Running and Stopping.
    /// </summary>
    enum RunState
    {
        Running,
        Stopping,
        Stopped,
    };
    RunState CurrentRunState = RunState.Stopped;
    Vector3 DefaultScale = Vector3.one;
    /// <summary>
    /// Set in Awake only when the controller has a bool "Asleep" and the HitReact layer has a
    /// "Sleeping" state. RefreshCustomIdle drives sleep only when this is true.
    /// </summary>
    bool CanSleep = false;
    /// <summary>
    /// True when the controller has a float "CastDir", which BeginChargingAction then sets from the
    /// caster's and target's order in the ally list.
    /// </summary>
    bool HasDirectionalBuffs = false;

    /// <summary>
    /// Order matters: values index CharacterSounds through int casts, and
    /// PlayCharacterSound(AnimationEvent) matches the event string against these exact names.
    /// </summary>
    public enum ECharacterSounds
    {
        HitReact,
        Death,
        BattleCry,
        BattleEndHappy,
        BattleEndSad,
        BattleEndCelebrate,
        FootStep
    }

    [System.Serializable]
    public class CharacterSoundVariants
    {
        public CharacterSoundVariants()
        {
            Sounds = new List<AudioClip>();
        }

        public List<AudioClip> Sounds;
    }

    /// <summary>
    /// May be shorter than the enum. Every lookup compares the index with Length before reading.
    /// </summary>
    [Collection(typeof(ECharacterSounds))]
    public CharacterSoundVariants[] CharacterSounds;

    /// <summary>
    /// Parameter and state names are hashed once per instance, so per-frame animator calls avoid
    /// rehashing strings.
    /// </summary>
    private int TransitionWeaponParameter = Animator.StringToHash("TransitionWeapon");
    private int EquippedWeaponParameter = Animator.StringToHash("EquippedWeapon");
    private int EquippedShieldParameter = Animator.StringToHash("EquippedShield");
    private int AttackTypeParameter = Animator.StringToHash("AttackType");

    /// <summary>
    /// State IDs hash full paths ("Layer.State") so they compare directly with
    /// AnimatorStateInfo.fullPathHash. HitReactDeadStateID and DeathStateID hash the same path.
    /// </summary>
    private int AttackStateID = Animator.StringToHash("Combat.Attack");
    private int AttackBlockedStateID = Animator.StringToHash("Combat.AttackBlocked");

    private int CelebrateStateID = Animator.StringToHash("HitReact.Celebrate");
    private int CelebrateIntoStateID = Animator.StringToHash("HitReact.CelebrateInto");

    private int HitReactStateID = Animator.StringToHash("HitReact.HitReact");
    private int HitReactDeadStateID = Animator.StringToHash("HitReact.Death");
    private int BreakShieldStateID = Animator.StringToHash("HitReact.BreakShield");
    private int ChargeID = Animator.StringToHash("Combat.Charge");
    private int IntroStateID = Animator.StringToHash("Combat.Intro");
    private int DeathStateID = Animator.StringToHash("HitReact.Death");

    private ActionBase SummonAllyActionInstance;
    /// <summary>
    /// At most one action at a time: BeginChargingAction logs an error and returns if one is set.
    /// While it is null, Update eases the body rotation back to identity.
    /// </summary>
    private ActionBase CurrentAction;

    private Animator animator;
    /// <summary>
    /// Captured in Awake from whatever state the Combat layer starts in. IsIdle and the rotation
    /// blend compare against this value.
    /// </summary>
    private int IdleAnimationStateID;
    private int CurrentAnimationStateID;
    /// <summary>
    /// Refreshed each LateUpdate. The previous value is kept there to detect entering
    /// CelebrateInto.
    /// </summary>
    private int CurrentHitReactStateID;

    /// <summary>
    /// Layer indices stay -1 when the controller has no layer with that name. ResetToIdle and
    /// SetArmMaskWeight check for -1 before use.
    /// </summary>
    private int CombatLayer;
    private int HitReactLayer;
    private int RightArmLayer;
    /// <summary>
    /// Float curves read from the animator: weapon trail strength, camera shake each frame, and
    /// theme intensity and light dimming while an action is performing.
    /// </summary>
    private int WeaponTrailHash = Animator.StringToHash("WeaponTrail");
    private int SecondaryWeaponTrailHash = Animator.StringToHash("SecondaryWeaponTrail");
    private int CameraShakeHash = Animator.StringToHash("CameraShake");
    private int ThemeIntensityHash = Animator.StringToHash("ThemeIntensity");
    private int DimLightsHash = Animator.StringToHash("DimLights");

    private WeaponAttacher _ActiveShield = null;
    /// <summary>
    /// A physical shield chosen at charge time. It waits here until a "DrawShield" event makes it
    /// the ActiveShield. GetAttachment also falls back to it for weapon points.
    /// </summary>
    private WeaponAttacher QueuedShield = null;
    /// <summary>
    /// Set only through Set_HasShieldEffect, which UpdateShieldStatus calls with whether any Shield
    /// component still has health.
    /// </summary>
    private bool _HasShieldEffect = false;
    /// <summary>
    /// Last value passed to SetShieldEquipped, including each step of the iTween fade in
    /// DestroyPhysicalShield.
    /// </summary>
    public float EquippedShieldParameterValue = 0.0f;

    /// <summary>
    /// The active weapon attacher - DO NOT SET THIS DIRECTLY
    /// </summary>
    private WeaponAttacher _ActiveWeapon = null;

    /// <summary>
    /// A map of all of the weapons we have attached to us
    /// </summary>
    Dictionary<WeaponClass, List<WeaponAttacher>> Weapons;

    /// <summary>
    /// Indexed by the AttachmentPoint enum and sized by AttachmentPoint.Count. Slots that are never
    /// filled stay null.
    /// </summary>
    Transform[] AttachmentPoints;

    /// <summary>
    /// Set true in Awake. DoDeathCleanup sets it false once the death clip has played through,
    /// which stops LateUpdate from repeating the cleanup or the celebration sting.
    /// </summary>
    public bool Alive
    {
        get;
        set;
    }

    /// <summary>
    /// A capability flag: true when the controller has an "AttackBlocked" trigger. It does not
    /// record that an attack was blocked.
    /// </summary>
    public bool HasBlockedAttack
    {
        get;
        set;
    }

    /// <summary>
    /// When set, GetAttachment returns this for Base and Invalid points, and ShutdownStatusEffects
    /// searches under it instead of this object.
    /// </summary>
    public GameObject Slot
    {
        get;
        set;
    }

    public WeaponAttacher ActiveShield
    {
        get
        {
            return _ActiveShield;
        }
        private set
        {
            _ActiveShield = value;
        }
    }

    /// <summary>
    /// Returns true if a shield exists and its health is > 0
    /// </summary>
    public bool HasShieldEffect
    {
        get
        {
            return _HasShieldEffect;
        }
    }

    /// <summary>
    /// Read-only. It changes only through SetActiveWeapon, which routes non-offensive shields to
    /// ActiveShield instead.
    /// </summary>
    public WeaponAttacher ActiveWeapon
    {
        get
        {
            return _ActiveWeapon;
        }
    }

    /// <summary>
    /// Caches animator layers and optional parameters, the skinned mesh and its material,
    /// attachment points and renderers. Without a Game instance, it also gathers weapons already in
    /// the hierarchy.
    /// </summary>
    private void Awake()
    {
        Alive = true;
        // Reads the parent's scale, so a Performer must sit under a parent transform; much of the
        // class moves and rotates that parent.
        DefaultScale = transform.parent.localScale;

        CombatLayer = HitReactLayer = RightArmLayer = -1;
        animator = GetComponent<Animator>();
        if (animator)
        {
            for (int i = 0; i < animator.layerCount; ++i)
            {
                if (animator.GetLayerName(i) == "Combat")
                {
                    CombatLayer = i;
                }
                if (animator.GetLayerName(i) == "HitReact")
                {
                    HitReactLayer = i;
                }
                if (animator.GetLayerName(i) == "RightArm")
                {
                    RightArmLayer = i;
                }
            }

            // Both layer states are captured at startup. The Combat state becomes the definition
            // of idle for this character.
            IdleAnimationStateID = CurrentAnimationStateID = animator.GetCurrentAnimatorStateInfo(CombatLayer).fullPathHash;
            CurrentHitReactStateID = animator.GetCurrentAnimatorStateInfo(HitReactLayer).fullPathHash;
            HasBlockedAttack = false;
            CanSleep = false;
            HasDirectionalBuffs = false;
            // Optional features are detected from the parameter list, so one script serves
            // controllers with different parameter sets.
            foreach (var param in animator.parameters)
            {
                if (param.type == AnimatorControllerParameterType.Trigger)
                {
                    if (param.name == "AttackBlocked")
                    {
                        HasBlockedAttack = true;
                    }
                }
                else if (param.type == AnimatorControllerParameterType.Bool)
                {
                    if (param.name == "Asleep" && animator.HasState(HitReactLayer, Animator.StringToHash("Sleeping")))
                    {
                        CanSleep = true;
                    }
                }
                else if (param.type == AnimatorControllerParameterType.Float)
                {
                    if (param.name == "SpeedRandomiser")
                    {
                        // Each instance gets its own speed multiplier, chosen once here between
                        // MinSpeed and MaxSpeed.
                        animator.SetFloat(param.name, Mathf.Lerp(MinSpeed, MaxSpeed, Random.value));
                    }
                    if (param.name == "CastDir")
                    {
                        HasDirectionalBuffs = true;
                    }
                }
            }
        }
        // The first skinned mesh under this object is the one FlashWhite and RefreshCustomMaterial
        // swap materials on. DefaultMaterial is what they restore.
        SkinnedMesh = GetComponentInChildren<SkinnedMeshRenderer>();
        if (SkinnedMesh)
        {
            DefaultMaterial = SkinnedMesh.material;
            // Keeps skinned bounds updated when off screen.
            SkinnedMesh.updateWhenOffscreen = true;
        }

        if (Game.Instance)
        {
            FlashMaterial = Game.Instance.FlashWhiteMaterial;
        }

        SetUpAttachmentPoints();

        // With no Game instance, weapons already under this object are held and grouped by
        // WeaponType here. Otherwise AttachWeapons supplies the map later.
        if (Game.Instance == null)
        {
            Weapons = new Dictionary<WeaponClass, List<WeaponAttacher>>();
            WeaponAttacher[] weapon_instances = GetComponentsInChildren<WeaponAttacher>();
            foreach (WeaponAttacher weapon in weapon_instances)
            {
                weapon.Hold();
                weapon.HoldSecondary();
                if (Weapons.ContainsKey(weapon.WeaponType))
                {
                    Weapons[weapon.WeaponType].Add(weapon);
                }
                else
                {
                    List<WeaponAttacher> weapons = new List<WeaponAttacher>();
                    weapons.Add(weapon);
                    Weapons.Add(weapon.WeaponType, weapons);
                }
            }
        }
        // Runs after the weapons are gathered, so their renderers are included in lighting and
        // hiding.
        CollectRenderers();
    }

    /// <summary>
    /// Sets DefaultHeadScale to 1.5 when the shop's server time falls on the month and day
    /// configured in Globals. Characters whose MonsterInfo family is "Blinker" keep their scale.
    /// LateUpdate applies the scale to the head bone every frame. Nothing changes when either
    /// singleton is missing.
    /// </summary>
    public void SetUpBigHead()
    {
        if (Singleton<Shop>.Instance && Singleton<Globals>.Instance)
        {
            // ServerTimeSeconds is counted from the Unix epoch. The resulting DateTime gets no
            // time-zone conversion.
            System.DateTime basedate = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            System.TimeSpan pstspan = System.TimeSpan.FromMilliseconds(Singleton<Shop>.Instance.ServerTimeSeconds * 1000);
            System.DateTime pstTime = basedate + pstspan;

            bool is_big_head_day = false;
            if (pstTime.Month == Singleton<Globals>.Instance.bigHeadMonth && pstTime.Day == Singleton<Globals>.Instance.bigHeadDay)
            {
                is_big_head_day = true;
                if (Combatant)
                {
                    MonsterInfo info = Combatant.GetComponent<MonsterInfo>();
                    if (info && info.Data.Family == "Blinker")
                    {
                        is_big_head_day = false;
                    }
                }

                if (is_big_head_day)
                {
                    DefaultHeadScale = 1.5f;
                }
            }
        }
    }

    /// <summary>
    /// Reports 1 when there is no Animator.
    /// </summary>
    public float AnimationSpeed
    {
        get
        {
            if (animator)
            {
                return animator.speed;
            }
            return 1.0f;
        }
    }

    /// <summary>
    /// Replaces the weapon set. Every previously mapped weapon GameObject is destroyed, and the
    /// given dictionary is stored by reference, so the caller's later edits affect this performer.
    /// Each new weapon is given this owner and sheathed. Then each class shows one weapon through
    /// HideAllButBestWeapon. Renderers are collected again so the new weapons are lit.
    /// </summary>
    public void AttachWeapons(Dictionary<WeaponClass, List<WeaponAttacher>> categorised_weapons)
    {
        if (Game.Instance)
        {
            FlashMaterial = Game.Instance.FlashWhiteMaterial;
        }

        if (Weapons != null)
        {
            foreach (List<WeaponAttacher> weapons in Weapons.Values)
            {
                foreach (WeaponAttacher weapon in weapons)
                {
                    Destroy(weapon.gameObject);
                }
            }
        }

        Weapons = categorised_weapons;

        foreach (WeaponClass key in Weapons.Keys)
        {
            foreach (WeaponAttacher weapon in Weapons[key])
            {
                weapon.SetOwner(this);
                weapon.Sheathe();
            }
            HideAllButBestWeapon(key);
        }
        CollectRenderers();
    }

    /// <summary>
    /// Gathers every renderer under the parent, not only under this transform. Renderers already
    /// collected keep their captured tint; new non-skinned renderers read their current _Color.
    /// </summary>
    private void CollectRenderers()
    {
        // Entries carried over from the old list keep the tint captured when first seen. Update
        // overwrites _Color with the lit colour, so reading _Color again would fold lighting into
        // the tint and compound it every time this runs.
        List<RendererWithTint> previous = Renderers;
        Renderers = new List<RendererWithTint>();
        var found_renderers = transform.parent.GetComponentsInChildren<Renderer>();
        foreach (var found_renderer in found_renderers)
        {
            // Linear search for each found renderer, so cost grows with the square of the renderer
            // count.
            RendererWithTint existing = previous != null ? previous.Find(x => x.renderer == found_renderer) : null;
            Renderers.Add(existing ?? new RendererWithTint(found_renderer));
        }
    }

    /// <summary>
    /// Find all bones we want to attach things to
    /// </summary>
    private void SetUpAttachmentPoints()
    {
        if (AttachmentPoints == null)
        {
            AttachmentPoints = new Transform[(int)AttachmentPoint.Count];
        }

        // Base is the skeleton root bone, while Root is this transform itself.
        AttachmentPoints[(int)AttachmentPoint.Base] = FindAttachment(RootBoneName);
        AttachmentPoints[(int)AttachmentPoint.Root] = transform;
        AttachmentPoints[(int)AttachmentPoint.BaseBone] = FindAttachment(HipBoneName);
        AttachmentPoints[(int)AttachmentPoint.LeftHand] = FindAttachment(LeftHandBoneName);
        AttachmentPoints[(int)AttachmentPoint.RightHand] = FindAttachment(RightHandBoneName);
        AttachmentPoints[(int)AttachmentPoint.Head] = FindAttachment(HeadBoneName);
        AttachmentPoints[(int)AttachmentPoint.Projectile] = FindAttachment(ProjectileTargetBoneName);
        AttachmentPoints[(int)AttachmentPoint.Custom] = FindAttachment(CustomBoneName);

        // The lowest starting foot height becomes the shared floor. With feet at y 0.02 and 0.05,
        // both get FloorY 0.02. Feet whose bone is missing are skipped in both passes.
        float floor_y = float.MaxValue;
        foreach (FootInfo foot in Feet)
        {
            foot.Bone = FindAttachment(foot.BoneName);
            if (foot.Bone)
            {
                floor_y = Mathf.Min(foot.Bone.position.y, floor_y);
            }
        }

        // A second pass is needed because the floor is only known after every foot has been
        // measured. Each found foot starts out planted, so the first frame does not report a
        // footstep.
        foreach (FootInfo foot in Feet)
        {
            if (foot.Bone)
            {
                foot.FloorY = floor_y;
                foot.Planted = true;
            }
        }

        // Centre comes from the game's centre marker. Without a Game it is filled below from Base,
        // when Base exists.
        if (Game.Instance)
        {
            AttachmentPoints[(int)AttachmentPoint.Centre] = Game.Instance.CentreMarker;
        }

        // Fallbacks apply only when the root bone was found. BaseBone falls back to Base, and the
        // other bones fall back to BaseBone. A rig with only a root bone ends up with hands, head,
        // projectile and custom points all on the root.
        if (AttachmentPoints[(int)AttachmentPoint.Base])
        {
            if (AttachmentPoints[(int)AttachmentPoint.BaseBone] == null)
            {
                AttachmentPoints[(int)AttachmentPoint.BaseBone] = AttachmentPoints[(int)AttachmentPoint.Base];
            }

            if (AttachmentPoints[(int)AttachmentPoint.Projectile] == null)
            {
                AttachmentPoints[(int)AttachmentPoint.Projectile] = AttachmentPoints[(int)AttachmentPoint.BaseBone];
            }

            if (AttachmentPoints[(int)AttachmentPoint.Custom] == null)
            {
                AttachmentPoints[(int)AttachmentPoint.Custom] = AttachmentPoints[(int)AttachmentPoint.BaseBone];
            }

            if (AttachmentPoints[(int)AttachmentPoint.Head] == null)
            {
                AttachmentPoints[(int)AttachmentPoint.Head] = AttachmentPoints[(int)AttachmentPoint.BaseBone];
            }

            if (AttachmentPoints[(int)AttachmentPoint.LeftHand] == null)
            {
                AttachmentPoints[(int)AttachmentPoint.LeftHand] = AttachmentPoints[(int)AttachmentPoint.BaseBone];
            }

            if (AttachmentPoints[(int)AttachmentPoint.RightHand] == null)
            {
                AttachmentPoints[(int)AttachmentPoint.RightHand] = AttachmentPoints[(int)AttachmentPoint.BaseBone];
            }

            if (AttachmentPoints[(int)AttachmentPoint.Centre] == null)
            {
                AttachmentPoints[(int)AttachmentPoint.Centre] = AttachmentPoints[(int)AttachmentPoint.Base];
            }
        }

        // World height of the chosen adjuster bone at setup. UpdateTextPos divides the bone's
        // later height by this value.
        DefaultTextAdjusterHeight = AttachmentPoints[(int)AdjustTextHeightBasedOn].transform.position.y;

        //text attachment point, because textMesh doesn't play well with 3D parents relating to position. THis gameobject is scaled to a constant 1 regardless
        GameObject text_root = new GameObject();
        // TextRoot sits at textPosition under this transform with unit local scale. UpdateTextPos
        // places it again after animation each LateUpdate.
        text_root.name = "TextRoot";
        text_root.transform.SetParent(transform, false);
        text_root.transform.localScale = Vector3.one;
        text_root.transform.localPosition = textPosition;
        AttachmentPoints[(int)AttachmentPoint.TextRoot] = text_root.transform;

        //gameobject that'll rotate around to face a point towards the enemy team
        GameObject rotator = new GameObject();
        // LateUpdate re-aims this child through UpdateTowardEnemyTeamMarker toward the average
        // position of living enemies.
        rotator.name = "TowardEnemyTeam";
        rotator.transform.SetParent(transform, false);
        rotator.transform.localPosition = Vector3.zero;
        AttachmentPoints[(int)AttachmentPoint.TowardEnemyTeamCentre] = rotator.transform;

        UpdateTextPos();
    }

    /// <summary>
    /// Return an Attachment Point transform off of this character
    /// </summary>
    public Transform GetAttachment(AttachmentPoint p)
    {
        // Base, Invalid and indices past the array return the slot, or the parent if there is no
        // slot, never the stored root bone. The stored Base entry is used only internally for the
        // fallbacks.
        if (p == AttachmentPoint.Invalid || p == AttachmentPoint.Base || (int)p >= AttachmentPoints.Length)
        {
            if (Slot)
            {
                return Slot.transform;
            }
            return transform.parent;
        }

        // Team centres are resolved on first request and cached. Faction 0 treats AlliesMarker as
        // friendly, and any other faction gets the markers the other way round.
        if (p == AttachmentPoint.FriendlyTeamCentre || p == AttachmentPoint.EnemyTeamCentre)
        {
            if (AttachmentPoints[(int)AttachmentPoint.FriendlyTeamCentre] == null || AttachmentPoints[(int)AttachmentPoint.EnemyTeamCentre] == null)
            {
                if (Game.Instance != null)
                {
                    if (Combatant && Combatant.Faction == 0)
                    {
                        AttachmentPoints[(int)AttachmentPoint.FriendlyTeamCentre] = Game.Instance.AlliesMarker;
                        AttachmentPoints[(int)AttachmentPoint.EnemyTeamCentre] = Game.Instance.EnemiesMarker;
                    }
                    else
                    {
                        AttachmentPoints[(int)AttachmentPoint.EnemyTeamCentre] = Game.Instance.AlliesMarker;
                        AttachmentPoints[(int)AttachmentPoint.FriendlyTeamCentre] = Game.Instance.EnemiesMarker;
                    }
                }
            }
        }

        // Weapon points use the active weapon, then the active shield, then the queued shield, so
        // shield-only actions still have a place for effects.
        if (p == AttachmentPoint.Weapon || p == AttachmentPoint.WeaponTip || p == AttachmentPoint.SecondaryWeapon || p == AttachmentPoint.SecondaryWeaponTip)
        {
            WeaponAttacher weapon = ActiveWeapon;
            if (weapon == null && ActiveShield)
            {
                weapon = ActiveShield;
            }
            else if (weapon == null && QueuedShield)
            {
                weapon = QueuedShield;
            }
            if (weapon)
            {
                // A weapon without a Tip logs a warning and returns the weapon's own transform.
                if (p == AttachmentPoint.WeaponTip)
                {
                    if (weapon.Tip)
                    {
                        return weapon.Tip.transform;
                    }
                    else
                    {
                        APPDebug.LogWarning("Requesting weapon tip but weapon '" + weapon.gameObject + "' doesn't have a tip set up");
                        return weapon.transform;
                    }
                }
                else if (p == AttachmentPoint.Weapon)
                {
                    return weapon.transform;
                }
                else
                {
                    // When the weapon has no secondary, a warning is logged and execution falls
                    // through to the stored AttachmentPoints entry for p.
                    if (weapon.SecondaryWeapon)
                    {
                        weapon = weapon.SecondaryWeapon;
                        if (p == AttachmentPoint.SecondaryWeaponTip)
                        {
                            if (weapon.Tip)
                            {
                                return weapon.Tip.transform;
                            }
                            else
                            {
                                APPDebug.LogWarning("Requesting weapon tip but weapon '" + weapon.gameObject + "' doesn't have a tip set up");
                                return weapon.transform;
                            }
                        }
                        else if (p == AttachmentPoint.SecondaryWeapon)
                        {
                            return weapon.transform;
                        }
                    }
                    else
                    {
                        APPDebug.LogWarning("Requesting secondary weapon attachment but '" + weapon.gameObject + "' doesn't have a secondary");
                    }
                }
            }
            else
            {
                // The error names the performer and, when known, the card or action, to trace
                // which content asked for a weapon point with nothing equipped.
                string performer_name = name;
                if (CurrentAction && CurrentAction.Card)
                {
                    performer_name += " - " + CurrentAction.Card.name;
                }
                else if (CurrentAction)
                {
                    performer_name += " - " + CurrentAction.name;
                }
                APPDebug.LogError("Requesting a weapon attachment but no weapon is active: " + performer_name);
                return null;
            }
        }

        // May be null for points that were never filled, such as team centres when no Game
        // existed.
        return AttachmentPoints[(int)p];
    }

    /// <summary>
    /// Estimates how strongly one light reaches a renderer from the renderer's position only, with
    /// no normals or occlusion. Disabled or inactive lights give 0. Directional lights give their
    /// full intensity. Spot and point lights fall off linearly with distance over range, and spots
    /// also by cone angle. Any other light type gives a constant 1. For a point light of intensity
    /// 2 and range 10 at distance 4: (1 - 0.4) * 2 = 1.2.
    /// </summary>
    private float GetLightIntensity(Renderer renderer, Light light)
    {
        if (!light.enabled || !light.gameObject.activeInHierarchy)
        {
            return 0.0f;
        }

        const float magic_intensity_scalar = 1.0f;

        float return_intensity = magic_intensity_scalar;
        if (light.type == LightType.Directional)
        {
            return_intensity = light.intensity;
        }
        else if (light.type == LightType.Spot)
        {
            // Near-zero intensity or range returns 0 early, which also avoids dividing by a zero
            // range.
            if (light.intensity < 0.01f || light.range < 0.01f)
            {
                return 0.0f;
            }

            Vector3 to_renderer = renderer.transform.position - light.transform.position;

            float dist = to_renderer.magnitude;
            // A renderer exactly at the light returns its intensity before the angle test, which
            // would otherwise measure against a zero-length direction.
            if (dist == 0.0f)
            {
                return light.intensity;
            }

            const float falloff_rate = 1.0f;
            return_intensity = (1.0f - Mathf.Pow(Mathf.Clamp01(dist / light.range), falloff_rate)) * light.intensity;

            float angle = Vector3.Angle(light.transform.forward, to_renderer.normalized);
            // Cone factor: 1 on the axis and 0 at the cone edge. It is then raised to 0.5. With
            // spotAngle 60 and angle 15: 1 - 15/30 = 0.5, and sqrt gives about 0.71 of the
            // distance-attenuated value.
            float cone_falloff = 1.0f - Mathf.Clamp01((angle) / (light.spotAngle * 0.5f));
            const float cone_falloff_curve = 0.5f;
            return_intensity *= Mathf.Pow(cone_falloff, cone_falloff_curve);
        }
        else if (light.type == LightType.Point)
        {
            if (light.intensity < 0.01f || light.range < 0.01f)
            {
                return 0.0f;
            }

            Vector3 from_renderer = light.transform.position - renderer.transform.position;

            float dist = from_renderer.magnitude;
            const float falloff_rate = 1.0f;
            return_intensity = (1.0f - Mathf.Pow(Mathf.Clamp01(dist / light.range), falloff_rate)) * light.intensity;
        }

        return return_intensity;
    }

    /// <summary>
    /// Per-frame order: reveal intro renderers, run queued animation events, blend in queued
    /// cameras, footsteps, renderer tinting, facing, action theme and lights, camera shake, then
    /// run-in movement.
    /// </summary>
    void Update()
    {
        // Renderers hidden by DoIntro come back on the second Update after it. The timer starts at
        // 1, drops to 0 on the first frame, and on the next frame passes the check and enables
        // them.
        if (IntroHack != null)
        {
            if (IntroHackTimer <= 0)
            {
                foreach (Renderer r in IntroHack)
                {
                    r.enabled = true;
                }
                IntroHack = null;
            }
            IntroHackTimer--;
        }

        //events
        for (int i = 0; i < EventQueue.Count; ++i)
        {
            string evt = EventQueue[i];
            DoEvent(evt);
        }
        EventQueue.Clear();

        //custom camera
        for (int i = 0; i < BlendInCameras.Count; ++i)
        {
            CustomCameraBundle cam_bundle = BlendInCameras[i];
            DoCustomCameraBlendIn(cam_bundle);
        }
        BlendInCameras.Clear();

        // Footsteps play only when the FootStep slot exists and has clips. The step height scales
        // with local y scale, and each step gets up to ±0.4 pitch variation at the foot bone.
        if (CharacterSounds.Length > (int)ECharacterSounds.FootStep)
        {
            if (CharacterSounds[(int)ECharacterSounds.FootStep].Sounds.Count > 0)
            {
                for (int i = 0; i < Feet.Count; ++i)
                {
                    if (Feet[i].IsStep(StepHeight * transform.localScale.y))
                    {
                        AudioClip clip = CharacterSounds[(int)ECharacterSounds.FootStep].Sounds[Random.Range(0, CharacterSounds[(int)ECharacterSounds.FootStep].Sounds.Count)];
                        PlaySound(clip, Feet[i].Bone.position, 0.4f);
                    }
                }
            }
        }

        // Only faction 0 uses these flags. highlight is set when this combatant is ready to play a
        // card. shadow is set when a teammate is playing one.
        bool highlight = false;
        bool shadow = false;
        if (Combatant && Combatant.Faction == 0)
        {
            if (Game.Instance && Game.Instance.IsCombatantReadyToPlayCard(this.Combatant))
            {
                highlight = true;
            }
            if (Game.Instance && Game.Instance.GameManager.IsTeamMatePlayingCard(this.Combatant))
            {
                shadow = true;
            }
        }

        // 0.25 grey is the unlit floor colour, and the base that light colours are added to.
        const float maxlighting = 0.25f;
        Color ambient = new Color(maxlighting, maxlighting, maxlighting);

        for (int i = 0; i < Renderers.Count; ++i)
        {
            Renderer renderer = Renderers[i].renderer;
            if (renderer == null || !renderer.gameObject.activeSelf) //ignore it - its destroyed
            {
                continue;
            }

            Color color = ambient;
            Color act_ambient = color;
            // With a Game that has scene lights, those lights and the MaxLightingTint are used.
            // With a Game but no lights, the empty list leaves renderers at the ambient grey times
            // their tint. Without a Game, lights is null and no tint is written.
            List<Light> lights = new List<Light>();
            float light_calc_intensity = 0.5f;
            if (Game.Instance && Game.Instance.SceneLights != null)
            {
                lights = Game.Instance.SceneLights;
                light_calc_intensity = Game.Instance.MaxLightingTint;
            }
            else if (Game.Instance == null)
            {
                lights = null;
            }

            if (lights != null)
            {

                // The summed intensity is scaled by 1.5 and clamped into t, which lerps the
                // ambient toward white to make the brightness-only colour lit.
                float total_scene_light_intensity = 0.0f;
                for (int li = 0; li < lights.Count; ++li)
                {
                    Light light = lights[li];
                    float intensity = GetLightIntensity(renderer, light);
                    total_scene_light_intensity += intensity;
                }

                const float intensity_scalar = 1.5f;
                total_scene_light_intensity *= intensity_scalar;

                float t = Mathf.Clamp01(total_scene_light_intensity);
                Color lit = Color.Lerp(ambient, Color.white, t);

                // Each light's colour is added to the ambient, weighted by its share of the scaled
                // total. With two white lights at 0.5 each: total 1.5, each share 0.333, giving
                // 0.25 + 0.667 = 0.917 grey. Blending from white toward that by MaxLightingTint
                // 0.5 times t 1 gives about 0.958.
                if (total_scene_light_intensity > 0.0f)
                {
                    Vector3 final_vec = new Vector3(act_ambient.r, act_ambient.g, act_ambient.b);
                    for (int li = 0; li < lights.Count; ++li)
                    {
                        Light light = lights[li];
                        // Intensity is computed again per light rather than stored from the first
                        // pass.
                        float scaled_intensity = GetLightIntensity(renderer, light) / total_scene_light_intensity;

                        Vector3 light_vec = new Vector3(light.color.r, light.color.g, light.color.b) * scaled_intensity;

                        final_vec += new Vector3(light_vec.x, light_vec.y, light_vec.z);
                    }
                    act_ambient = new Color(final_vec.x, final_vec.y, final_vec.z, 1.0f);

                    act_ambient = Color.Lerp(lit, act_ambient, light_calc_intensity * t);
                }
                // Highlight pulls the colour halfway to white, while shadow pulls it halfway back
                // to the ambient floor. Highlight wins when both apply.
                if (highlight)
                {
                    act_ambient = Color.Lerp(act_ambient, Color.white, 0.5f);
                }
                else if (shadow)
                {
                    act_ambient = Color.Lerp(act_ambient, ambient, 0.5f);
                }

                // The result is multiplied by the renderer's captured tint, so non-skinned props
                // keep their authored colour under the lighting.
                renderer.material.SetColor("_Color", act_ambient * Renderers[i].tint);
            }
        }

        // Maximum degrees turned per frame, so the turn rate depends on frame rate.
        const float look_at_speed = 5.0f;

        // Faces the target only when it is of another faction and no physical shield is up. Shield
        // holders keep their authored orientation.
        if (Combatant && Combatant.TargetCombatant && Combatant.TargetCombatant.Performer && !HasPhysicalShield() && Combatant.TargetCombatant.Faction != Combatant.Faction)
        {
            float blend_to_identity_blend = 0.0f;

            // RotationBlendOutPoint is below 1 only after a BlendOutRotation event. From that
            // point to the end of the attack clip the blend rises from 0 to 1 and is
            // smoothstepped. Point 0.6 at time 0.8 gives 0.5, which smoothstep keeps at 0.5.
            // Returning to idle gives a full blend.
            if (RotationBlendOutPoint < 1.0f)
            {
                if (CurrentAnimationStateID == AttackStateID || CurrentAnimationStateID == AttackBlockedStateID)
                {
                    AnimatorStateInfo state_info = animator.GetCurrentAnimatorStateInfo(CombatLayer);
                    blend_to_identity_blend = Mathf.Clamp01((state_info.normalizedTime - RotationBlendOutPoint) / (1.0f - RotationBlendOutPoint));
                    blend_to_identity_blend = Mathf.SmoothStep(0.0f, 1.0f, blend_to_identity_blend);
                }
                else if (CurrentAnimationStateID == IdleAnimationStateID)
                {
                    blend_to_identity_blend = 1.0f;
                }
            }

            // LookAt on the parent finds the wanted rotation. The rotation is then set to at most
            // a 5-degree step from the rotation saved just before.
            if (blend_to_identity_blend == 0.0f)
            {
                Quaternion original_forward = transform.parent.rotation;
                Quaternion next = transform.parent.parent.rotation;

                Transform original_attack_transform = transform.parent;

                original_attack_transform.LookAt(Combatant.TargetCombatant.Performer.transform);

                transform.parent.rotation = Quaternion.RotateTowards(original_forward, original_attack_transform.rotation, look_at_speed);
            }
            else
            {
                // Slerps toward identity by the blend fraction every frame, so the body settles
                // quickly once the blend approaches 1.
                transform.parent.localRotation = Quaternion.Slerp(transform.parent.localRotation, Quaternion.identity, blend_to_identity_blend);
            }
        }
        else if (CurrentAction == null)
        {
            transform.parent.localRotation = Quaternion.RotateTowards(transform.parent.localRotation, Quaternion.identity, look_at_speed);
        }

        //event triggering...
        if (CurrentAction)
        {
            // An action that has gone Inactive on its own is cleaned up here, which also unarms
            // the weapon and clears the combatant's target.
            if (CurrentAction.CurrentState == ActionBase.State.Inactive) //action killed us!
            {
                CleanUpCurrentAction();
            }
            else if (CurrentAction.CurrentState == ActionBase.State.PerformingAction && animator && Singleton<BattleArena>.Instance && CurrentAction.EnvironmentTheme)
            {
                Singleton<BattleArena>.Instance.SetThemeOverride(CurrentAction.EnvironmentTheme);

                float lerp = animator.GetFloat(ThemeIntensityHash);
                if (CurrentAction.ControlEnvTheme)
                {
                    lerp = CurrentAction.EnvThemeFade;
                }
                Singleton<BattleArena>.Instance.SetThemeOverrideStrength(lerp);

                float dim_lights = animator.GetFloat(DimLightsHash);
                if (CurrentAction.ControlLights)
                {
                    dim_lights = 1.0f - CurrentAction.LightsFade;
                }
                Singleton<BattleArena>.Instance.SetHouseLightsIntensity(1.0f - dim_lights);
            }
        }

        if(animator)
        {
            // Written every frame from the curve, so the shake persists until the curve returns to
            // 0.
            float shake_amount = animator.GetFloat(CameraShakeHash);
            GameCamera.SetCameraShake(shake_amount);
        }

        //run into place if on the map
        if (IsRunning())
        {
            Vector3 pos = transform.parent.localPosition;
            float dist_from_stop_point = -pos.z;
            float deceleration_factor = Mathf.Clamp01(dist_from_stop_point / DecelerationDist);
            deceleration_factor = Mathf.Pow(deceleration_factor, DecelerationPow);
            deceleration_factor = Mathf.Lerp(MaxDeceleration, 1.0f, deceleration_factor);

            pos.z += RunSpeed * Time.deltaTime * deceleration_factor * transform.localScale.z * transform.parent.localScale.z;

            // "ToIdle" is sent once, on the first frame inside the zone or past the stop point.
            // The Running check stops it from repeating.
            if (dist_from_stop_point < DecelerationDist || pos.z > 0.0f)
            {
                if (CurrentRunState == RunState.Running)
                {
                    SetTrigger("ToIdle");
                    CurrentRunState = RunState.Stopping;
                }
            }

            // An overshoot is clamped to exactly 0, so the character ends on its slot.
            if (pos.z > 0.0f) //completely arrived!
            {
                pos.z = 0.0f;
                transform.parent.localPosition = pos;
                CurrentRunState = RunState.Stopped;
            }
            else //not done yet - continue
            {
                transform.parent.localPosition = pos;
            }
        }
    }

    /// <summary>
    /// Moves the parent back along local z and crossfades to "Run". Faction 0 starts 5 units back.
    /// Other factions start 6 divided by the parent's z scale back, so a scale of 2 gives -3.
    /// </summary>
    public void RunIntoPlace()
    {
        if (RunSpeed > 0.0f)
        {
            Vector3 pos = transform.parent.localPosition;
            float max = Combatant.Faction == 0 ? 5f : 6f / transform.parent.localScale.z;
            pos.z = -max;
            transform.parent.localPosition = pos;
            ForceState("Run");
            CurrentRunState = RunState.Running;
        }
        else
        {
            CurrentRunState = RunState.Stopped;
        }
    }

    public bool IsRunning()
    {
        return CurrentRunState != RunState.Stopped;
    }

    void OnValidate()
    {
    }

    /// <summary>
    /// Non-zero factions get no weapon trail. Otherwise the animator's trail curve gives the
    /// strength.
    /// </summary>
    public float GetWeaponTrailActivation(bool secondary)
    {
        if (Combatant.Faction != 0)
        {
            return 0.0f;
        }
        if (animator)
        {
            if (secondary)
            {
                return animator.GetFloat(SecondaryWeaponTrailHash);
            }

            return animator.GetFloat(WeaponTrailHash);
        }
        return 0.0f;
    }

    /// <summary>
    /// Acts only when the hidden state changes. It collects renderers again first so newly added
    /// ones move too, then puts each renderer's GameObject on the "Hidden" or "Game" layer.
    /// </summary>
    private void SetHidden(bool hidden)
    {
        if (hidden != isHidden)
        {
            CollectRenderers();
            if (hidden)
            {
                for (int i = 0; i < Renderers.Count; ++i)
                {
                    Renderer r = Renderers[i].renderer;
                    if (r.GetComponent<Renderer>())
                    {
                        r.GetComponent<Renderer>().gameObject.layer = LayerMask.NameToLayer("Hidden");
                    }
                }
            }
            else
            {
                for (int i = 0; i < Renderers.Count; ++i)
                {
                    Renderer r = Renderers[i].renderer;
                    if (r.GetComponent<Renderer>())
                    {
                        r.GetComponent<Renderer>().gameObject.layer = LayerMask.NameToLayer("Game");
                    }
                }
            }
        }
        isHidden = hidden;
    }

    /// <summary>
    /// Runs after animation has been evaluated, so state info is current. State changes are found
    /// by comparing with the IDs stored last frame. Bone tweaks here override this frame's pose.
    /// </summary>
    void LateUpdate()
    {
        SetHidden(GameCamera.IsHidden(this));

        int stored_hitreact_state = CurrentHitReactStateID;
        if (animator)
        {
            AnimatorStateInfo state_info = animator.GetCurrentAnimatorStateInfo(HitReactLayer);
            CurrentHitReactStateID = state_info.fullPathHash;

            if (Alive)
            {
                // The death clip must reach its end before cleanup. Alive then turns false, so
                // this runs once.
                if (CurrentHitReactStateID == DeathStateID && state_info.normalizedTime >= 1.0f)
                {
                    DoDeathCleanup();
                }

                // The sting plays only on the frame of entering CelebrateInto, and only when
                // neither sting is already playing. Faction 0 gets the win sting and other
                // factions the lose sting.
                if (CurrentHitReactStateID == CelebrateIntoStateID && stored_hitreact_state != CurrentHitReactStateID)
                {
                    if (!Singleton<MusicManager>.Instance.IsPlaying(MusicManager.MusicType.WinSting) && !Singleton<MusicManager>.Instance.IsPlaying(MusicManager.MusicType.LoseSting))
                    {
                        if (Combatant.Faction == 0)
                        {
                            Singleton<MusicManager>.Instance.PlayMusic(MusicManager.MusicType.WinSting, false);
                        }
                        else
                        {
                            Singleton<MusicManager>.Instance.PlayMusic(MusicManager.MusicType.LoseSting, false);
                        }
                    }
                }
            }

            if (animator)
            {
                // The current action hears about the Combat-layer change before the stored ID is
                // updated.
                int state = animator.GetCurrentAnimatorStateInfo(CombatLayer).fullPathHash;
                if (CurrentAnimationStateID != state)
                {
                    OnAnimationStateChanged(CurrentAnimationStateID, state);
                    CurrentAnimationStateID = state;
                }
            }

            // Animation rewrites bone scale each frame, so any non-default head scale is applied
            // again here.
            if (DefaultHeadScale != 1.0f)
            {
                Transform head = GetAttachment(AttachmentPoint.Head);
                if (head)
                {
                    head.localScale = Vector3.one * DefaultHeadScale;
                }
            }

            // Each adjuster multiplies its bone's local z offset. adjustmentBlend is 1, so the
            // scale is AdjustmentScale itself; 0.5 halves the z offset.
            if (ScaleAdjusters.Count > 0)
            {
                float adjustmentBlend = 1.0f;
                if (AttachmentPoints != null)
                {
                    foreach (ScaleAdjuster adj in ScaleAdjusters)
                    {
                        if (AttachmentPoints[(int)adj.Bone])
                        {
                            float scale = Mathf.Lerp(1.0f, adj.AdjustmentScale, adjustmentBlend);
                            Transform bone = AttachmentPoints[(int)adj.Bone];
                            bone.localPosition = new Vector3(bone.localPosition.x, bone.localPosition.y, bone.localPosition.z * scale);
                        }
                    }
                }
            }
        }

        // When exactly one enemy target is dodging, the hip's local z offset is cut to 0.75 times
        // MissTranslationScale each frame, so the attacker reaches less far; with scale 1 that is
        // 75%.
        if(CurrentAction)
        {
            //make them less scary if it's a single target attack
            {
                int num_enemy_targets = 0;
                Combatant target = null;
                for (int i = 0; i < CurrentAction.TargetList.Count; ++i)
                {
                    if (CurrentAction.TargetList[i].Combatant && Combatant && CurrentAction.TargetList[i].Combatant.Faction != Combatant.Faction)
                    {
                        ++num_enemy_targets;
                        target = CurrentAction.TargetList[i].Combatant;
                    }
                }
                if (num_enemy_targets == 1 && target && target.Dodging)
                {
                    float scalar = 0.75f;
                    if (CurrentAction)
                    {
                        scalar *= CurrentAction.MissTranslationScale;
                    }
                    Transform body = AttachmentPoints[(int)AttachmentPoint.BaseBone];
                    body.localPosition = new Vector3(body.localPosition.x, body.localPosition.y, body.localPosition.z * scalar);
                }
            }
        }

        UpdateTextPos();
        UpdateTowardEnemyTeamMarker();
    }

    /// <summary>
    /// Aims the TowardEnemyTeam marker at the average position of living enemies, with world up.
    /// With no living enemies it keeps its last direction. It needs Game.Instance once the
    /// EnemyTeamCentre point exists.
    /// </summary>
    void UpdateTowardEnemyTeamMarker()
    {
        Transform att_look_at = GetAttachment(AttachmentPoint.TowardEnemyTeamCentre);
        if (att_look_at)
        {
            Transform att_enemy_centre = GetAttachment(AttachmentPoint.EnemyTeamCentre);
            if (att_enemy_centre)
            {
                Vector3 target_position = new Vector3();
                int aliveEnemies = 0;
                var enemies = Game.Instance.GetEnemies(Combatant.Faction);
                for (int i = 0; i < enemies.Count; ++i)
                {
                    var health_component = enemies[i].GetComponent<HealthComponent>();
                    if (health_component && health_component.IsAlive())
                    {
                        Vector3 p = enemies[i].Performer.transform.position;

                        target_position += p;
                        aliveEnemies++;
                    }
                }

                if (aliveEnemies > 0)
                {
                    target_position /= aliveEnemies;

                    att_look_at.LookAt(target_position, Vector3.up);
                }
            }
        }
    }

    public bool IsMissing
    {
        get;
        set;
    }

    /// <summary>
    /// Resets TextRoot to textPosition, then moves its x and z to follow the hip, keeping the
    /// offset from this transform. When an adjuster bone is set, height is scaled by the bone's
    /// current height over its setup height, clamped to 0..1. The +0.001 guards against a zero
    /// setup height. A bone at 0.5 where it started at 1.0 halves the text height; it never raises
    /// it.
    /// </summary>
    void UpdateTextPos()
    {
        if (AttachmentPoints[(int)AttachmentPoint.BaseBone])
        {
            Transform body_attachment = AttachmentPoints[(int)AttachmentPoint.BaseBone];
            Vector3 avg_pos = body_attachment.position;
            Transform tx = GetAttachment(AttachmentPoint.TextRoot);
            if (tx)
            {
                tx.localPosition = textPosition;
                Vector3 diff = tx.position - transform.position;
                Vector3 new_position = tx.position;
                new_position.x = avg_pos.x + diff.x;
                if (AdjustTextHeightBasedOn != AttachmentPoint.Base && AttachmentPoints[(int)AdjustTextHeightBasedOn])
                {
                    float ht_scale = Mathf.Clamp01(AttachmentPoints[(int)AdjustTextHeightBasedOn].position.y / (DefaultTextAdjusterHeight + 0.001f));
                    new_position.y = new_position.y * ht_scale;
                }
                new_position.z = avg_pos.z + diff.z;
                tx.position = new_position;
            }
        }
    }

    public bool IsPerformingAction()
    {
        return CurrentAction != null;
    }

    public bool IsPerformingAction(ActionBase action)
    {
        return CurrentAction == action;
    }

    public bool IsPreparingToPerformAction()
    {
        // Relies on the order of State: any state before PerformingAction counts as preparing.
        if (CurrentAction != null && CurrentAction.CurrentState < ActionBase.State.PerformingAction)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Starts an action. It sets Charging and CastDir, equips the card's weapon or queues a shield,
    /// then calls Init and sets the arena theme. CurrentAction is assigned before Init, so the
    /// action can query and change this performer during Init.
    /// </summary>
    public void BeginChargingAction(ActionBase action, List<Performer> targets)
    {
        if (CurrentAction != null)
        {
            APPDebug.LogError("Trying to perform two actions at once.");
            return;
        }

        RotationBlendOutPoint = 1.0f;
        CurrentAction = action; //this action can change the animation on start up
        if (CurrentAction)
        {
            if (animator)
            {
                animator.SetFloat("Charging", 1.0f);
                if (HasDirectionalBuffs)
                {
                    // CastDir uses the first target only. A caster listed before the target gives
                    // -1, one listed after gives +1, and the same index gives 0. With caster index
                    // 0 and target 2, CastDir is -1. Other card types and empty targets also give
                    // 0.
                    if (targets.Count > 0)
                    {
                        if (CurrentAction.Card.CardType == Card.ECardType.Buff || CurrentAction.Card.CardType == Card.ECardType.Defense)
                        {
                            int my_index = 0;
                            int target_index = 0;

                            List<Combatant> all = Game.Instance.GetAllies(Combatant.Faction);
                            for (int i = 0; i < all.Count; ++i)
                            {
                                if (all[i] == targets[0].Combatant)
                                {
                                    target_index = i;
                                }
                                if (all[i] == Combatant)
                                {
                                    my_index = i;
                                }
                            }

                            if (my_index < target_index)
                            {
                                animator.SetFloat("CastDir", -1.0f);
                            }
                            else if (my_index > target_index)
                            {
                                animator.SetFloat("CastDir", 1.0f);
                            }
                            else
                            {
                                animator.SetFloat("CastDir", 0.0f);
                            }
                        }
                        else
                        {
                            animator.SetFloat("CastDir", 0.0f);
                        }
                    }
                    else
                    {
                        animator.SetFloat("CastDir", 0.0f);
                    }
                }
            }

            // A weapon still active means the last action was not cleaned up. The error is logged
            // and the old weapon is kept.
            if (ActiveWeapon)
            {
                APPDebug.LogError("Starting an action but already have an active weapon");
            }
            else
            {
                GameObject weapon_prefab = Combatant.GetWeapon(CurrentAction.Card.onDemandWeaponPrefab.GetReference());
                if (weapon_prefab)
                {
                    WeaponAttacher attacher = weapon_prefab.GetComponent<WeaponAttacher>();
                    // Non-offensive shields are not equipped yet. They wait in QueuedShield for a
                    // "DrawShield" event, and non-zero factions drop Charging back to 0.
                    if (attacher && attacher.WeaponType == WeaponClass.Shield && !attacher.OffensiveShield) //physical sheildy to boot!
                    {
                        if (Combatant.Faction != 0)
                        {
                            animator.SetFloat("Charging", 0.0f);
                        }
                        QueuedShield = attacher;
                    }
                    else
                    {
                        SetActiveWeapon(weapon_prefab);
                    }
                }
            }

            CurrentAction.Init(this, targets);

            // A theme is set or cleared on every charge, so an earlier action's override does not
            // carry over.
            if (Game.Instance.Arena)
            {
                if (CurrentAction.EnvironmentTheme)
                {
                    EnvironmentTheme theme = CurrentAction.EnvironmentTheme.GetComponent<EnvironmentTheme>();
                    Game.Instance.Arena.SetThemeOverride(theme);
                }
                else
                {
                    Game.Instance.Arena.SetThemeOverride(null);
                }
            }
        }
    }

    /// <summary>
    /// Only moves the action to WaitForParticipants. The action's own logic drives it from there.
    /// </summary>
    public void PerformCurrentAction()
    {
        if (CurrentAction)
        {
            CurrentAction.CurrentState = ActionBase.State.WaitForParticipants;
        }
    }

    /// <summary>
    /// Sets the currently held weapon to be this one. This should be called by GameManager when enacting a card change
    /// </summary>
    private void SetActiveWeapon(GameObject weapon_instance)
    {
        // A null instance unarms, showing the best weapon of the old class again. A non-offensive
        // shield becomes ActiveShield instead of the weapon. In both armed cases, sheathed weapons
        // of the same class are hidden, and the new one is shown unless it hides when sheathed.
        WeaponAttacher attacher = null;
        if (weapon_instance == null)
        {
            if (_ActiveWeapon)
            {
                HideAllButBestWeapon(_ActiveWeapon.WeaponType);
            }
            _ActiveWeapon = null; //"unarm" the weapon
        }
        else
        {
            attacher = weapon_instance.GetComponent<WeaponAttacher>();
            if (attacher.WeaponType == WeaponClass.Shield && !attacher.OffensiveShield) //this is regarded as actually a shield class monster like a dragon or something (doll hack)
            {
                ActiveShield = attacher;
            }
            else
            {
                _ActiveWeapon = attacher; //"arm" the weapon instance
            }
        }

        if (attacher)
        {
            if (Weapons.ContainsKey(attacher.WeaponType))
            {
                List<WeaponAttacher> weapons = Weapons[attacher.WeaponType];
                foreach (WeaponAttacher weapon in weapons)
                {
                    if (weapon.IsSheathed())
                    {
                        weapon.HideWeapon();
                    }
                }

                if (!attacher.HideWhenSheathed)
                {
                    attacher.ShowWeapon();
                }
            }
            else
            {
                APPDebug.LogError("Activating a weapon but we dont have any attached weapons of that type - wtf?!");
            }
        }
    }

    /// <summary>
    /// The best weapon is the last unsheathed one in the class list, and only it is shown. When all
    /// are sheathed, the first weapon that stays visible while sheathed is shown. For [A
    /// hides-when-sheathed, B, C], B shows and A and C hide.
    /// </summary>
    private void HideAllButBestWeapon(WeaponClass weapon_class)
    {
        if (Weapons.ContainsKey(weapon_class))
        {
            List<WeaponAttacher> weapons = Weapons[weapon_class];
            GameObject best_weapon = null;

            for (int i = 0; i < weapons.Count; ++i)
            {
                if (!weapons[i].IsSheathed())
                {
                    best_weapon = weapons[i].gameObject;
                }
            }

            bool unshed = true;
            for (int i = 0; i < weapons.Count; ++i)
            {
                if (best_weapon)
                {
                    if (best_weapon == weapons[i].gameObject)
                    {
                        weapons[i].ShowWeapon();
                    }
                    else
                    {
                        weapons[i].HideWeapon();
                    }
                }
                else //no weapon...
                {
                    if (unshed && !weapons[i].HideWhenSheathed) //show first weapon that can be shown while sheathed (we like defaulting to things that can be seen while sheathed)
                    {
                        weapons[i].ShowWeapon();
                        unshed = false;
                    }
                    else
                    {
                        weapons[i].HideWeapon();
                    }
                }
            }

        }
    }

    /// <summary>
    /// Replaces the action's targets with this one performer, or with an empty list when target is
    /// null.
    /// </summary>
    public void SetTargetForAction(Combatant target)
    {
        if(CurrentAction)
        {
            List<Performer> targets = new List<Performer>();
            if (target)
            {
                targets.Add(target.Performer);
            }
            CurrentAction.SetTargets(targets);
        }
    }

    public Transform FindAttachment(string bone_name)
    {
        return FindAttachment(bone_name, transform);
    }

    /// <summary>
    /// Depth-first search that checks the node itself before its children, compares names
    /// case-insensitively, and returns the first match or null.
    /// </summary>
    public Transform FindAttachment(string bone_name, Transform current)
    {
        if (current.name.ToLower() == bone_name.ToLower())
        {
            return current;
        }

        for (int i = 0; i < current.childCount; ++i)
        {
            Transform found = FindAttachment(bone_name, current.GetChild(i));
            if (found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// With an action, it counts as finished only once the action is back to Inactive and the Combat layer is
    /// idle.
    /// </summary>
    public bool HasFinishedCurrentAction()
    {
        if (CurrentAction)
        {
            if (CurrentAction.CurrentState == ActionBase.State.Inactive)
            {
                return IsIdle();
            }
            else
            {
                return false;
            }
        }
        // With no action, idle alone decides.
        return IsIdle();
    }

    /// <summary>
    /// With no animator or avatar the character counts as idle. Otherwise the Combat layer must be
    /// in its startup state and not in a transition.
    /// </summary>
    public bool IsIdle()
    {
        if (animator && animator.avatar)
        {
            if (CurrentAnimationStateID == IdleAnimationStateID && !animator.IsInTransition(CombatLayer))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Attacking means the Attack or AttackBlocked state with no Combat transition. With no
    /// animator or avatar this returns true.
    /// </summary>
    public bool IsAttacking()
    {
        if (animator && animator.avatar)
        {
            if (CurrentAnimationStateID == AttackStateID || CurrentAnimationStateID == AttackBlockedStateID)
            {
                if (!animator.IsInTransition(CombatLayer))
                {
                    return true;
                }
            }
            return false;
        }
        return true;
    }

    public bool IsHitReacting()
    {
        if (animator && animator.avatar)
        {
            if (CurrentHitReactStateID == HitReactStateID || CurrentHitReactStateID == BreakShieldStateID)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Fully dead at 99% of the death clip. LateUpdate's cleanup waits for 100%.
    /// </summary>
    public bool IsFullyDead()
    {
        if (animator && animator.avatar && CurrentHitReactStateID == HitReactDeadStateID)
        {
            AnimatorStateInfo state_info = animator.GetCurrentAnimatorStateInfo(HitReactLayer);
            if (state_info.normalizedTime >= 0.99f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the cached Combat state only, with no animator check.
    /// </summary>
    public bool IsCharging()
    {
        if (CurrentAnimationStateID == ChargeID)
        {
            return true;
        }
        return false;
    }

    public bool IsCelebrating()
    {
        if (animator && animator.avatar && CurrentHitReactStateID == CelebrateStateID)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Report the results by telling our Game instance - we may not want to report right away (i.e. play the victory animation)
    /// </summary>
    public void ReportResults()
    {
        Game.Instance.ReportRoundResults();
    }

    /// <summary>
    /// Returns true if we're in a state were we can resolve the round. Used by the Game class to determine whether to increment the round count or not
    /// </summary>
    public bool IsReadyToFinishRound()
    {
        // When a celebration is due, this waits for the Celebrate HitReact state with no
        // transition. It then needs the Combat layer's normalized time past the overlap: 1.0 for
        // faction 0 and 0.25 otherwise. Without a celebration, or without an animator, it returns
        // true.
        if (animator && animator.avatar)
        {
            if (Game.Instance.ShouldDoCelebration())
            {
                if (CurrentHitReactStateID == CelebrateStateID && !animator.IsInTransition(HitReactLayer))
                {
                    AnimatorStateInfo state_info = animator.GetCurrentAnimatorStateInfo(CombatLayer);
                    float overlap = Combatant.Faction == 0 ? 1.0f : 0.25f;
                    if (state_info.normalizedTime > overlap)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Fetches the Animator when none is cached yet. Layer -1 lets Unity pick the first layer that
    /// has a state with that name.
    /// </summary>
    public void ForceState(string name, float transition_time = 0, int layer = -1)
    {
        if (animator == null)
        {
            animator = GetComponent<Animator>();
        }

        if (animator)
        {
            animator.CrossFade(name, transition_time, layer);
        }
    }

    /// <summary>
    /// Crossfades Combat and RightArm to "Idle" where those layers exist. It then sheathes every
    /// weapon class except shields.
    /// </summary>
    public void ResetToIdle(float transition_time = 0)
    {
        if (animator)
        {
            if (CombatLayer != -1)
            {
                ForceState("Idle", transition_time, CombatLayer);
            }
            if (RightArmLayer != -1)
            {
                ForceState("Idle", transition_time, RightArmLayer);
            }
        }

        //when resetting to idle we should also sheathe our shield (weird nuances here, but it's what works)
        SheatheAllWeapons(WeaponClass.Shield);
    }

    /// <summary>
    /// Parameter writes are skipped when there is no avatar, matching the state queries above.
    /// </summary>
    public void SetFloat(string name, float value)
    {
        if (animator && animator.avatar)
        {
            animator.SetFloat(name, value);
        }
    }

    public void SetBool(string name, bool value)
    {
        if (animator && animator.avatar)
        {
            animator.SetBool(name, value);
        }
    }

    /// <summary>
    /// "HitReact" is routed through DoHitReact so dodge, death and shields apply. Every other
    /// trigger is passed straight to the animator. Nothing happens without a Combatant.
    /// </summary>
    public void SetTrigger(string name)
    {
        if (animator && animator.avatar && Combatant)
        {
            if (name == "HitReact")
            {
                DoHitReact(true);
            }
            else
            {
                animator.SetTrigger(Animator.StringToHash(name));
            }
        }
    }

    /// <summary>
    /// Before the onboarding step "AllowDeath" is complete, a plain hit reaction plays instead and
    /// the round may still end in a celebration. Otherwise any looped flinch stops and death plays
    /// at a random speed. The character is woken, the action's props are cleared, and every weapon
    /// is sheathed.
    /// </summary>
    public void PlayDeathAnimation()
    {
        if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("AllowDeath"))
        {
            // If player has not completed death tutorial we do a (fake) hit instead
            animator.SetTrigger(Animator.StringToHash("HitReact"));
            TriggerDeathCelebrationIfAppropriate();
        }
        else
        {
            animator.SetTrigger(Animator.StringToHash("LoopedFlinchStop"));
            if (IsHero)
            {
                SetArmMaskWeight(0.0f);
            }
            if (animator)
            {
                animator.SetTrigger(Animator.StringToHash("Death"));
                ForceAwake();
                animator.speed = Mathf.Lerp(MinSpeed, MaxSpeed, Random.value);
            }

            if (CurrentAction)
            {
                CurrentAction.CleanupProps();
            }

            SheatheAllWeapons(WeaponClass.Unarmed);
        }
    }

    /// <summary>
    /// Does nothing while dodging or resurrecting. It flashes white unless a shield effect is up,
    /// and death takes priority. A physical shield whose effect has run out breaks. Otherwise a hit
    /// reaction plays, unless a shield effect with no physical shield absorbs a blockable hit.
    /// </summary>
    public void DoHitReact(bool can_be_blocked)
    {
        bool is_resurrecting = false;
        bool dodging = false;
        if (Combatant != null)
        {
            HealthComponent health = Combatant.GetComponent<HealthComponent>();
            is_resurrecting = health != null && health.Resurrecting;
            dodging = Combatant.Dodging;
        }
        if (!dodging && !is_resurrecting)
        {
            if (!_HasShieldEffect)
            {
                FlashWhite();
            }

            if (ShouldTriggerDeath())
            {
                PlayDeathAnimation();
            }
            else if (ActiveShield && !_HasShieldEffect)
            {
                // The shield breaks: impact and explode effects play, its particles shut down, it
                // is sheathed and dropped, and the shield pose and arm mask go back to zero.
                ActiveShield.Impact();
                ParticleSystemAutoDestroy[] destroyers = ActiveShield.GetComponentsInChildren<ParticleSystemAutoDestroy>();
                foreach (ParticleSystemAutoDestroy d in destroyers)
                {
                    d.ShutDown();
                }
                ActiveShield.Explode();
                ActiveShield.Sheathe();
                ActiveShield = null;
                animator.SetTrigger(Animator.StringToHash("ShieldBreak"));
                SetShieldEquipped(0.0f);
                SetArmMaskWeight(0.0f);
            }
            else
            {
                if (_HasShieldEffect && ActiveShield)
                {
                    ActiveShield.Impact();
                }
                // The hit animation is skipped only when a shield effect is up, no physical shield
                // is out, and the hit can be blocked.
                if (!(_HasShieldEffect && ActiveShield == null && can_be_blocked))
                {
                    animator.SetTrigger(Animator.StringToHash("HitReact"));
                    if (ActiveWeapon != null)
                    {
                        ActiveWeapon.DoHitReact();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hit reactions (named "HitReact" or containing "Flinch") go only to targets of another
    /// faction. "HitReact" carries the action's CanBeBlocked. Every other trigger goes to all
    /// targets, allies included.
    /// </summary>
    public void SetPartnerTrigger(string name)
    {
        bool is_hit_react = name == "HitReact" || name.Contains("Flinch");

        if (CurrentAction)
        {
            foreach(Performer target in CurrentAction.TargetList)
            {
                if (target)
                {
                    if (is_hit_react)
                    {
                        if (target.Combatant.Faction != Combatant.Faction)
                        {
                            if (name == "HitReact")
                            {
                                bool can_be_blocked = true;
                                if (CurrentAction)
                                {
                                    can_be_blocked = CurrentAction.CanBeBlocked;
                                }
                                target.DoHitReact(can_be_blocked);
                            }
                            else
                            {
                                target.SetTrigger(name);
                            }
                        }
                    }
                    else
                    {
                        target.SetTrigger(name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Entry point for animation events. Events from clips with zero blend weight, such as one
    /// fading out, are ignored. HitReact from projectile actions is dropped here. Everything else
    /// waits in the queue for Update.
    /// </summary>
    public void Event(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            if (evt.stringParameter == "HitReact" && CurrentAction && CurrentAction.ProjectileAction)
            {
                return;
            }

            QueueEvent(evt.stringParameter);
        }
    }

    public void QueueEvent(string name)
    {
        EventQueue.Add(name);
    }

    /// <summary>
    /// Prefix commands followed by a space take the rest of the string as their argument and return
    /// at once. SuckSoul and BlendOutRotation fall through. The action then sees the name, and if
    /// its ActionEvent returns false, nothing further runs. Otherwise the generic handlers below
    /// run.
    /// </summary>
    public void DoEvent(string name)
    {
        if (name.StartsWith("SuckSoul"))
        {
            SuckSoul();
        }

        if (name.StartsWith("SetPartnerTrigger "))
        {
            SetPartnerTrigger(name.Substring("SetPartnerTrigger ".Length));
            return;
        }

        if (name.StartsWith("EnableProp "))
        {
            DoEnableProp(name.Substring("EnableProp ".Length));
            return;
        }

        if (name.StartsWith("DisableProp "))
        {
            DoDisableProp(name.Substring("DisableProp ".Length));
            return;
        }

        if (name.StartsWith("PlayPropAnimation "))
        {
            DoPlayPropAnimation(name.Substring("PlayPropAnimation ".Length));
            return;
        }

        if (name.StartsWith("PlayWeaponAnimation "))
        {
            DoPlayWeaponAnimation(name.Substring("PlayWeaponAnimation ".Length));
            return;
        }

        if (name.StartsWith("ShutdownParticles "))
        {
            DoShutdownParticles(name.Substring("ShutdownParticles ".Length));
            return;
        }

        // Records how far through the attack clip this event came. Update blends rotation back to
        // the slot from that point.
        if (name.StartsWith("BlendOutRotation"))
        {
            if (CurrentAnimationStateID == AttackStateID)
            {
                AnimatorStateInfo state_info = animator.GetCurrentAnimatorStateInfo(CombatLayer);
                RotationBlendOutPoint = state_info.normalizedTime;
            }
        }

        // HitReact and Flinch are withheld from the action until it reports it is ready for them.
        // Every other name goes to ActionEvent.
        if (CurrentAction)
        {
            bool allowed_to_action = true;
            if (name == "HitReact" || name == "Flinch")
            {
                if (!CurrentAction.IsReadyToHitReact())
                {
                    allowed_to_action = false;
                }
            }

            if (allowed_to_action)
            {
                bool do_warning = CurrentAction.ActionEvent(name);
                if (!do_warning)
                {
                    return;
                }
            }
        }


        // Once the action is ready, a hit passes to the targets and the manager's LookAtTarget is
        // cleared.
        if (CurrentAction && CurrentAction.IsReadyToHitReact())
        {
            if (name == "HitReact" || name == "Flinch")
            {
                SetPartnerTrigger(name);
                Game.Instance.GameManager.LookAtTarget = null;
            }
        }

        if (name == "ShowWeapon")
        {
            if (ActiveWeapon)
            {
                ActiveWeapon.ShowWeapon();
            }
        }

        // With no action and exactly one weapon class holding one weapon, "ReleaseWeapon" detaches
        // it, keeping its world position.
        if (CurrentAction == null && name == "ReleaseWeapon" && Weapons.Values.Count == 1)
        {
            List<WeaponAttacher> weapon_instances = Weapons.First().Value;
            if (weapon_instances.Count == 1)
            {
                weapon_instances[0].transform.SetParent(null, true);
            }
        }

        if (name == "DeathCelebration")
        {
            TriggerDeathCelebrationIfAppropriate();
        }

        // A queued shield becomes the ActiveShield through SetActiveWeapon, is held, and sets the
        // shield pose. The block below then sees the same "DrawShield" with ActiveShield set, and
        // repeats Hold and SetShieldEquipped.
        if (QueuedShield && name == "DrawShield")
        {
            SetActiveWeapon(QueuedShield.gameObject);
            ActiveShield.Hold();
            SetShieldEquipped(1.0f);
            QueuedShield = null;
        }

        if (ActiveShield)
        {
            if (name == "DrawShield")
            {
                ActiveShield.Hold();
                SetShieldEquipped(1.0f);
            }

            if (name == "SheatheShield")
            {
                ActiveShield.Sheathe();
                SetShieldEquipped(0.0f);
            }
        }
    }

    /// <summary>
    /// Runs only when a celebration is due and this character's faction has lost. It ends the round
    /// and reports after 4 seconds through Invoke, which finds ReportResults by name. The
    /// win-streak timer pauses, custom cameras are removed, and a camera animation plays for the
    /// faction. Every winner sheathes, drops its action, celebrates, wakes, and gets a random
    /// animator speed.
    /// </summary>
    public void TriggerDeathCelebrationIfAppropriate()
    {
        if (Game.Instance.ShouldDoCelebration() && Game.Instance.HasFactionLost(this.Combatant.Faction))
        {
            Game.Instance.EndOfRoundCleanup();
            Invoke("ReportResults", 4.00f);
            Singleton<Pit>.Instance.PauseWinStreakTimer = true;

            GameCamera.DestroyCustomCameras();
            string camera_anim = Combatant.Faction == 0 ? "MonsterCelebrate" : "HeroCelebrate";
            PlayCameraAnim(camera_anim);

            List<Combatant> enemy_combatants = Game.Instance.GetEnemies(Combatant.Faction);
            foreach (Combatant combatant in enemy_combatants)
            {
                combatant.Performer.SheatheAllWeapons();
                combatant.Performer.TerminateAction();
                combatant.Performer.SetTrigger(combatant.Performer.CelebrationTrigger);

                combatant.Performer.ForceAwake();
                combatant.Performer.animator.speed = Mathf.Lerp(MinSpeed, MaxSpeed, Random.value);
            }
        }
    }

    private void ForceAwake()
    {
        if (animator)
        {
            animator.SetBool("Asleep", false);
        }
    }

    public void PlayCameraAnim(string anim_name)
    {
        if (Game.Instance && Game.Instance.CameraAnimator)
        {
            Game.Instance.CameraAnimator.Play(anim_name);
        }
    }

    public float GetAnimatorFloat(string name)
    {
        if (animator)
        {
            return animator.GetFloat(name);
        }
        return 0.0f;
    }

    /// <summary>
    /// Each AnimationEvent handler filters out zero-weight clips. Its Do* counterpart is also
    /// reachable from DoEvent string commands. All prop operations need a current action.
    /// </summary>
    public void EnableProp(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            DoEnableProp(evt.stringParameter);
        }
    }

    public void DoEnableProp(string name)
    {
        if (CurrentAction)
        {
            CurrentAction.SetPropEnabled(name, true);
        }
    }

    public void DisableProp(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            DoDisableProp(evt.stringParameter);
        }
    }

    public void DoDisableProp(string name)
    {
        if (CurrentAction)
        {
            CurrentAction.SetPropEnabled(name, false);
        }
    }

    public void PlayPropAnimation(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            DoPlayPropAnimation(evt.stringParameter);
        }
    }

    public void DoPlayPropAnimation(string name)
    {
        if (CurrentAction)
        {
            CurrentAction.PlayPropAnimation(name);
        }
    }

    public void PlayWeaponAnimation(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            DoPlayWeaponAnimation(evt.stringParameter);
        }
    }

    public void DoPlayWeaponAnimation(string name)
    {
        if (CurrentAction)
        {
            CurrentAction.PlayWeaponAnimation(name);
        }
    }

    public void PlaySound(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            AudioClip sound = evt.objectReferenceParameter as AudioClip;
            if (sound)
            {
                DoPlaySound(sound);
            }
        }
    }

    public void DoPlaySound(AudioClip sound)
    {
        if (sound)
        {
            PlaySound(sound, transform.position);
        }
    }

    /// <summary>
    /// Matches the event string against enum names, for indices within CharacterSounds only.
    /// </summary>
    public void PlayCharacterSound(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            for (int i = 0; i < CharacterSounds.Length; ++i)
            {
                if (evt.stringParameter == ((ECharacterSounds)i).ToString())
                {
                    PlayCharacterSound((ECharacterSounds)i);
                }
            }
        }
    }

    /// <summary>
    /// Plays a random variant at the head point, or at this transform if there is none.
    /// </summary>
    public void PlayCharacterSound(ECharacterSounds sound_type)
    {
        if (CharacterSounds.Length > (int)sound_type)
        {
            List<AudioClip> variants = CharacterSounds[(int)sound_type].Sounds;
            if (variants.Count > 0)
            {
                Transform att = GetAttachment(AttachmentPoint.Head);
                if (att == null)
                {
                    att = transform;
                }
                PlaySound(variants[Random.Range(0, variants.Count)], att.position);
            }
        }
    }

    /// <summary>
    /// Creates a temporary GameObject with a fully 3D AudioSource, linear rolloff to 1000 units,
    /// and pitch in 1 ± pitch_variation; 0.4 gives 0.6 to 1.4. The object is destroyed 0.2 seconds
    /// after the clip's length, so a caller holding the source should not keep it past that.
    /// </summary>
    public static AudioSource PlaySound(AudioClip sound, Vector3 pos, float pitch_variation = 0.0f)
    {
        if (sound)
        {
            GameObject sfx = new GameObject("SFX: " + sound.name);
            sfx.transform.position = pos;

            AudioSource source = sfx.AddComponent<AudioSource>();
            source.clip = sound;

            source.rolloffMode = AudioRolloffMode.Linear;
            source.maxDistance = 1000.0f;
            source.spatialBlend = 1.0f; //completely 3d

            source.pitch = 1.0f + Mathf.Lerp(-pitch_variation, pitch_variation, Random.value);

            source.Play();
            Destroy(sfx, sound.length + 0.2f);

            return source;
        }
        return null;
    }

    /// <summary>
    /// Identical to CreateProp, kept as a separate animation-event name.
    /// </summary>
    public void CreateEffect(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            DoCreateProp(evt.objectReferenceParameter as GameObject);
        }
    }

    public void CreateProp(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            DoCreateProp(evt.objectReferenceParameter as GameObject);
        }
    }

    /// <summary>
    /// Instantiates the prefab under this transform with unit scale and identity local rotation,
    /// placed at this transform's position. It is not tracked by the action, so it outlives the
    /// action unless the prefab cleans itself up.
    /// </summary>
    public void DoCreateProp(GameObject prefab)
    {
        if (prefab)
        {
            GameObject instance = Instantiate(prefab);
            Transform root_bone = this.transform;
            if (root_bone)
            {
                instance.transform.SetParent(root_bone, true);
                instance.transform.localScale = Vector3.one;
                instance.transform.localRotation = Quaternion.identity;
            }
            instance.transform.position = transform.position;
        }
    }

    public void ShutdownParticles(AnimationEvent evt)
    {
        if (evt.animatorClipInfo.weight > 0.0f)
        {
            DoShutdownParticles(evt.stringParameter);
        }
    }

    public void DoShutdownParticles(string name)
    {
        if (CurrentAction)
        {
            CurrentAction.ShutdownParticles(name);
        }
    }

    private void OnAnimationStateChanged(int prev_state, int new_state)
    {
        if (CurrentAction)
        {
            CurrentAction.OnAnimationStateChanged(prev_state, new_state);
        }
    }

    /// <summary>
    /// These animator floats carry integer codes chosen by the caller.
    /// </summary>
    public void SetEquippedWeapon(int attack_type)
    {
        if (animator)
        {
            animator.SetFloat(EquippedWeaponParameter, attack_type);
        }
    }

    public void SetTransitionWeapon(int attack_type)
    {
        if (animator)
        {
            animator.SetFloat(TransitionWeaponParameter, attack_type);
        }
    }

    public void SetAttackType(int attack_type)
    {
        if (animator)
        {
            animator.SetFloat(AttackTypeParameter, (float)attack_type);
        }
    }

    public void SetShieldEquipped(float value)
    {
        EquippedShieldParameterValue = value;
        if (animator)
        {
            animator.SetFloat(EquippedShieldParameter, EquippedShieldParameterValue);
        }
    }

    public void Set_HasShieldEffect(bool has_shield)
    {
        _HasShieldEffect = has_shield;
    }
    /// <summary>
    /// Physical means a shield effect is active and a shield object is out. IsPlayingPhysicalShield
    /// only reports one waiting for "DrawShield".
    /// </summary>
    public bool HasPhysicalShield()
    {
        return _HasShieldEffect && ActiveShield != null;
    }

    public bool IsPlayingPhysicalShield()
    {
        return QueuedShield != null;
    }

    /// <summary>
    /// Shuts down the shield's particles and sheathes it. With no queued replacement, the shield
    /// pose and arm mask fade from 1 to 0 over blend_time through iTween, which calls the two
    /// setters by name each update. A blend_time of zero or less zeroes them at once. ActiveShield
    /// is cleared either way.
    /// </summary>
    public void DestroyPhysicalShield(float blend_time = 0.3f)
    {
        if (ActiveShield)
        {
            ParticleSystemAutoDestroy[] destroyers = ActiveShield.GetComponentsInChildren<ParticleSystemAutoDestroy>();
            foreach (ParticleSystemAutoDestroy d in destroyers)
            {
                d.ShutDown();
            }
            ActiveShield.Sheathe();
            if (QueuedShield == null) //immediately have another one, the arm mask wasn't set so it won't change anything
            {
                if (blend_time > 0.0f)
                {
                    iTween.ValueTo(gameObject, iTween.Hash("from", 1.0f, "to", 0.0f, "time", blend_time, "onupdatetarget", gameObject, "onupdate", "SetShieldEquipped"));
                    iTween.ValueTo(gameObject, iTween.Hash("from", 1.0f, "to", 0.0f, "time", blend_time, "onupdatetarget", gameObject, "onupdate", "SetArmMaskWeight"));
                }
                else
                {
                    SetShieldEquipped(0.0f);
                    SetArmMaskWeight(0.0f);
                }
            }
            ActiveShield = null;
        }
    }

    /// <summary>
    /// Should be called whenever we could have satisfied/unsated a shield (deciding actually have one).
    /// This includes both adding a card with a shield effect or health change on existing shield... in fact mostly just the latter
    /// </summary>
    public void UpdateShieldStatus()
    {
        // The effect is present when any Shield component on the combatant has health above 0.
        var sheilds = Combatant.GetComponents<Shield>();
        bool has_shield = false;
        foreach (Shield shield in sheilds)
        {
            if (shield.CurrentHealth > 0)
            {
                has_shield = true;
            }
        }
        Set_HasShieldEffect(has_shield);
    }

    /// <summary>
    /// Starts the IntroAction found on this object, if any. Renderers enabled right now are turned
    /// off until Update restores them on the second frame. The listed particle objects stay off
    /// until CleanUpCurrentAction re-enables them for an IntroAction.
    /// </summary>
    public void DoIntro()
    {
        IntroAction intro_action = GetComponent<IntroAction>();
        if (intro_action)
        {
            intro_action.enabled = true;
            CurrentAction = intro_action;
            CurrentAction.Init(this, new List<Performer>());

            IntroHack = new List<Renderer>();
            foreach(RendererWithTint renderer_with_tint in Renderers)
            {
                Renderer r = renderer_with_tint.renderer;
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                    IntroHack.Add(r);
                }
            }
            IntroHackTimer = 1;

            foreach (GameObject o in particlesToDisableDuringIntro)
            {
                o.SetActive(false);
            }
        }
    }

    public void ToggleTriggerDeath()
    {
        TriggerDeath = !TriggerDeath;
    }

    /// <summary>
    /// With an animator, this only sets the flag that ShouldTriggerDeath reads. Without one, it
    /// spawns DeathEffect at the parent and destroys the parent object along with this one.
    /// </summary>
    public void SetTriggerDeath(bool enable)
    {
        if (animator)
        {
            TriggerDeath = enable;
        }
        else
        {
            if (DeathEffect)
            {
                GameObject instance = Instantiate(DeathEffect);
                instance.transform.position = transform.parent.position;
            }
            Destroy(transform.parent.gameObject);
        }
    }

    /// <summary>
    /// Death when the combatant's health says not alive, or when the flag is set.
    /// </summary>
    public bool ShouldTriggerDeath()
    {
        if (Combatant != null)
        {
            HealthComponent health_component = Combatant.gameObject.GetComponent<HealthComponent>();
            if (health_component)
            {
                if (!health_component.IsAlive())
                {
                    return true;
                }
            }
        }

        return TriggerDeath;
    }

    public Combatant Combatant
    {
        get;
        set;
    }

    /// <summary>
    /// The material we use when flashing white on shield impacts
    /// </summary>
    public Material FlashMaterial;
    SkinnedMeshRenderer SkinnedMesh;
    Material DefaultMaterial;
    Material CustomMaterial;

    bool Flashing
    {
        get;
        set;
    }

    [Inspect]
    public void FlashWhite()
    {
        // Only one flash at a time. The coroutine is started by name and holds FlashMaterial for
        // one thirtieth of a second.
        if (!Flashing)
        {
            Flashing = true;
            StartCoroutine("DoFlashWhite", (1.0f / 30.0f));
        }
    }

    IEnumerator DoFlashWhite(float flash_time)
    {
        if (SkinnedMesh && FlashMaterial)
        {
            SkinnedMesh.material = FlashMaterial;

            yield return new WaitForSeconds(flash_time);

            DestroyImmediate(SkinnedMesh.material);
            // MaterialToUse is read here, at the end of the flash, so a custom material set during
            // the flash is kept.
            SkinnedMesh.material = MaterialToUse;
        }

        Flashing = false;
    }

    /// <summary>
    /// Unarmed means skip nothing. Any other class is left as it is.
    /// </summary>
    public void SheatheAllWeapons(WeaponClass ignore_type = WeaponClass.Unarmed)
    {
        if (Weapons != null)
        {
            foreach (KeyValuePair<WeaponClass, List<WeaponAttacher>> kvp in Weapons)
            {
                if (ignore_type != WeaponClass.Unarmed && ignore_type == kvp.Key)
                {
                    continue;
                }
                List<WeaponAttacher> weapons_of_same_class = kvp.Value;
                if (weapons_of_same_class != null)
                {
                    foreach (WeaponAttacher attacher in weapons_of_same_class)
                    {
                        attacher.Sheathe();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Weight 0 also snaps the RightArm layer to its Idle state. Nothing happens without that
    /// layer.
    /// </summary>
    public void SetArmMaskWeight(float weight)
    {
        if (animator && RightArmLayer != -1)
        {
            animator.SetLayerWeight(RightArmLayer, weight);
            if (weight == 0)
            {
                animator.Play("RightArm.Idle");
            }
        }
    }

    /// <summary>
    /// Tells the game about the death, marks the performer dead, and shuts down attached particles.
    /// </summary>
    private void DoDeathCleanup()
    {
        Game.Instance.OnPerformerDied(this);
        Alive = false;
        
        // Shut down all particles connected to this performer 
        ShutdownStatusEffects();
    }
        
    /// <summary>
    /// Searches the slot when there is one, inactive objects included, so effects under the slot
    /// are shut down too.
    /// </summary>
    public void ShutdownStatusEffects()
    {
        ParticleSystemAutoDestroy[] destroyers;
        if (Slot)
        {
            destroyers = Slot.GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
        }
        else
        {
            destroyers = GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
        }
        foreach (ParticleSystemAutoDestroy d in destroyers)
        {
            d.ShutDown();
        }
    }

    /// <summary>
    /// Resets Charging and CastDir, re-enables intro particles for an IntroAction, and unarms. It
    /// then clears the rotation blend point, the action and the combatant's target. It does not
    /// call Terminate on the action.
    /// </summary>
    public void CleanUpCurrentAction()
    {
        if (animator)
        {
            animator.SetFloat("Charging", 0.0f);
            if (HasDirectionalBuffs)
            {
                animator.SetFloat("CastDir", 0.0f);
            }
        }
        
        if (CurrentAction as IntroAction != null)
        {
            foreach (GameObject o in particlesToDisableDuringIntro)
            {
                o.SetActive(true);
            }
        }

        SetActiveWeapon(null);

        RotationBlendOutPoint = 1.0f;
        CurrentAction = null;
        Combatant.TargetCombatant = null;
    }

    /// <summary>
    /// Terminates the action, cleans up, and crossfades to idle over the given time. Without an
    /// action, only the rotation blend point and action field are reset.
    /// </summary>
    public void TerminateAction(float transition_to_idle_time = 0.0f)
    {
        if (CurrentAction)
        {
            CurrentAction.Terminate();
            CleanUpCurrentAction();

            ResetToIdle(transition_to_idle_time);
        }

        RotationBlendOutPoint = 1.0f;
        CurrentAction = null;
    }

    /// <summary>
    /// Camera blends are deferred to the next Update, after queued events have run.
    /// </summary>
    public void CustomCameraBlendIn(CustomCameraBundle cam_bundle)
    {
        BlendInCameras.Add(cam_bundle);
    }

    /// <summary>
    /// Takes a pooled camera, parents it under a new marker root, and places the root at the slot
    /// (the grandparent) or at a team marker. It hides the chosen team except this performer and
    /// starts the camera animation with its Blend value. It then matches the camera animator's
    /// speed to this performer's.
    /// </summary>
    void DoCustomCameraBlendIn(CustomCameraBundle cam_bundle)
    {
        GameObject cam = GameCamera.GetCameraFromPool(cam_bundle.CameraPrefab.gameObject);
        if (cam)
        {
            GameCamera cam_info = cam.GetComponent<GameCamera>();
            GameObject root = new GameObject("CameraCharacterMarker");
            if (cam_info)
            {
                cam_info.Root = root;
            }
            cam.transform.parent = root.transform;

            switch (cam_bundle.AttachTo)
            {
                case CustomCameraBundle.EAttachTo.Character:
                    root.transform.position = transform.parent.parent.position;
                    root.transform.rotation = transform.parent.parent.rotation;
                    break;
                case CustomCameraBundle.EAttachTo.AllyTeam:
                    Transform all_marker = Combatant.Faction == 0 ? Game.Instance.AlliesMarker : Game.Instance.EnemiesMarker;
                    root.transform.position = all_marker.position;
                    root.transform.rotation = all_marker.rotation;
                    break;
                case CustomCameraBundle.EAttachTo.EnemyTeam:
                    Transform enemy_marker = Combatant.Faction == 1 ? Game.Instance.AlliesMarker : Game.Instance.EnemiesMarker;
                    root.transform.position = enemy_marker.position;
                    root.transform.rotation = enemy_marker.rotation;
                    break;
                default:
                    break;
            }

            List<Performer> to_hide = new List<Performer>();
            if (cam_bundle.HideTeam)
            {
                // Ally hides this performer's own team. Any other choice hides the opposing team.
                List<Combatant> list = (cam_bundle.TeamToHide == Targeting.ETargetFaction.Ally) ? Game.Instance.GetAllies(Combatant.Faction) : Game.Instance.GetEnemies(Combatant.Faction);

                foreach (Combatant combatant in list)
                {
                    if (combatant.Performer != this) { to_hide.Add(combatant.Performer); }
                }
            }
            cam_info.SetPerformersToHide(to_hide);

            Animator anim = cam.GetComponent<Animator>();
            if (anim)
            {
                anim.SetFloat("Blend", (float)cam_bundle.AnimSelector);
                anim.Play(cam_bundle.AnimState);
            }

            Animator perform_anim = cam.GetComponent<Animator>();
            if (perform_anim)
            {
                perform_anim.speed = animator.speed;
            }

            if (cam_info == null)
            {
                APPDebug.LogError("Custom camera doesnt have a GameCamera component");
            }
            else
            {
                cam_info.SetBlendValues(cam_bundle.BlendIn, cam_bundle.BlendOut, Combatant);
            }
        }
    }

    public void CustomCameraBlendOut()
    {
        GameCamera.BlendOutCustomCameras();
    }

    public void OnTauntStateChange()
    {
        if (CurrentAction)
        {
            CurrentAction.OnTauntStateChanged();
        }
    }

    public bool IsCurrentActionPerked()
    {
        if (CurrentAction)
        {
            return CurrentAction.Perked;
        }
        return false;
    }

    /// <summary>
    /// Spawns one SoulSucker per enemy returned by the game, each parented to the prefab's
    /// attachment point on this performer and aimed at that enemy's performer.
    /// </summary>
    public void SuckSoul()
    {
        if (SoulSuckPrefab)
        {
            Transform att = GetAttachment(SoulSuckPrefab.Attachment);
            if (att)
            {
                List<Combatant> enemy_combatants = Game.Instance.GetEnemies(Combatant.Faction);

                foreach (Combatant combatant in enemy_combatants)
                {
                    GameObject instance = Instantiate(SoulSuckPrefab.gameObject);
                    SoulSucker sucker = instance.GetComponent<SoulSucker>();
                    sucker.transform.SetParent(att, false);
                    sucker.SuckTarget = combatant.Performer.gameObject;
                    sucker.Suck();
                }
            }
        }
    }

    /// <summary>
    /// Sleep is on when any active effect is a PreventCharging, and only when the controller
    /// supports sleeping. CustomIdle comes from the first effect that uses a custom idle, and is
    /// otherwise 0.
    /// </summary>
    public void RefreshCustomIdle()
    {
        List<CardEffectBase> effects = this.Combatant.GetActiveEffectsOfType<CardEffectBase>(false);
        if (CanSleep)
        {
            bool sleep = false;
            foreach (CardEffectBase effect in effects)
            {
                if (effect as PreventCharging)
                {
                    sleep = true;
                    break;
                }
            }
            animator.SetBool("Asleep", sleep);
        }

        foreach (CardEffectBase effect in effects)
        {
            if (effect.UseCustomIdle)
            {
                animator.SetFloat("CustomIdle", (float)effect.CustomIdle);
                return;
            }
        }
        animator.SetFloat("CustomIdle", 0.0f);
    }

    /// <summary>
    /// The first active effect with a custom material wins. The mesh switches to it at once, or
    /// back to the default when no effect has one.
    /// </summary>
    public void RefreshCustomMaterial()
    {
        CustomMaterial = null;
        List<CardEffectBase> effects = this.Combatant.GetActiveEffectsOfType<CardEffectBase>(false);
        foreach (CardEffectBase effect in effects)
        {
            if (effect.CustomMaterial)
            {
                CustomMaterial = effect.CustomMaterial;
                break;
            }
        }

        if (SkinnedMesh)
        {
            SkinnedMesh.material = MaterialToUse;
        }
    }

    private Material MaterialToUse
    {
        get
        {
            if (CustomMaterial)
            {
                return CustomMaterial;
            }
            return DefaultMaterial;
        }
    }

    /// <summary>
    /// Spawns the tween prefab under this performer and cleans up the old performer's action. The
    /// TransformAction on the spawned object becomes the current action, takes the old action's
    /// card when there is one, and is initialised with no targets.
    /// </summary>
    public void TransformUsing(Animator tween_prefab, Performer old_performer)
    {
        if (tween_prefab)
        {
            GameObject instance = Instantiate(tween_prefab.gameObject);
            if (instance)
            {
                instance.transform.SetParent(transform, false);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;

                //hack these together
                if (old_performer.CurrentAction)
                {
                    old_performer.CurrentAction.CleanUp();
                }
                CurrentAction = instance.GetComponent<TransformAction>();

                if (old_performer && old_performer.CurrentAction && old_performer.CurrentAction.Card)
                {
                    CurrentAction.Card = old_performer.CurrentAction.Card;
                }

                CurrentAction.Init(this, new List<Performer>());
            }
        }
    }

    public bool IsTransforming()
    {
        return CurrentAction as TransformAction != null;
    }

    /// <summary>
    /// EventQueue is filled by Event and QueueEvent and drained at the start of Update;
    /// BlendInCameras works the same way for CustomCameraBlendIn.
    /// </summary>
    List<string> EventQueue = new List<string>();
    List<CustomCameraBundle> BlendInCameras = new List<CustomCameraBundle>();    

    /// <summary>
    /// Local offset of TextRoot, reapplied before every UpdateTextPos adjustment.
    /// </summary>
    public Vector3 textPosition = new Vector3(0.0f, 3.0f, 0.0f);

    /// <summary>
    /// A value of 1 means no rotation blend-out. The BlendOutRotation event lowers it to the
    /// attack's normalized time.
    /// </summary>
    float RotationBlendOutPoint = 1.0f;

    /// <summary>
    /// The height (in world space) that we step over. This'll usually be in the region of 0-0.4. You might want to adjust this if we do a super camera view as the relative height will be much smaller
    /// </summary>
    public float StepHeight = 0.2f;

    /// <summary>
    /// Base turns off the height adjustment. Any other point scales text height by that bone's
    /// height.
    /// </summary>
    public AttachmentPoint AdjustTextHeightBasedOn;

    /// <summary>
    /// The strength of the text height adjustment... i.e. 0 means don't adjust at all, 1 means match the speed of the bone the text is adjusted on. We don't support > 1
    /// </summary>
    public float TextHeightAdjustStrength = 0.0f;

    float DefaultTextAdjusterHeight;

    [System.Serializable]
    public class FootInfo
    {
        public string BoneName;
        public Transform Bone
        {
            get;
            set;
        }
        public float FloorY
        {
            get;
            set;
        }

        public bool Planted
        {
            get;
            set;
        }

        /// <summary>
        /// Hysteresis: a foot becomes airborne above floor + h and planted below floor + h/4, and
        /// between the two it keeps its last state. A step is reported only on the frame it becomes
        /// planted. With h 0.2, a foot must rise over 0.2 and then drop under 0.05.
        /// </summary>
        public bool IsStep(float step_height)
        {
            if (Bone)
            {
                bool previous_planted = Planted;
                if (Bone.position.y > FloorY + step_height) //airborne
                {
                    Planted = false;
                }
                else if (Bone.position.y < FloorY + step_height * 0.25f) //planted
                {
                    Planted = true;
                }
                return Planted && !previous_planted; //report foot falls
            }
            return false;
        }
    }

    public List<FootInfo> Feet = new List<FootInfo>();

    /// <summary>
    /// Pairs a renderer with the colour multiplied into its lit _Color. Skinned renderers use
    /// white. Other renderers keep the _Color their material had when first collected.
    /// </summary>
    private class RendererWithTint
    {
        public RendererWithTint(Renderer r)
        {
            renderer = r;
            SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
            if (smr == null && r.material.HasProperty("_Color"))
            {
                tint = r.material.GetColor("_Color");
            }
            else
            {
                tint = Color.white;
            }
        }

        public Renderer renderer;
        public Color tint;
    };

    List<RendererWithTint> Renderers;

    bool isHidden = false;

    /// <summary>
    /// Renderers that DoIntro turned off, with the frame countdown before Update enables them
    /// again.
    /// </summary>
    List<Renderer> IntroHack = null;
    int IntroHackTimer = 0;
    public List<GameObject> particlesToDisableDuringIntro;

    [Expandable]
    public List<ScaleAdjuster> ScaleAdjusters = new List<ScaleAdjuster>();

    /// <summary>
    /// Forces ShouldTriggerDeath to report death whatever the health says. Set through
    /// ToggleTriggerDeath or SetTriggerDeath.
    /// </summary>
    bool TriggerDeath = false;

    public SoulSucker SoulSuckPrefab;
}
