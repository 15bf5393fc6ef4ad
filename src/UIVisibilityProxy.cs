/*
 * Shows a pooled prefab instance under this placeholder only while its rect lies horizontally near
 * the parent viewport. Each LateUpdate compares IsVisible with whether a child is active, then
 * either acquires an instance or returns it to the shared pool. Disabling defers that release to
 * end of frame.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Collections;

public abstract class UIVisibilityProxy<T> : MonoBehaviour where T : class
{
    bool destroyed;
    bool hideNextFrame;
    public GameObject prefab;
    /// <summary>
    /// Static, so shared by every proxy of the same T; each closed generic type has its own list.
    /// </summary>
    static List<GameObject> pool = new List<GameObject> ();
    RectTransform rectTransform;

    public RectTransform ParentRectTransform { get; set; }

    public Action ExecuteOnVisible { get; set; }

    public static void ClearPool ()
    {
        foreach (var go in UIVisibilityProxy<T>.pool) {
            GameObject.Destroy (go);
        }
        
        UIVisibilityProxy<T>.pool.Clear ();
    }

    void Acquire ()
    {
        GameObject go = null;

        // Destroyed objects compare equal to null in Unity, so this purges them.
        UIVisibilityProxy<T>.pool.RemoveAll (x => x == null);

        if (transform.childCount > 0) {
            go = transform.GetChild (0).gameObject;
        } else {
            if (pool.Count > 0) {
                go = pool [0];
                pool.RemoveAt (0);
            }
		
            if (go == null) {
                go = Instantiate (this.prefab);
            }
        }

        go.SetActive (true);

        if (go.transform.parent != this.transform) {
            go.transform.SetParent (this.transform, false);
        }
    }

    bool Visible {
        get {
            if (transform.childCount == 0) {
                return false;
            }
            GameObject go = transform.GetChild (0).gameObject;
            return go.activeInHierarchy;
        }
    }

    void Awake ()
    {
        this.rectTransform = this.GetComponent<RectTransform> ();
    }

    void OnVisibilityChanged (bool visible)
    {
        if (visible) {
            Acquire ();
            ExecuteOnVisible ();
        } else {
            if (transform.childCount > 0) {
                GameObject go = transform.GetChild (0).gameObject;
                go.SetActive (false);
                UIVisibilityProxy<T>.pool.Add (go);
                // Detaching drops childCount to zero, so Visible reads false and the next Acquire
                // draws from the pool.
                transform.GetChild (0).SetParent (null, false);
            }
        }
    }

    public T Content { get; set; }

    /// <summary>
    /// Clearing Content and setting destroyed first stops IsVisible and the deferred coroutine from
    /// reacquiring; the instance returns to the pool rather than dying with this object.
    /// </summary>
    public void Destroy ()
    {
        this.Content = null;
        this.destroyed = true;
        OnVisibilityChanged (false);
        GameObject.Destroy (gameObject);
    }

    void OnDisable ()
    {
        // Runs the coroutine on Session.Instance because this object may be inactive; OnEnable
        // clears hideNextFrame, so a quick re-enable cancels the release.
        if (!this.destroyed && Session.Instance != null) {
            this.hideNextFrame = true;
            Session.Instance.StartCoroutine (TurnOffNextFrame ());
        }
    }

    void OnEnable ()
    {
        hideNextFrame = false;
    }

    IEnumerator TurnOffNextFrame ()
    {
        yield return new WaitForEndOfFrame ();
        // this != null uses Unity's overloaded equality to catch a proxy destroyed during the
        // wait.
        if (this != null && this.gameObject != null && hideNextFrame && !destroyed) {
            hideNextFrame = false;
            OnVisibilityChanged (false);
        }
    }

    bool IsVisible ()
    {
        if (ParentRectTransform == null) {
            return false;
        }

        if (this.Content == null) {
            return false;
        }

        // Only x is tested, with a margin of this rect's width each side: parent 0..100, width 30
        // accepts -30..130, so 110..140 shows and 140..170 hides.
        Vector3[] corners = new Vector3[4];
        this.rectTransform.GetWorldCorners (corners);


        float thisMaxX = Mathf.Max (corners [0].x, corners [1].x, corners [2].x, corners [3].x);
        float thisMinX = Mathf.Min (corners [0].x, corners [1].x, corners [2].x, corners [3].x);

        float thisWidth = thisMaxX - thisMinX;

        ParentRectTransform.GetWorldCorners (corners);

        float parentMaxX = Mathf.Max (corners [0].x, corners [1].x, corners [2].x, corners [3].x);
        float parentMinX = Mathf.Min (corners [0].x, corners [1].x, corners [2].x, corners [3].x);

        return thisMaxX >= (parentMinX - thisWidth) && thisMinX <= (parentMaxX + thisWidth);
    }

    public void UpdateVisibility ()
    {
        if (this.Visible != IsVisible ()) {
            this.OnVisibilityChanged (!this.Visible);
        }
    }

    /// <summary>
    /// Runs after every Update, so positions changed this frame are measured.
    /// </summary>
    void LateUpdate ()
    {
        UpdateVisibility ();
    }
}
