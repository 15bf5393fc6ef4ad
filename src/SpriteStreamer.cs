/*
 * Loads an on-demand sprite into the Image on the same object and releases it when the object is
 * disabled or destroyed, tracking progress in a four-value state. Setting Sprite marks it Loading,
 * and the next Update starts the load on the Session object. The sprite is assigned at once if a
 * reference already exists, or after the load coroutine finishes otherwise. OnEnable and OnDisable
 * step the state so a quick disable and re-enable keeps the loaded sprite.
 */
using UnityEngine;
using System.Collections;
using UI = UnityEngine.UI;

public class SpriteStreamer : MonoBehaviour, IOnDemandDisplayStatus
{
    UI.Image image;
    OnDemandSprite sprite;
    enum LoadingState
    {
        Loading,
        Loaded,
        Unloading,
        Unloaded
    }
    LoadingState loadingState = LoadingState.Unloaded;

    public OnDemandSprite Sprite
    {
        get
        {
            return sprite;
        }
        set
        {
            // unload prev sprite before setting new
            if (sprite != value && sprite != null && loadingState == LoadingState.Loaded && !sprite.IsNull)
            {
                sprite.Unload(true);
            }

            // Any assignment restarts loading, including reassigning the same sprite.
            loadingState = LoadingState.Loading;
            sprite = value;
        }
    }

    void Awake()
    {
        image = GetComponent<UI.Image>();
    }

    public bool isReadyToDisplay
    {
        get
        {
            // True only once the Image actually shows the reference, so the deferred
            // LoadAndSetSprite path stays not-ready until its coroutine finishes.
            if (loadingState == LoadingState.Loaded && Sprite.GetReference () != null && image && image.sprite == Sprite.GetReference ())
            {
                return true;
            }
            return false;
        }
    }

    void OnEnable()
    {
        if (loadingState == LoadingState.Unloaded)
        {
            loadingState = LoadingState.Loading;
        }
        else if (loadingState == LoadingState.Unloading)
        {
            loadingState = LoadingState.Loaded;
        }
    }

    void OnDisable()
    {
        if (loadingState == LoadingState.Loading)
        {
            loadingState = LoadingState.Unloaded;
        }
        else if (loadingState == LoadingState.Loaded)
        {
            // Unloading waits until the end of the frame; an OnEnable in between switches the
            // state back to Loaded, and the coroutine then skips the unload.
            loadingState = LoadingState.Unloading;
            if (Session.Instance != null)
            {
                // Runs on Session because Unity cannot start a coroutine on a disabled object.
                Session.Instance.StartCoroutine(UnloadSpriteNextFrame());
            }
        }
    }

    void OnDestroy()
    {
        if (Sprite != null)
        {
            if (loadingState == LoadingState.Loaded || loadingState == LoadingState.Unloading)
            {
                Sprite.Unload(true);
            }
            loadingState = LoadingState.Unloaded;
        }
    }

    IEnumerator UnloadSpriteNextFrame()
    {
        yield return new WaitForEndOfFrame();
        if (Sprite != null && loadingState == LoadingState.Unloading)
        {
            Sprite.Unload(true);
            loadingState = LoadingState.Unloaded;
        }
    }

    IEnumerator LoadAndSetSprite(IEnumerator load_coroutine)
    {
        yield return load_coroutine;
        // this != null uses Unity's overload to skip a component destroyed during the load.
        if (Sprite.GetReference() != null && this != null)
        {
            if (image == null)
            {
                image = GetComponent<UI.Image>();
            }
            if (image != null)
            {
                image.sprite = Sprite.GetReference();
            }
        }
    }

    void Update()
    {
        if (Sprite != null && loadingState == LoadingState.Loading)
        {
            var load_coroutine = Sprite.Load(Session.Instance);

            if (Sprite.GetReference() != null)
            {
                Session.Instance.StartCoroutine(load_coroutine);
                if (image == null)
                {
                    image = GetComponent<UI.Image>();
                }
                if (image != null)
                {
                    image.sprite = Sprite.GetReference();
                }
            }
            else
            {
                Session.Instance.StartCoroutine(LoadAndSetSprite(load_coroutine));
            }

            // Marked Loaded right away, even while the deferred assignment is still pending.
            loadingState = LoadingState.Loaded;
        }
    }
}
