/*
 * Drives a clickable location on the world map. GetLockState, supplied by a subclass, decides
 * whether the location is locked. When the location starts out locked, SetLocked switches off its
 * effects and swaps its mesh materials for desaturated copies, remembering what it changed in
 * LockedGameObjects and CachedMaterials. Update polls the lock state and, once progress events
 * allow, schedules UpdateLockAppearance, which calls SetUnlocked to restore the cached state. The
 * UI setter positions and styles the location's label, and a mouse release passes through several
 * gates before reaching the subclass's OnClick. MapLocation supplies the lock state from FrontEnd
 * and onboarding, forwards taps to FrontEnd and toggles per-location alert badges.
 */
using AdvancedInspector;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public abstract class LocationBase : MonoBehaviour
{
    /// <summary>
    /// Objects that SetLocked deactivated; SetUnlocked reactivates them and then empties the list.
    /// </summary>
    private List<GameObject> LockedGameObjects;
    /// <summary>
    /// Each desaturated renderer's material list from before locking, which SetUnlocked puts back.
    /// </summary>
    private Dictionary<MeshRenderer, List<Material>> CachedMaterials;

    /// <summary>
    /// Any value other than Unlocked counts as locked. OnboardingLocked keeps the 3D model's
    /// materials, animators and lights untouched.
    /// </summary>
    protected enum ELockState
    {
        Unlocked,
        Locked,
        OnboardingLocked,
        LockedNextToUnlock
    }

    /// <summary>
    /// Last lock state applied. Update and UpdateLockAppearance compare it with GetLockState to
    /// spot changes.
    /// </summary>
    protected ELockState LockState;

    protected abstract ELockState GetLockState();

    /// <summary>
    /// Found on this object or a parent. Sets the animation state and the scale that the UI and the
    /// alert follow.
    /// </summary>
    private Animator Animator;

    public GameObject AlertPosition;
    protected GameObject AlertUI;

    protected GameObject _UI;

    /// <summary>
    /// Builds the caches before SetLocked fills them. The lock state is read once here, and later
    /// changes are picked up through Update.
    /// </summary>
    public virtual void Awake()
    {
        Animator = GetComponentInParent<Animator>();

        LockedGameObjects = new List<GameObject>();
        CachedMaterials = new Dictionary<MeshRenderer, List<Material>>();

        LockState = GetLockState();

        if (LockState != ELockState.Unlocked)
        {
            SetLocked(this.gameObject, ref LockedGameObjects, ref CachedMaterials);
        }
    }

    /// <summary>
    /// Assigning a UI moves it into place and styles it from the current LockState, so LockState
    /// must already be set, as Awake does.
    /// </summary>
    public GameObject UI
    {
        get { return _UI; }
        set
        {
            _UI = value;

            // Looks among this object's siblings for one named LocationCanvas. If several match,
            // the last one decides the position.
            foreach (Transform child in transform.parent)
            {
                if (child.gameObject.name == "LocationCanvas")
                {
                    Vector3 pos = child.position;
                    _UI.transform.position = pos;
                }
            }

            CampaignMapLocationLabel campaign_map_location_label = _UI.GetComponent<CampaignMapLocationLabel>();

            // A campaign label takes the localised name and an unlocked flag and handles its own
            // look. Any other UI gets its text, tag, desaturation and Lock images set here.
            if (campaign_map_location_label != null)
            {
                campaign_map_location_label.Init(GetTextTag().Localise(), LockState == ELockState.Unlocked);
            }
            else
            {
                TMPro.TextMeshProUGUI text = _UI.GetComponentInChildren<TMPro.TextMeshProUGUI>();

                if (text != null)
                {
                    text.text = GetTextTag().Localise();
                }

                TextTag textTag = _UI.GetComponentInChildren<TextTag>();
                if (textTag != null)
                {
                    textTag.Tag = GetTextTag();
                }

                // Unlocked clears desaturation and hides every Lock image, inactive ones included.
                // A locked state sets full desaturation and shows them. A UIDesaturate is added if
                // the UI has none.
                if (LockState == ELockState.Unlocked)
                {
                    UIDesaturate desaturation = _UI.GetComponent<UIDesaturate>();

                    if (desaturation != null)
                    {
                        desaturation.SetDesaturation(0f);
                    }
                    else
                    {
                        desaturation = _UI.AddComponent<UIDesaturate>();
                        desaturation.SetDesaturation(0f);
                    }

                    Image[] images = _UI.GetComponentsInChildren<Image>(true);
                    foreach (Image image in images)
                    {
                        if (image.gameObject.name == "Lock")
                        {
                            image.gameObject.SetActive(false);
                        }
                    }
                }
                else
                {
                    UIDesaturate desaturation = _UI.GetComponent<UIDesaturate>();

                    if (desaturation != null)
                    {
                        desaturation.SetDesaturation(1f);
                    }
                    else
                    {
                        desaturation = _UI.AddComponent<UIDesaturate>();
                        desaturation.SetDesaturation(1f);
                    }

                    Image[] images = _UI.GetComponentsInChildren<Image>(true);
                    foreach (Image image in images)
                    {
                        if (image.gameObject.name == "Lock")
                        {
                            image.gameObject.SetActive(true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when AlertPosition is unset, leaving AlertUI null, so the alert code in Update
    /// and in MapLocation.Update skips it.
    /// </summary>
    public void CreateLocationAlert(Canvas canvas, GameObject prefab)
    {
        if (AlertPosition)
        {
            AlertUI = Instantiate(prefab);
            // Keeps the world position when reparenting onto the canvas, then moves the alert onto
            // AlertPosition in world space.
            AlertUI.transform.SetParent(canvas.transform, true);

            AlertUI.transform.position = AlertPosition.transform.position;
        }
    }

    protected abstract string GetTextTag();

    [Inspect]
    public void UpdateLockAppearance()
    {
        if(LockState != GetLockState())
        {
            LockState = GetLockState();

            if(LockState == ELockState.Unlocked)
            {
                SetUnlocked(this.gameObject, ref LockedGameObjects, ref CachedMaterials);
            }
        }
    }

    /// <summary>
    /// Undoes SetLocked using the lists it filled. The lists are passed by ref, but the instance
    /// fields are what Awake and UpdateLockAppearance pass in.
    /// </summary>
    protected void SetUnlocked(GameObject location_object, ref List<GameObject> locked_objects, ref Dictionary<MeshRenderer, List<Material>> cached_materials)
    {
        foreach (GameObject game_object in locked_objects)
        {
            game_object.SetActive(true);
        }

        // With no UI assigned, only the 3D objects and materials are restored.
        if (_UI)
        {
            UIDesaturate desaturation;
            desaturation = _UI.GetComponent<UIDesaturate>();
            if (desaturation != null)
            {
                desaturation.SetDesaturation(0f);
            }

            CampaignMapLocationLabel campaign_map_location_label = _UI.GetComponent<CampaignMapLocationLabel>();
            // The label branch, stars included, only runs for a DungeonSequenceLocation that has a
            // campaign label. Any other UI just has its Lock images hidden.
            DungeonSequenceLocation dungeon_sequence_location = this as DungeonSequenceLocation;
            if (campaign_map_location_label != null && dungeon_sequence_location != null)
            {
                campaign_map_location_label.SetLocked(false);

                if (Singleton<DungeonManager>.Instance && dungeon_sequence_location.dungeonSequence)
                {
                    int playerStars = 0;
                    // Returns the player's stars and gives the possible stars through the ref
                    // parameter (the two names below are the other way round).
                    int maxStars = Singleton<DungeonManager>.Instance.GetDungeonSequenceStars(dungeon_sequence_location.dungeonSequence, ref playerStars);

                    campaign_map_location_label.SetStars(maxStars, playerStars);

                    // For a stepClose sequence, the stars are first set and then hidden.
                    if (dungeon_sequence_location.dungeonSequence.stepClose)
                    {
                        campaign_map_location_label.HideStars();
                    }
                }
            }
            else
            {
                Image[] images = _UI.GetComponentsInChildren<Image>(true);
                foreach (Image image in images)
                {
                    if (image.gameObject.name == "Lock")
                    {
                        image.gameObject.SetActive(false);
                    }
                }
            }
        }

        // Puts back the material arrays saved before locking, replacing the desaturated copies.
        foreach (MeshRenderer mesh in cached_materials.Keys)
        {
            mesh.materials = cached_materials[mesh].ToArray();
        }

        // Clearing both caches means a second call has nothing left to reactivate or restore.
        locked_objects.Clear();
        cached_materials.Clear();
    }

    /// <summary>
    /// Hides effects, greys out meshes and marks the UI as locked, recording everything it changes
    /// so SetUnlocked can reverse it.
    /// </summary>
    protected void SetLocked(GameObject location_object, ref List<GameObject> locked_objects, ref Dictionary<MeshRenderer, List<Material>> cached_materials)
    {
        // Particle effects are switched off for every locked state, onboarding included. Only
        // active ones are found.
        var particleSystems = location_object.GetComponentsInChildren<ParticleSystem>();
        foreach (var ps in particleSystems)
        {
            locked_objects.Add(ps.gameObject);
            ps.gameObject.SetActive(false);
        }
        // The same grey tint is applied to the desaturated meshes and to the UI.
        var disabledDesat = new Color(0.75f, 0.75f, 0.75f, 1f);
        // Dont show full unlocked animations when locked by onboarding
        if (LockState != ELockState.OnboardingLocked)
        {
            MeshRenderer[] meshes = location_object.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer mesh in meshes)
            {
                // Renderers whose names contain SHADOW or MAP_PATH, in any letter case, keep their
                // materials.
                if (!mesh.name.ToUpper().Contains("SHADOW") && !mesh.name.ToUpper().Contains("MAP_PATH"))
                {
                    Material[] materials = mesh.materials;
                    // Dictionary.Add throws if a renderer is already cached, so SetLocked must not
                    // run again before SetUnlocked clears the cache.
                    cached_materials.Add(mesh, materials.ToList());

                    for (int i = 0; i < materials.Length; i++)
                    {
                        // Each material is copied before its shader changes, so the array saved in
                        // the cache keeps the original materials while the renderer gets the
                        // greyed copies.
                        Material instanced_material = Instantiate(materials[i]);
                        instanced_material.shader = Globals.DiffuseDesaturationMaterial.shader;
                        instanced_material.SetColor("_Color", disabledDesat);

                        materials[i] = instanced_material;
                    }

                    mesh.materials = materials;
                }
            }

            // Animators and lights are only looked up on active objects, since no include-inactive
            // flag is passed.
            Animator[] animators = location_object.GetComponentsInChildren<Animator>();
            foreach (Animator animator in animators)
            {
                locked_objects.Add(animator.gameObject);
                animator.gameObject.SetActive(false);
            }

            Light[] lights = location_object.GetComponentsInChildren<Light>();
            foreach (Light light in lights)
            {
                locked_objects.Add(light.gameObject);
                light.gameObject.SetActive(false);
            }
        }

        // Skipped while _UI is unset. The UI setter styles the label from LockState when it is
        // assigned.
        if (_UI)
        {
            UIDesaturate desaturation = _UI.AddComponent<UIDesaturate>();
            desaturation.DesaturatedTint = disabledDesat;
            desaturation.SetDesaturation(1f);

            Image[] images = _UI.GetComponentsInChildren<Image>(true);
            foreach (Image image in images)
            {
                if (image.gameObject.name == "Lock")
                {
                    image.gameObject.SetActive(true);
                }
            }
        }
    }

    /// <summary>
    /// Tints every material of the same renderers SetLocked selects. Used to darken an unlocked
    /// location while it is pressed and to reset it to white on release.
    /// </summary>
    private void SetColor(Color c)
    {
        MeshRenderer[] meshes = this.gameObject.GetComponentsInChildren<MeshRenderer>(true);
        foreach (MeshRenderer mesh in meshes)
        {
            if (!mesh.name.ToUpper().Contains("SHADOW") && !mesh.name.ToUpper().Contains("MAP_PATH"))
            {
                for (int i = 0; i < mesh.materials.Length; i++)
                {
                    mesh.materials[i].SetColor("_Color", c);
                }
            }
        }
    }

    /// <summary>
    /// Unity calls OnMouseDown and OnMouseUp for clicks on this object's collider. The press tint
    /// is only applied to unlocked locations.
    /// </summary>
    void OnMouseDown()
    {
        if (GetLockState() == ELockState.Unlocked)
        {
            SetColor(new Color(0.75f, 0.75f, 0.75f, 1.0f));
        }
    }

    void OnMouseUp()
    {
        if (GetLockState() == ELockState.Unlocked)
        {
            SetColor(Color.white);
        }

        // Without an EventSystem, a release never reaches OnClick.
        if (EventSystem.current)
        {
            // A touch over the GUI, an unfinished InteractWithMap onboarding step, or a camera
            // that is zooming or blocking selection each cancels the click before the sound plays.
            if ((EventSystem.current != null) && (Input.touchCount > 0) && (TouchCamera.IsTouchOverGUI(0)))
            {
                return;
            }

            if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("InteractWithMap"))
            {
                return;
            }

            if (Singleton<WorldMap>.Instance && Singleton<WorldMap>.Instance.TouchCamera)
            {
                if (Singleton<WorldMap>.Instance.TouchCamera.Zooming || Singleton<WorldMap>.Instance.TouchCamera.PreventSelection)
                {
                    return;
                }
            }

            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);

            // Called with its default zoom_in of true.
            OnClick();
        }
    }

    public abstract void OnClick(bool zoom_in = true);

    /// <summary>
    /// Fires the Select trigger on the parent animator and eases the camera to the named override.
    /// Nothing happens without a touch camera.
    /// </summary>
    protected void ZoomIn(string cam_override)
    {
        if (Singleton<WorldMap>.Instance.TouchCamera)
        {
            GetComponentInParent<Animator>().SetTrigger("Select");
            Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride(cam_override, this.gameObject, iTween.EaseType.easeOutCubic);
        }
    }

    public abstract void ZoomIn();

    protected void ZoomOut(string cam_override)
    {
        if (Singleton<WorldMap>.Instance.TouchCamera)
        {
            GetComponentInParent<Animator>().SetTrigger("Unselect");
            Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride(cam_override, this.gameObject, iTween.EaseType.easeOutCubic);
        }
    }

    /// <summary>
    /// The zoom-in override position is set for this object before the zoom-out override is
    /// applied.
    /// </summary>
    protected void ZoomOut(string cam_override_out, string cam_override_in)
    {
        if (Singleton<WorldMap>.Instance.TouchCamera)
        {
            GetComponentInParent<Animator>().SetTrigger("Unselect");
            Singleton<WorldMap>.Instance.TouchCamera.SetOverridePosition(cam_override_in, this.gameObject);
            Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride(cam_override_out, this.gameObject, iTween.EaseType.easeOutCubic);
        }
    }

    public abstract void ZoomOut(bool force_in = false);
    /// <summary>
    /// False while a progress event is showing, which holds back the unlock reveal until it ends.
    /// </summary>
    public bool CanShowUnlock()
    {
        if (Singleton<ProgressEvents>.Instance.IsShowing())
            return false;

        return true;
    }

    public virtual void Update()
    {
        if(LockState != GetLockState() && CanShowUnlock())
        {
            // Invoke calls the method by name after 0.25 seconds. This runs every frame until the
            // state catches up, so several calls can be queued; each one compares the states
            // again, so once the state is recorded the rest change nothing.
            Invoke("UpdateLockAppearance", 0.25f);
        }

        if (_UI && Animator)
        {
            // The UI follows the animator's x and y scale at one hundredth, with z fixed at 0.01.
            // For example, an animator scaled to 0.5 gives the UI a scale of 0.005.
            _UI.transform.localScale = new Vector3(0.01f * Animator.transform.localScale.x, 0.01f * Animator.transform.localScale.y, 0.01f);
        }

        if (AlertUI && Animator)
        {
            AlertUI.transform.localScale = new Vector3(0.01f * Animator.transform.localScale.x, 0.01f * Animator.transform.localScale.y, 0.01f);
        }
    }

    /// <summary>
    /// Plays the state on layer 0. "Hidden" also stops and clears the particles and hides the path,
    /// and "Showing" shows the path with an argument of 0.
    /// </summary>
    public virtual void SetAnimState(string state)
    {
        if (Animator)
        {
            Animator.Play(state, 0);

            if (state == "Hidden")
            {
                var particleSystems = Animator.GetComponentsInChildren<ParticleSystem>();
                foreach (var ps in particleSystems)
                {
                    ps.Stop();
                    ps.Clear();
                }

                var pathLocation = this as IPathedLocation;
                if(pathLocation != null)
                {
                    pathLocation.HidePath();
                }
            }
            else if (state == "Showing")
            {
                var pathLocation = this as IPathedLocation;
                if (pathLocation != null)
                {
                    pathLocation.ShowPath(0f);
                }
            }
        }
    }

    /// <summary>
    /// Forwards the trigger to the animator and keeps particles and path in step with appearing and
    /// disappearing.
    /// </summary>
    public virtual void SetTrigger(string trigger)
    {
        if (Animator)
        {
            if (trigger == "Disappear")
            {
                // The animator trigger is named "Dissapear", so "Disappear" is mapped to that
                // name.
                Animator.SetTrigger("Dissapear");
            }
            else
            {
                Animator.SetTrigger(trigger);
            }

            if (trigger == "Appear")
            {
                // Animator triggers stay set until consumed, so clearing the opposite trigger
                // keeps a pending disappear from firing after an appear.
                Animator.ResetTrigger("Dissapear");

                var particleSystems = Animator.GetComponentsInChildren<ParticleSystem>();
                foreach (var ps in particleSystems)
                {
                    ps.Play();
                }
            }
            else if (trigger == "Disappear" || trigger == "Disappear")
            {
                Animator.ResetTrigger("Appear");

                var particleSystems = Animator.GetComponentsInChildren<ParticleSystem>();
                foreach (var ps in particleSystems)
                {
                    ps.Stop();
                    ps.Clear();
                }

                var pathLocation = this as IPathedLocation;
                if (pathLocation != null)
                {
                    pathLocation.HidePath();
                }
            }
        }
    }
}

public class MapLocation : LocationBase
{
    public FrontEnd.MapLocation location;
    public string LocationTag;

    protected override string GetTextTag()
    {
        return LocationTag;
    }

    /// <summary>
    /// Unavailability takes precedence: a location that is both unavailable and onboarding-locked
    /// reports Locked.
    /// </summary>
    protected override ELockState GetLockState()
    {
        if (!FrontEnd.IsLocationAvailable(location))
        {
            return ELockState.Locked;
        }
        else if(Singleton<Onboarding.OnboardingManager>.Instance.IsMapLocationLocked(location))
        {
            return ELockState.OnboardingLocked;
        }

        return ELockState.Unlocked;
    }

    /// <summary>
    /// An onboarding-locked location shows a one-button message instead. A plain Locked location
    /// still reaches FrontEnd, which receives the location enum as an int.
    /// </summary>
    public override void OnClick(bool zoom_in = true)
    {
        if (LockState == ELockState.OnboardingLocked)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("ONBOARDING_BUILDING_LOCKED".Localise(),
                                                          true,
                                                          new List<MessageBox.ButtonData>
                                                              {
                                                                  new MessageBox.ButtonData("FE_OK".Localise(),
                                                                                            MessageBox.ButtonData.ButtonType.Generic)
                                                              });
            return;
        }
        if (Singleton<FrontEnd>.Instance)
        {
            Singleton<FrontEnd>.Instance.OnLocationTapped((int)location);
        }
    }

    /// <summary>
    /// Takes the same path as OnClick but is not reached through OnMouseUp, so the touch,
    /// onboarding and camera gates there do not apply.
    /// </summary>
    public void OnClickFromCode(bool zoom_in = true)
    {
        if (LockState == ELockState.OnboardingLocked)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("ONBOARDING_BUILDING_LOCKED".Localise(),
                                                          true,
                                                          new List<MessageBox.ButtonData>
                                                              {
                                                                  new MessageBox.ButtonData("FE_OK".Localise(),
                                                                                            MessageBox.ButtonData.ButtonType.Generic)
                                                              });
            return;
        }
        if (Singleton<FrontEnd>.Instance)
        {
            Singleton<FrontEnd>.Instance.OnLocationTapped((int)location);
        }
    }


    /// <summary>
    /// Recomputes this location's alert badge every frame after the base lock and scale handling.
    /// Locations with no matching case leave their alert untouched.
    /// </summary>
    public override void Update()
    {
        base.Update();

        switch (location)
        {
            // Most cases first hide the alert and show it again only when no progress event is
            // showing and their condition holds. Tavern sets the value in one step.
            case FrontEnd.MapLocation.Guild:
                if (AlertUI)
                {
                    AlertUI.SetActive(false);
                    if (!Singleton<ProgressEvents>.Instance.IsShowing() && Singleton<GuildController>.Instance && Singleton<GuildController>.Instance.IsUnlocked() && Singleton<GuildController>.Instance.ShouldShowMapAlert())
                    {
                        AlertUI.SetActive(true);
                    }
                }
                break;
            case FrontEnd.MapLocation.KingsArena:
                if(AlertUI)
                {
                    AlertUI.SetActive(false);
                    if(!Singleton<ProgressEvents>.Instance.IsShowing() && Singleton<Pit>.Instance && Singleton<Pit>.Instance.IsUnlocked() && Singleton<Pit>.Instance.CurrentEvent)
                    {
                        // Shown when an event is running and the player has not joined it, or has
                        // joined a different one.
                        if (Singleton<Pit>.Instance.PlayerEvent == null
                            || (Singleton<Pit>.Instance.CurrentEvent.Id != Singleton<Pit>.Instance.PlayerEvent.Id))
                        {
                            AlertUI.SetActive(true);
                        }
                    }
                }
                break;
            case FrontEnd.MapLocation.Tavern:
                if(AlertUI)
                {
                    bool hasNewHero = false;
                    // The fame requirement list is indexed by the number of heroes already owned.
                    // For example, with 3 owned and entries for 5, the entry at index 3 gives the
                    // fame needed for the next hire, and a fame level at or above it means a new
                    // hero is available. The Count check stops the lookup once every entry is
                    // used.
                    if(!Singleton<ProgressEvents>.Instance.IsShowing() && Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count &&
                        Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] <= Singleton<Session>.Instance.Player.FameLevel)
                    {
                        hasNewHero = true;
                    }

                    bool canStartBounty = false;
                    if(!Singleton<ProgressEvents>.Instance.IsShowing() && Singleton<BountyManager>.Instance.ShouldShowAlert())
                    {
                        canStartBounty = true;
                    }

                    // The Tavern badge also stays hidden while the world map's Tavern is set.
                    AlertUI.SetActive((hasNewHero || canStartBounty) && !Singleton<WorldMap>.Instance.Tavern);
                }
                break;
            case FrontEnd.MapLocation.HeroHire:
                if(AlertUI)
                {
                    AlertUI.SetActive(false);
                    if(!Singleton<ProgressEvents>.Instance.IsShowing() && Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count &&
                        Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] <= Singleton<Session>.Instance.Player.FameLevel )
                    {
                        AlertUI.SetActive(true);
                    }
                }
                break;
            case FrontEnd.MapLocation.Bounty:
                if(AlertUI)
                {
                    AlertUI.SetActive(false);

                    if(!Singleton<ProgressEvents>.Instance.IsShowing() && Singleton<BountyManager>.Instance.ShouldShowAlert())
                    {
                        AlertUI.SetActive(true);
                    }
                }
                break;
        }
    }

    public override void ZoomIn()
    {
        ZoomIn("MapZoomIn");
    }
    public override void ZoomOut(bool force_in = false)
    {
        // Uses the dungeon zoom-out while the campaign or tavern view is set on the world map, and
        // the map zoom-out otherwise. force_in also places the camera's zoom-in position first.
        string override_out = (Singleton<WorldMap>.Instance.Campaign || Singleton<WorldMap>.Instance.Tavern) ? "DungeonZoomOut" : "MapZoomOut";
        if (force_in)
        {
            ZoomOut(override_out, "MapZoomIn");
        }
        else
        {
            ZoomOut(override_out);
        }
    }
}
