/*
 * Runs a layered camera system in which all GameCamera instances share static lists: a base camera
 * at index 0 and custom cameras above it, each wrapped in a CameraEntry with a blend weight.
 * Enabling a camera queues it, and LateUpdate moves it onto the active stack at the end of the
 * frame. Only the base camera runs the per-frame logic: it blends toward the custom cameras'
 * poses, eases its yaw toward a look point, lowers itself for tall enemies and applies shake.
 * Camera objects come from a pool keyed by prefab name and are switched off rather than destroyed
 * when pooled.
 */
using System.Collections.Generic;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

public class GameCamera : MonoBehaviour
{
    /// <summary>
    /// Full path of the animator state, so it can be compared with fullPathHash rather than a short
    /// name hash.
    /// </summary>
    private const string IdleStateID_string = "Base Layer.Idle";

    /// <summary>
    /// Not read by any code in this class.
    /// </summary>
    public int CameraShakeLayer = 1;

    public float MinHeight = 3.0f;
    public float MaxHeight = 3.0f;

    public float MaxHeightOffset = -1.0f;
    public float MaxAngleOffset = -0.2f;

    public float AngleToTranslation = 1.0f;

    public float BlendInTime = 0f;
    public float BlendOutTime = 0f;

    public float CamHeightAdjustSpeed = 5.0f;

    /// <summary>
    /// Hashed once per instance and matched against the state the base camera's animator is in on
    /// layer 0 when no transition is running.
    /// </summary>
    private int IdleStateID = Animator.StringToHash(IdleStateID_string);
    /// <summary>
    /// During an animator transition the idle weight is found by clip name rather than state hash,
    /// because only clip info carries a weight.
    /// </summary>
    private string IdleAnimName = "A_camera_default_pos";

    public float MaxAdjustTowardActivePlayer = 0.2f;

    /// <summary>
    /// Smoothed 0..1 fraction of the height adjustment, shown read-only in the inspector.
    /// </summary>
    [AdvancedInspector.ReadOnlyAttribute] public float CamHeightAdjust;

    public bool AdjustCameraOrientation = true;
    public bool AdjustForHeight = true;
    public bool TrackActions = false;
    /// <summary>
    /// How much of the idle-only adjustments to apply this frame: 0..1 from the animator, then
    /// scaled down by how much custom cameras cover the base camera.
    /// </summary>
    private float IdleWeight;

    /// <summary>
    /// Always true here, so a set LookAtTarget is followed every frame.
    /// </summary>
    private bool TrackTarget = true;

    public float PlayCardStaticTime = 0.5f;
    public float PreActionStaticTime = 0.25f;

    public float TimeToLookAtCharacter = 0.3f;

    public float TimeToLookAtNeutral = 0.3f;
    public float TimeToLookAtNeutralWhenDragging = 0.3f;

    public AnimationCurve LookAtCurve;

    private Transform LookAtTarget = null;
    private Vector3 OldLookPos;
    private Vector3 NewLookPos;

    private Vector3 IdlePos;
    /// <summary>
    /// Seconds since the look point last stopped moving; reset by LookAt and whenever IsMoving is
    /// true.
    /// </summary>
    private float StaticTime = 0;

    private HashSet<Performer> hiddenPerformers = null;

    public bool IsReadyForPlayCard()
    {
        // Strictly greater, so with the default 0.5 the camera must have been still for more than
        // half a second.
        return StaticTime > PlayCardStaticTime;
    }

    public bool IsReadyForAction()
    {
        return StaticTime > PreActionStaticTime;
    }

    public float ShakeAngleMin = 1.0f;
    public float ShakeAngleMax = 2.0f;
    public float ShakeAngleXMul = 0.5f;
    public float ShakeAngleYMul = 1.0f;

    public float ShakeFreqMin = 1.0f;
    public float ShakeFreqMax = 1.0f;

    public int ShakeOctaves = 3;

    public bool NoiseShake = true;

    /// <summary>
    /// Running input to the noise function; it grows by the shake frequency each frame.
    /// </summary>
    private float Shaker = 0;
    private PerlinNoise noise;

    public bool PosShake = false;

    public float PosShakeMaxY = 0.3f;
    public float PosShakeTime = 0.1f;

    #region CameraManagement

    /// <summary>
    /// Shared by all instances; index 0 is the base camera that does the blending, and higher
    /// indices are layered custom cameras.
    /// </summary>
    private static List<CameraEntry> CameraStack = new List<CameraEntry>();
    /// <summary>
    /// Cameras enabled during a frame wait here until a LateUpdate moves them onto CameraStack, so
    /// the stack is not changed while it is being iterated.
    /// </summary>
    private static List<CameraEntry> PendingCameraStack = new List<CameraEntry>();

    private Vector3 CurrLookPos
    {
        get
        {
            // The curve is sampled over its whole key range, so LookInterp 0..1 maps to 0..last
            // key time whatever span the curve was authored with.
            float interp_to_use = LookAtCurve.Evaluate(LookInterp * LookAtCurve[LookAtCurve.length - 1].time);
            // Unclamped, so a curve that overshoots 1 pushes the look point past the target.
            return UIPop.LerpWithoutClamp(OldLookPos, NewLookPos, interp_to_use);
        }
    }

    /// <summary>
    /// Set to 0.0001 when a new look starts and driven to 1 by the tween, so IsMoving is true from
    /// the first frame.
    /// </summary>
    float LookInterp = 0;

    /// <summary>
    /// Strongest shake requested since the base camera last applied it; cleared after each base
    /// camera LateUpdate.
    /// </summary>
    static float CameraShake = 0f;

    static Dictionary<string, HashSet<GameObject>> CameraPool = new Dictionary<string, HashSet<GameObject>>();

    /// <summary>
    /// A separate object destroyed together with the camera. The camera is unparented first so that
    /// it survives.
    /// </summary>
    public GameObject Root { get; set; }

    /// <summary>
    /// Returns the first inactive instance of that prefab and activates it, which runs OnEnable and
    /// queues it onto the stack. Returns null when the prefab was never pooled or all of its
    /// instances are in use.
    /// </summary>
    public static GameObject GetCameraFromPool(GameObject prefab)
    {
        if (CameraPool.ContainsKey(prefab.name))
        {
            var hs = CameraPool[prefab.name];

            foreach (var go in hs)
            {
                if (!go.activeSelf)
                {
                    go.SetActive(true);
                    return go;
                }
            }

            APPDebug.LogError("No cameras left in pool of type: " + prefab);
            return null;
        }

        APPDebug.LogError("Camera not found in pool: " + prefab);
        return null;
    }

    /// <summary>
    /// Pools are keyed by prefab name, so a second call with the same name, even with a larger num,
    /// does nothing.
    /// </summary>
    public static void CreateCamera(GameObject prefab, int num, bool keep_active = false)
    {
        if (!CameraPool.ContainsKey(prefab.name))
        {
            var hs = new HashSet<GameObject>();
            for (var i = 0; i < num; i++)
            {
                var c = Instantiate(prefab);
                hs.Add(c);
            }

            CameraPool.Add(prefab.name, hs);
            APPDebug.Log("Adding Camera to Pool: " + prefab.GetInstanceID() + " " + prefab.name);

            // Pooled cameras start deactivated through DestroyCamera, so they stay off the stack
            // until GetCameraFromPool hands one out.
            if (!keep_active)
            {
                foreach (var c in hs)
                {
                    DestroyCamera(c);
                }
            }
        }
    }

    /// <summary>
    /// A pooled camera is only deactivated, which later drops its entries from the stacks. Any
    /// other object is destroyed outright.
    /// </summary>
    public static void DestroyCamera(GameObject cam)
    {
        var found = false;

        var camera = cam.GetComponent<GameCamera>();
        if (camera && camera.Root != null)
        {
            camera.transform.SetParent(null, true);
            Destroy(camera.Root);
        }

        foreach (var kp in CameraPool)
        {
            if (kp.Value.Contains(cam))
            {
                found = true;
                cam.gameObject.SetActive(false);
                break;
            }
        }

        if (!found)
        {
            APPDebug.LogError("Camera " + cam +
                              " not found in pool - destroying manually - probably bad for perf");
            Destroy(cam.gameObject);
        }
    }

    public static void SetCameraShake(float shake)
    {
        // Keeps the largest request, so several shakes in one frame give the strongest, not their
        // sum.
        CameraShake = Mathf.Max(CameraShake, shake);
    }

    public static float GetCameraShake()
    {
        return CameraShake;
    }

    public static bool IsDoingIntro()
    {
        // Anything above the base camera, or anything still queued, counts as an intro in
        // progress.
        return CameraStack.Count > 1 || PendingCameraStack.Count > 0;
    }

    public static bool IsActive()
    {
        if (CameraStack != null && (CameraStack.Count > 0 || PendingCameraStack.Count > 0))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only cameras already on the active stack are changed; queued ones keep their own setting.
    /// </summary>
    public static void SetAdjustForHeight(bool adjust)
    {
        foreach (var item in CameraStack)
        {
            if (item.CameraObject)
            {
                item.CameraObject.AdjustForHeight = adjust;
            }
        }
    }

    static bool b_BlendOutCustomCameras { get; set; }

    /// <summary>
    /// Only sets a flag; the blend-outs start at the end of the next LateUpdate, after the stacks
    /// have been updated.
    /// </summary>
    public static void BlendOutCustomCameras()
    {
        b_BlendOutCustomCameras = true;
    }

    /// <summary>
    /// Both loops stop at index 1, so entry 0 of each list is left alone.
    /// </summary>
    private static void DoBlendOutCustomCameras()
    {
        for (var i = CameraStack.Count - 1; i >= 1; i--)
        {
            CameraStack[i].BlendOut();
        }

        for (var i = PendingCameraStack.Count - 1; i >= 1; i--)
        {
            PendingCameraStack[i].BlendOut();
        }

        b_BlendOutCustomCameras = false;
    }

    public static void DestroyCustomCameras()
    {
        for (var i = CameraStack.Count - 1; i >= 1; i--)
        {
            if (CameraStack[i].CameraObject)
            {
                CameraStack[i].CameraObject.Kill();
            }
        }

        // When the active stack is empty, the first pending entry is kept because it will become
        // the base camera. Otherwise every pending entry is killed.
        for (var i = PendingCameraStack.Count - 1; i >= (CameraStack.Count > 0 ? 0 : 1); i--)
        {
            if (PendingCameraStack[i].CameraObject)
            {
                PendingCameraStack[i].CameraObject.Kill();
            }
        }

        if (CameraStack.Count > 1)
        {
            CameraStack.RemoveRange(1, CameraStack.Count - 1);
        }
        PendingCameraStack.Clear();
    }

    /// <summary>
    /// Walks from the top of the stack down, so it returns the topmost camera that still exists, or
    /// zero when none exists.
    /// </summary>
    public static Vector3 GetPosition()
    {
        for (var i = CameraStack.Count - 1; i >= 0; i--)
        {
            if (CameraStack[i].CameraObject)
            {
                return CameraStack[i].CameraObject.transform.position;
            }
        }

        return Vector3.zero;
    }

    public static UnityEngine.Quaternion GetRotation()
    {
        for (var i = CameraStack.Count - 1; i >= 0; i--)
        {
            if (CameraStack[i].CameraObject)
            {
                return CameraStack[i].CameraObject.transform.rotation;
            }
        }

        return UnityEngine.Quaternion.identity;
    }
    

    /// <summary>
    /// Removes this object from its pool and drops the pool key once no instances remain, then
    /// removes every stack entry that points at it.
    /// </summary>
    void OnDestroy()
    {
        var key_to_remove = string.Empty;
        foreach (var kp in CameraPool)
        {
            if (kp.Value.Contains(gameObject))
            {
                kp.Value.Remove(gameObject);
                key_to_remove = kp.Key;
            }
        }

        if (key_to_remove != string.Empty)
        {
            var hs = CameraPool[key_to_remove];
            if (hs.Count == 0)
            {
                CameraPool.Remove(key_to_remove);
            }
        }

        CleanUp();
    }

    void CleanUp()
    {
        CameraStack.RemoveAll(x => x.CameraObject == this);
        PendingCameraStack.RemoveAll(x => x.CameraObject == this);
    }

    void OnEnable()
    {
        // when we are the first camera we don't blend - we just go do it.
        var is_first = CameraStack.Count == 0;
        // With no base camera yet, the first camera appears at full weight at once, with no
        // blend-in.
        var blend_in = is_first ? 0.0f : BlendInTime;
        PendingCameraStack.Add(new CameraEntry(this, blend_in, BlendOutTime));

        if (Game.Instance)
        {
            // Both look points start at the same spot, so CurrLookPos is stable before the first
            // LookAt.
            OldLookPos = NewLookPos = Game.Instance.CentreMarker.position;
        }

        noise = new PerlinNoise(0);
    }

    public void SetPerformersToHide(List<Performer> performers_to_hide)
    {
        hiddenPerformers = new HashSet<Performer>();
        foreach (var p in performers_to_hide)
        {
            hiddenPerformers.Add(p);
        }
    }

    /// <summary>
    /// Reports true if any camera on the active stack hides the performer; queued cameras are not
    /// checked.
    /// </summary>
    public static bool IsHidden(Performer p)
    {
        // we walk the stack backwards so that we find the first (i.e. highest in the stack) camera that contains the performer:
        for (var i = CameraStack.Count - 1; i >= 0; i--)
        {
            if (CameraStack[i].CameraObject &&
                CameraStack[i].CameraObject.hiddenPerformers != null &&
                CameraStack[i].CameraObject.hiddenPerformers.Contains(p))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Applies to this camera's entries in both lists and restarts their alpha the same way the
    /// constructor does.
    /// </summary>
    public void SetBlendValues(float blend_in, float blend_out, Combatant owner)
    {
        foreach (var item in CameraStack)
        {
            if (item.CameraObject == this)
            {
                item.SetBlendValues(blend_in, blend_out, owner);
            }
        }

        foreach (var item in PendingCameraStack)
        {
            if (item.CameraObject == this)
            {
                item.SetBlendValues(blend_in, blend_out, owner);
            }
        }
    }

    [AdvancedInspector.InspectAttribute]
    public void BlendOut()
    {
        foreach (var item in CameraStack)
        {
            if (item.CameraObject == this)
            {
                item.BlendOut();
            }
        }

        foreach (var item in PendingCameraStack)
        {
            if (item.CameraObject == this)
            {
                item.BlendOut();
            }
        }
    }

    [AdvancedInspector.InspectAttribute]
    public void Kill()
    {
        DestroyCamera(gameObject);
    }

    /// <summary>
    /// One layer of the stack: a camera plus its 0..1 blend weight and the cached pose used once
    /// the camera is gone.
    /// </summary>
    class CameraEntry
    {
        /// <summary>
        /// Unity's null check makes this compare equal to null once the object is destroyed.
        /// </summary>
        public GameCamera CameraObject; // could become null at some point if destroyed.
        public Animator CameraAnimator;

        /// <summary>
        /// Saved each update while the camera exists, so a destroyed camera can still blend out
        /// from where it was.
        /// </summary>
        Vector3 LastPosition;
        Quaternion LastOrientation;

        public float Alpha;
        float BlendInTime;
        float BlendOutTime;

        bool WantsToBlendOut;

        /// <summary>
        /// Tracked separately from owner because a destroyed owner compares equal to null. Without
        /// this flag, a camera that never had an owner could not be told apart from one whose owner
        /// died.
        /// </summary>
        bool hasOwner;
        Combatant owner;

        public CameraEntry(GameCamera ob, float blend_in, float blend_out)
        {
            CameraObject = ob;
            CameraAnimator = ob.GetComponent<Animator>();
            BlendInTime = blend_in;
            BlendOutTime = blend_out;

            if (blend_in == 0.0f)
            {
                Alpha = 1.0f;
            }
            else
            {
                Alpha = 0.0f;
            }

            WantsToBlendOut = false;
            hasOwner = false;
            owner = null;
        }

        public void SetBlendValues(float blend_in, float blend_out, Combatant o)
        {
            if (blend_in == 0.0f)
            {
                Alpha = 1.0f;
            }
            else
            {
                Alpha = 0.0f;
            }

            BlendInTime = blend_in;
            BlendOutTime = blend_out;
            // A null owner leaves any earlier owner in place.
            if (o)
            {
                hasOwner = true;
                owner = o;
            }
        }

        public void Update()
        {
            if (IsCameraAlive())
            {
                LastPosition = CameraObject.transform.position;
                LastOrientation = CameraObject.transform.rotation;
            }

            // The owner was set but has since been destroyed, so the camera starts blending out.
            if (hasOwner && owner == null)
            {
                BlendOut();
            }

            if (WantsToBlendOut || !IsCameraAlive())
            {
                DoBlendOut();
            }
            else
            {
                DoBlendIn();
            }

            // A fully faded camera that still exists goes back to its pool or is destroyed; its
            // entry is removed later in the base camera's LateUpdate.
            if (Alpha == 0.0f && (bool) CameraObject)
            {
                DestroyCamera(CameraObject.gameObject);
            }
        }

        public void BlendOut()
        {
            WantsToBlendOut = true;
        }

        void DoBlendOut()
        {
            if (BlendOutTime <= 0f)
            {
                Alpha = 0f;
            }
            else
            {
                // Linear fade: with BlendOutTime 0.5 and a 0.02 s frame, alpha drops by 0.04 per
                // frame and reaches 0 after 25 frames.
                Alpha -= Time.deltaTime / BlendOutTime;
                Alpha = Mathf.Clamp01(Alpha);
            }
        }

        void DoBlendIn()
        {
            if (BlendInTime <= 0f)
            {
                Alpha = 1f;
            }
            else
            {
                // Same linear rate as blend-out: BlendInTime 0.25 at 0.02 s per frame adds 0.08
                // per frame.
                Alpha += Time.deltaTime / BlendInTime;
                Alpha = Mathf.Clamp01(Alpha);
            }
        }

        public bool IsCameraAlive()
        {
            return CameraObject != null;
        }

        public bool IsReadyToDelete()
        {
            // Only an entry whose camera is gone and whose weight has reached zero is dropped by
            // this test.
            return !IsCameraAlive() && Alpha <= 0.0f;
        }

        public void GetTransform(out Vector3 pos, out Quaternion orientation)
        {
            if (CameraObject)
            {
                pos = CameraObject.transform.position;
                orientation = CameraObject.transform.rotation;
            }
            else
            {
                pos = LastPosition;
                orientation = LastOrientation;
            }
        }
    }

    void Update()
    {
    }

    void LateUpdate()
    {
        // Every enabled instance runs this method, but only the one at index 0 runs the camera
        // logic. All of them prune the lists and flush the pending cameras.
        if (CameraStack.Count > 0)
        {
            var stack_top = CameraStack[0];

            if (stack_top != null && stack_top.CameraObject == this)
            {
                if (TrackTarget && LookAtTarget)
                {
                    NewLookPos = LookAtTarget.position;
                }

                if (IsMoving())
                {
                    StaticTime = 0f;
                }
                else
                {
                    StaticTime += Time.deltaTime;
                }

                {
                    foreach (var x in CameraStack)
                    {
                        // Every entry, the base included, updates its blend weight before the
                        // weights are read below.
                        x.Update();
                    }
                }

                // The share of the base camera's own pose left after blending; it stays 1 when
                // there are no custom cameras.
                var scale = 1f;

                // process camera logic only if we are top of camera stack
                // and update layers only if active
                {
                    // first we look to see how many cameras contribute
                    if (CameraStack.Count > 1 && stack_top.CameraObject)
                    {
                        var total_weight = 0f;
                        var cutoff_camera = 0;
                        // Walks down from the topmost camera and checks the weight before adding.
                        // With alphas top to bottom 0.6, 0.5, 1.0 at indices 3, 2, 1, the total is
                        // 1.1 when index 1 is reached, so cutoff_camera is 1.
                        for (var i = CameraStack.Count - 1; i >= 0; i--)
                        {
                            if (total_weight >= 1f)
                            {
                                cutoff_camera = i;
                                break;
                            }
                            else
                            {
                                total_weight += CameraStack[i].Alpha;
                            }
                        }

                        // all those layers that are just a waste of time
                        for (var i = cutoff_camera; i > 0; i--)
                        {
                            // Cameras hidden under full coverage get zero weight and are released,
                            // down to but never including the base camera.
                            CameraStack[i].Alpha = 0f;
                            if (CameraStack[i].CameraObject)
                            {
                                DestroyCamera(CameraStack[i].CameraObject.gameObject);
                            }
                        }

                        var first = Vector3.zero;
                        var firstRot = UnityEngine.Quaternion.identity;

                        // The pose is blended starting from the lowest custom camera, with its
                        // alpha as the starting weight.
                        CameraStack[1].GetTransform(out first, out firstRot);

                        var first_alpha = CameraStack[1].Alpha;

                        // then we do a lerp for each camera in order
                        for (var i = 2; i < CameraStack.Count; i++)
                        {
                            var pos = Vector3.zero;
                            var rot = UnityEngine.Quaternion.identity;
                            CameraStack[i].GetTransform(out pos, out rot);
                            var next_alpha = CameraStack[i].Alpha;

                            // Each higher camera pulls the pose toward itself by its smoothed
                            // alpha: alpha 0.6 gives SmoothStep 0.648.
                            first = Vector3.Lerp(first, pos, Mathf.SmoothStep(0f, 1f, next_alpha));
                            firstRot = Quaternion.Slerp(firstRot, rot, Mathf.SmoothStep(0f, 1f, next_alpha));
                            first_alpha += next_alpha;
                        }

                        first_alpha = Mathf.Clamp01(first_alpha);
                        // With total custom weight 1.1 clamped to 1, scale is 0 and the base
                        // camera takes the blended pose fully.
                        scale = 1f - first_alpha;

                        stack_top.CameraObject.transform.position =
                            Vector3.Lerp(stack_top.CameraObject.transform.position, first,
                                Mathf.SmoothStep(0f, 1f, first_alpha));
                        stack_top.CameraObject.transform.rotation =
                            Quaternion.Slerp(stack_top.CameraObject.transform.rotation, firstRot,
                                Mathf.SmoothStep(0f, 1f, first_alpha));
                    }


                    if (Game.Instance)
                    {
                        var t = stack_top.CameraObject.transform;
                        // One unit ahead of the base camera; StopLooking and a LookAt with no
                        // target use it as the look point.
                        IdlePos = t.position + t.forward;

                        var should_act = true;
                        if (IdleWeight == 0f)
                        {
                            should_act = false;
                        }

                        // During a transition the idle weight is the idle clip's weight from
                        // whichever side of the transition holds it.
                        if (CameraStack[0].CameraAnimator.IsInTransition(0))
                        {
                            var clips = stack_top.CameraAnimator.GetCurrentAnimatorClipInfo(0);
                            var nextClips = stack_top.CameraAnimator.GetNextAnimatorClipInfo(0);
                            if (clips[0].clip && clips[0].clip.name == IdleAnimName)
                            {
                                IdleWeight = clips[0].weight;
                            }
                            else if (nextClips[0].clip && nextClips[0].clip.name == IdleAnimName)
                            {
                                IdleWeight = nextClips[0].weight;
                            }
                            else
                            {
                                IdleWeight = 0f;
                            }
                        }
                        else
                        {
                            var info = CameraStack[0].CameraAnimator.GetCurrentAnimatorStateInfo(0);
                            if (info.fullPathHash == IdleStateID)
                            {
                                IdleWeight = 1f;
                            }
                            else
                            {
                                IdleWeight = 0f;
                            }
                        }

                        // Custom cameras that cover the base camera fade the idle-only adjustments
                        // out.
                        IdleWeight *= scale;
                        if (IdleWeight == 0f)
                        {
                            should_act = false;
                        }

                        if (should_act)
                        {
                            if (AdjustCameraOrientation)
                            {
                                var py = t.rotation.eulerAngles.y;
                                var lookdir = CurrLookPos - t.position;
                                var lookrot = Quaternion.LookRotation(lookdir);
                                // ToEulerAngles works in radians, which is why the yaw is
                                // converted to degrees for LerpAngle and back.
                                var euler = t.rotation.ToEulerAngles();
                                var look = lookrot.ToEulerAngles();

                                // Moves part of the way toward the look yaw: at 0.2 and full idle
                                // weight, a yaw of 10° and a look yaw of 40° give 16°.
                                euler.y = Mathf.LerpAngle(euler.y * Mathf.Rad2Deg, look.y * Mathf.Rad2Deg,
                                    MaxAdjustTowardActivePlayer * IdleWeight) * Mathf.Deg2Rad;
                                t.rotation = UnityEngine.Quaternion.EulerAngles(euler);

                                var newy = t.rotation.eulerAngles.y;
                                var diff = Mathf.DeltaAngle(py, newy);

                                // Sideways slide equal to the yaw change in degrees times
                                // AngleToTranslation. The change is taken as the shortest signed
                                // angle, so it stays small when the yaw wraps past 0.
                                var pos = t.position + t.right * diff * AngleToTranslation;
                                t.position = pos;
                            }

                            var max_height = 0f;

                            // Takes the highest TextRoot attachment among active enemies; with
                            // none, the height stays 0.
                            foreach (var c in Game.Instance.GetEnemies(0))
                            {
                                if (c.Performer && c.Performer.gameObject.activeSelf)
                                {
                                    var tr = c.Performer.GetAttachment(AttachmentPoint.TextRoot);
                                    if (tr)
                                    {
                                        max_height = Mathf.Max(max_height, tr.position.y);
                                    }
                                }
                            }

                            // Maps the tallest enemy onto 0..1 between MinHeight and MaxHeight:
                            // with 2 and 4, a height of 3 gives 0.5.
                            var height_frac = Mathf.Clamp01((max_height - MinHeight) / (MaxHeight - MinHeight));
                            if (!AdjustForHeight)
                            {
                                height_frac = 0;
                            }

                            // Moves a deltaTime × speed share of the gap each frame, so the
                            // adjustment eases toward its target instead of jumping.
                            CamHeightAdjust = Mathf.Lerp(CamHeightAdjust, height_frac,
                                Time.deltaTime * CamHeightAdjustSpeed);

                            var pos2 = t.position;
                            // With CamHeightAdjust 0.5 and scale 1, the default offsets lower the
                            // camera by 0.5 and pitch it by -0.1 radians.
                            pos2.y += Mathf.Lerp(0f, MaxHeightOffset, CamHeightAdjust * scale);
                            t.position = pos2;
                            var rot = Mathf.Lerp(0f, MaxAngleOffset, CamHeightAdjust * scale);

                            // EulerAngles takes radians, so MaxAngleOffset is a pitch in radians
                            // applied on the camera's local X axis.
                            t.rotation *= UnityEngine.Quaternion.EulerAngles(rot, 0f, 0f);
                        }
                    }
                }

                // we need to only apply the noise from the top-most camera, else it all gets overwritten
                if (CameraShake > 0.0001f)
                {
                    if (NoiseShake)
                    {
                        // The 0.01 factor slows how fast the noise input advances; stronger shake
                        // moves it faster.
                        var freq = Mathf.Lerp(ShakeFreqMin, ShakeFreqMax, CameraShake) * 0.01f;

                        var angle = Mathf.Lerp(ShakeAngleMin, ShakeAngleMax, CameraShake) * Mathf.Deg2Rad;

                        var octaves = (int) Mathf.Ceil(Mathf.Lerp(0, ShakeOctaves, CameraShake));
                        octaves = ShakeOctaves;


                        Shaker += freq * Time.deltaTime;
                        // The two axes sample the same noise at offset inputs so that pitch and
                        // yaw wobble differently. The results are radians because EulerAngles
                        // takes radians.
                        var x = noise.FractalNoise1D(Shaker, octaves, 1.0f, CameraShake * angle * ShakeAngleXMul);
                        var y = noise.FractalNoise1D(Shaker + 10.2345f, octaves, 1.0f,
                            CameraShake * angle * ShakeAngleYMul);
                        var rot = UnityEngine.Quaternion.EulerAngles(x, y, 0f);

                        stack_top.CameraObject.transform.rotation *= rot;
                    }

                    if (PosShake)
                    {
                        // A vertical sine bob with a period of PosShakeTime seconds, scaled by the
                        // shake strength.
                        var sin = Mathf.Sin(Time.time * Mathf.PI * 2f / PosShakeTime);

                        stack_top.CameraObject.transform.position += new Vector3(0f,
                            CameraShake * PosShakeMaxY * sin, 0f);
                    }
                }
            }

            // Deactivated cameras, which includes pooled ones returned through DestroyCamera,
            // leave both lists here.
            CameraStack.RemoveAll(x => x.IsReadyToDelete() || !x.CameraObject.gameObject.activeSelf);
            PendingCameraStack.RemoveAll(x => !x.CameraObject.gameObject.activeSelf);
            if (stack_top != null && stack_top.CameraObject == this)
            {
                // The shake is used up once per frame by the base camera; callers must request it
                // again each frame to keep it going.
                CameraShake = 0f;
            }

            if (Game.Instance)
            {
                Game.Instance.UpdateTurnPointer();
            }
        }

        // Queued cameras join above the existing ones, so later cameras layer on top; the first
        // camera ever queued becomes the base.
        for (var i = 0; i < PendingCameraStack.Count; i++)
        {
            CameraStack.Add(PendingCameraStack[i]);
        }

        PendingCameraStack.Clear();


        if (b_BlendOutCustomCameras)
        {
            DoBlendOutCustomCameras();
        }
    }

    #endregion

    public void StopLooking()
    {
        // A null target makes LookAt fall back to IdlePos.
        LookAt((Transform) null, TimeToLookAtNeutral);
    }

    public void LookAt(Performer p, float time)
    {
        // Aims at the performer's projectile-target attachment rather than its root.
        LookAt(p.GetAttachment(AttachmentPoint.ProjectileTarget), time);
    }

    public void LookAt(Transform t, float time)
    {
        LookAtTarget = t;

        var new_look = IdlePos;

        if (LookAtTarget != null)
        {
            new_look = LookAtTarget.position;
        }

        // Starts from where the eased look point is right now, so retargeting mid-move causes no
        // jump.
        OldLookPos = CurrLookPos;
        NewLookPos = new_look;
        LookInterp = 0.0001f;
        StaticTime = 0;
        // Any running look tween is stopped first so that two tweens don't drive LookInterp at the
        // same time.
        iTween.StopByName(gameObject, "CameraMove");
        iTween.ValueTo(gameObject,
            iTween.Hash("name", "CameraMove", "from", 0.0f, "to", 1.0f, "time", time, "onupdatetarget", gameObject,
                "onupdate", "UpdateLookInterp"));
    }

    public bool IsMoving()
    {
        // Both ends are exclusive, so the camera counts as moving only while a tween is between 0
        // and 1.
        return LookInterp > 0 && LookInterp < 1f;
    }

    /// <summary>
    /// Called by iTween through the "onupdate" name, which is why it must keep this name and
    /// signature.
    /// </summary>
    void UpdateLookInterp(float f)
    {
        LookInterp = f;
    }
}
