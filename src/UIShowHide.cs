/*
 * Moves, scales and fades a UI element between a hidden pose and a showing pose, using iTween for
 * the timed transitions. Both poses are offsets from the anchored position recorded the first time
 * the RectTransform is fetched, scaled by the rect's current size. SetState snaps straight to a
 * pose. Show and Hide start tweens only from the matching resting state, and a separate timer
 * tween flips the state to Showing or Hidden when the transition ends. Initialise, normally run
 * from Start, applies InitialState once.
 */
using UnityEngine;
using UnityEngine.UI;

using AdvancedInspector;

public class UIShowHide : MonoBehaviour
{
    /// <summary>
    /// Appearing and Disappearing last only while tweens run. Show is accepted only from Hidden and
    /// Hide only from Showing, so a call made during a transition is ignored.
    /// </summary>
    public enum EState
    {
        Hidden          = 0,
        Appearing       = 1,
        Showing         = 2,
        Disappearing    = 3,
    }

    public EState                   InitialState;
    /// <summary>
    /// Starts as Hidden, the enum's zero value, until Initialise or SetState writes it.
    /// </summary>
    EState                          State;

    public bool                     usePosition;
    [Inspect("UsePosition")]
    public Vector3                  HiddenPosNormalized;
    [Inspect("UsePosition")]
    public Vector3                  ShowingPosNormalized;
    [Inspect("UsePosition")]
    public iTween.EaseType          HidePositionEaseType            = iTween.EaseType.easeInCubic;
    [Inspect("UsePosition")]
    public iTween.EaseType          ShowPositionEaseType            = iTween.EaseType.easeOutBack;
    
    public bool                     useScale;
    [Inspect("UseScale")]
    public Vector3                  HiddenScale;
    [Inspect("UseScale")]
    public Vector3                  ShowingScale;
    [Inspect("UseScale")]
    public iTween.EaseType          HideScaleEaseType               = iTween.EaseType.easeOutQuad;
    [Inspect("UseScale")]
    public iTween.EaseType          ShowScaleEaseType               = iTween.EaseType.easeOutQuad;

    public bool                     FadeWhenHidden;
    public float                    ShowDelay;
    public float                    TransitionTime;

    /// <summary>
    /// Rest position taken on the first access to rt, and every pose is computed from it. Moving
    /// the element before that first access therefore shifts both poses.
    /// </summary>
    Vector2                         AnchorPos;
    /// <summary>
    /// Optional. Without a CanvasGroup no alpha is written and the fade tweens are not started.
    /// </summary>
    CanvasGroup                     Fader;
    bool                            Initialised                     = false;

    RectTransform                   rt;

    /// <summary>
    /// Named by the Inspect attributes on the position and scale fields above.
    /// </summary>
    private bool UsePosition()
    {
        return usePosition;
    }

    private bool UseScale()
    {
        return useScale;
    }

    void Start () 
    {
        Initialise();
    }

    public void Initialise()
    {
        // Guard so that a manual call before Start and the later Start call apply InitialState
        // only once.
        if (Initialised) return;

        rt = transform as RectTransform;
        AnchorPos = rt.anchoredPosition;

        Fader = GetComponent<CanvasGroup>();
        SetState(InitialState);

        Initialised = true;
    }

    public EState GetState()
    {
        return State;
    }

    public void SetState(EState new_state)
    {
        // Fetches rt lazily so SetState works even before Initialise. The same guard repeats in
        // each public positioning method.
        if (rt == null)
        {
            rt = transform as RectTransform;
            AnchorPos = rt.anchoredPosition;
        }

        // Uses the rect size, matching the tweens below.
        float width = rt.rect.width;
        float height = rt.rect.height;

        Vector2 show_pos = AnchorPos + new Vector2( width * ShowingPosNormalized.x, height * ShowingPosNormalized.y);
        Vector2 hide_pos = AnchorPos + new Vector2( width * HiddenPosNormalized.x, height * HiddenPosNormalized.y);

        // Stops running tweens first, so an earlier transition cannot keep pushing position, scale
        // or fade, or complete later and overwrite the state set here.
        iTween.Stop(gameObject);

        switch (new_state)
        {
            case EState.Hidden:
                {
                    if (usePosition)
                    {
                        rt.anchoredPosition = hide_pos;
                    }
                    if (useScale)
                    {
                        transform.localScale = HiddenScale;
                    }
                    State = new_state;
                    UpdateFade(0);
                }
                break;

            case EState.Appearing:
                {
                    if (usePosition)
                    {
                        rt.anchoredPosition = hide_pos;
                    }
                    if (useScale)
                    {
                        transform.localScale = HiddenScale;
                    }
                    // Set to Hidden before calling Show, because Show only starts from Hidden and
                    // then moves the state on to Appearing.
                    State = EState.Hidden;
                    UpdateFade(0);
                    Show();
                }
                break;

            case EState.Showing:
                {
                    if (usePosition)
                    {
                        rt.anchoredPosition = show_pos;
                    }
                    if (useScale)
                    {
                        transform.localScale = ShowingScale;
                    }
                    State = new_state;
                    UpdateFade(1);
                }
                break;

            case EState.Disappearing:
                {
                    if (usePosition)
                    {
                        rt.anchoredPosition = show_pos;
                    }
                    if (useScale)
                    {
                        transform.localScale = ShowingScale;
                    }
                    // Hide, likewise, only starts from Showing.
                    State = EState.Showing;
                    UpdateFade(1);
                    Hide();
                }
                break;
        }
    }

    [Inspect]
    public void Show()
    {
        if (rt == null)
        {
            rt = transform as RectTransform;
            AnchorPos = rt.anchoredPosition;
        }

        Vector2 show_pos = AnchorPos + new Vector2(rt.rect.width * ShowingPosNormalized.x, rt.rect.height * ShowingPosNormalized.y);
        
        if (State == EState.Hidden)
        {
            State = EState.Appearing;
            
            // Timer tween that moves nothing visible, since Dummy ignores its value. It spans the
            // delay plus the transition, so OnShow sets Showing only after the delayed motion has
            // ended. For example, ShowDelay 0.5 and TransitionTime 0.3 give 0.8 seconds.
            iTween.ValueTo(gameObject, iTween.Hash("from", 0, "to", 1, "time", TransitionTime + ShowDelay, "onupdate", "Dummy", "oncomplete", "OnShow"));

            if (usePosition)
            {
                // Starts from the current position rather than from hide_pos, so the element still
                // ends at show_pos wherever it was left.
                iTween.ValueTo(gameObject, iTween.Hash( "from", rt.anchoredPosition, "to", show_pos, "easetype", ShowPositionEaseType, "time", TransitionTime, "delay", ShowDelay, "onupdate", "UpdatePos"));
            }

            if (useScale)
            {
                iTween.ScaleTo(gameObject, iTween.Hash("scale", ShowingScale, "easetype", ShowScaleEaseType, "time", TransitionTime, "delay", ShowDelay));
            }

            if (Fader)
            {
                // Goes through UpdateFade, so alpha only changes when FadeWhenHidden is set.
                iTween.ValueTo(gameObject, iTween.Hash("from", Fader.alpha, "to", 1f, "time", TransitionTime, "delay", ShowDelay, "onupdate", "UpdateFade"));
            }
        }
    }

    void OnShow()
    {
        State = EState.Showing;
    }

    [Inspect]
    public void Hide()
    {
        if (rt == null)
        {
            rt = transform as RectTransform;
            AnchorPos = rt.anchoredPosition;
        }

        Vector2 hide_pos = AnchorPos + new Vector2(rt.rect.width * HiddenPosNormalized.x, rt.rect.height * HiddenPosNormalized.y);
        
        if (State == EState.Showing)
        {
            State = EState.Disappearing;
            // The hide side has no delay, so this timer matches TransitionTime and OnHidden runs
            // when the motion ends.
            iTween.ValueTo(gameObject, iTween.Hash("from", 0, "to", 1, "time", TransitionTime, "onupdate", "Dummy", "oncomplete", "OnHidden"));

            if (usePosition)
            {
                iTween.ValueTo(gameObject, iTween.Hash( "from", rt.anchoredPosition, "to", hide_pos, "easetype", HidePositionEaseType, "time", TransitionTime, "onupdate", "UpdatePos"));
            }

            if (useScale)
            {
                iTween.ScaleTo(gameObject, iTween.Hash("scale", HiddenScale, "easetype", HideScaleEaseType, "time", TransitionTime));
            }

            if (Fader)
            {
                iTween.ValueTo(gameObject, iTween.Hash("from", Fader.alpha, "to", 0f, "time", TransitionTime, "onupdate", "UpdateFade"));
            }
        }
    }

    void OnHidden()
    {
        State = EState.Hidden;
    }

    void UpdatePos(Vector2 pos)
    {
        rt.anchoredPosition = pos;
    }

    void UpdateFade(float fade)
    {
        // SetState and the fade tweens both route alpha through here.
        if ((Fader != null) && FadeWhenHidden)
        {
            Fader.alpha = fade;
        }
    }

    /// <summary>
    /// Receives the timer tween's values. That tween exists only for its completion callback.
    /// </summary>
    void Dummy(float f)
    {

    }

    public void SetInHiddenPos()
    {
        if (rt == null)
        {
            rt = transform as RectTransform;
            AnchorPos = rt.anchoredPosition;
        }

        Vector2 hide_pos = AnchorPos + new Vector2(rt.rect.width * HiddenPosNormalized.x, rt.rect.height * HiddenPosNormalized.y);
        rt.anchoredPosition = hide_pos;
    }

    public void TweenToHiddenPos(float f)
    {            
        if (rt == null)
        {
            rt = transform as RectTransform;
            AnchorPos = rt.anchoredPosition;
        }

        Vector2 hide_pos = AnchorPos + new Vector2(rt.rect.width * HiddenPosNormalized.x, rt.rect.height * HiddenPosNormalized.y);
        // Frame-rate based easing, meant to be called once per frame. Each call covers the
        // fraction f × deltaTime of the remaining distance: f = 5 at 0.02 s per frame moves 10%
        // closer. A fraction of 1 or more snaps to hide_pos because Lerp clamps.
        rt.anchoredPosition = Vector3.Lerp(rt.anchoredPosition, hide_pos, f * Time.deltaTime);
    }

    public void SetInShowingPos()
    {
        if (rt == null)
        {
            rt = transform as RectTransform;
            AnchorPos = rt.anchoredPosition;
        }

        Vector2 show_pos = AnchorPos + new Vector2(rt.rect.width * ShowingPosNormalized.x, rt.rect.height * ShowingPosNormalized.y);
        rt.anchoredPosition = show_pos;
    }

    public void TweenToShowingPos(float f)
    {            
        if (rt == null)
        {
            rt = transform as RectTransform;
            AnchorPos = rt.anchoredPosition;
        }

        Vector2 show_pos = AnchorPos + new Vector2(rt.rect.width * ShowingPosNormalized.x, rt.rect.height * ShowingPosNormalized.y);
        // Same per-frame easing, toward show_pos.
        rt.anchoredPosition = Vector3.Lerp(rt.anchoredPosition, show_pos, f * Time.deltaTime);
    }
}
