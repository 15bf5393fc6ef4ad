/*
 * Slides a content panel in from off-screen, holds it for DisplayTime, slides it out and hides it.
 * The states run Inactive, then PoppingIn (PopIn), Displaying (FinishPopIn), PoppingOut
 * (UpdateToast once the timer runs out) and Finished (FinishPopOut). iTween reaches
 * UpdatePosition, FinishPopIn and FinishPopOut by name through the Hash strings, so renaming any
 * of them breaks the animation.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToastNotificationBase : MonoBehaviour
{
    protected enum State
    {
        Inactive,
        PoppingIn,
        Displaying,
        PoppingOut,
        Finished
    }

    public RectTransform Content;

    /// <summary>
    /// Static, so every toast shares one display duration.
    /// </summary>
    public static float DisplayTime = 2f;

    protected float RemainingDisplayTime;

    public bool PopFromRight;

    protected State CurrentState;

    protected float PopInTime = 0.3f;

    protected float PopOutTime = 0.3f;

    /// <summary>
    /// Counts down only while Displaying. It has no Update of its own, so the owner must call it
    /// each frame.
    /// </summary>
    public void UpdateToast()
    {
        State currentState = CurrentState;
        if (currentState != State.Displaying)
        {
            return;
        }
        RemainingDisplayTime -= Time.deltaTime;
        if (RemainingDisplayTime < 0f)
        {
            PopOut();
        }
    }

    public bool IsActive()
    {
        return CurrentState != State.Inactive;
    }

    /// <summary>
    /// False once the toast has begun leaving, which makes new updates create a fresh toast.
    /// </summary>
    public bool CanBeAmmended()
    {
        return CurrentState != State.PoppingOut && CurrentState != State.Finished;
    }

    public bool IsFinished()
    {
        return CurrentState == State.Finished;
    }

    public void InitialisePos()
    {
        Content.localPosition = new Vector3(GetXOffscreen(), 0f, 0f);
    }

    /// <summary>
    /// From the right it parks 50 units past the pivot. From the left it moves a full width plus 50
    /// the other way; for example, width 300 gives -350 against an on-screen 0.
    /// </summary>
    private float GetXOffscreen()
    {
        if (PopFromRight)
        {
            return 50f;
        }
        return 0f - (Content.rect.width + 50f);
    }

    private float GetXOnscreen()
    {
        if (PopFromRight)
        {
            return 0f - Content.rect.width;
        }
        return 0f;
    }

    public void PopIn()
    {
        CurrentState = State.PoppingIn;
        Content.localPosition = new Vector3(GetXOffscreen(), 0f, 0f);
        iTween.ValueTo(base.gameObject, iTween.Hash("from", Content.localPosition, "to", new Vector3(GetXOnscreen(), 0f, 0f), "time", PopInTime, "onupdate", "UpdatePosition", "oncomplete", "FinishPopIn", "easetype", iTween.EaseType.easeOutBack));
        // The timer is set here but only starts ticking after the pop-in finishes.
        RemainingDisplayTime = DisplayTime;
    }

    protected void PopOut()
    {
        CurrentState = State.PoppingOut;
        iTween.ValueTo(base.gameObject, iTween.Hash("from", Content.localPosition, "to", new Vector3(GetXOffscreen(), 0f, 0f), "time", PopOutTime, "onupdate", "UpdatePosition", "oncomplete", "FinishPopOut", "easetype", iTween.EaseType.easeInQuad));
    }

    public void UpdatePosition(Vector3 pos)
    {
        Content.localPosition = pos;
    }

    public void FinishPopIn()
    {
        CurrentState = State.Displaying;
    }

    public void FinishPopOut()
    {
        // Hides the content; the owner destroys the object once IsFinished is true.
        Content.gameObject.SetActive(false);
        CurrentState = State.Finished;
    }

    public virtual bool IsValidToDisplay()
    {
        return true;
    }
}
