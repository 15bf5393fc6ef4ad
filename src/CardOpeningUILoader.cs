/*
 * Loads the UI and background prefabs one after the other in a coroutine, instantiates both, gives
 * the background to the UI's CardOpeningUI, then passes that component to the caller's callback.
 * Unloading destroys both instances, releases both prefabs and waits until unused assets are
 * freed.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Loads and maintains the lifetime of an instance of the Card Opening UI
/// </summary>
public class CardOpeningUILoader : Singleton<CardOpeningUILoader> {
    public OnDemandGameObject ui;
    public OnDemandGameObject background;
    public Transform backgroundCanvas;

    /// <summary>
    /// Set by DoLoad and cleared by DoUnload, so a later Unload destroys only the last loaded
    /// copies.
    /// </summary>
    GameObject uiInstance;
    GameObject backgroundInstance;

    public void Load(System.Action<CardOpeningUI> action) {
        StartCoroutine(DoLoad(action));
    }

    IEnumerator DoLoad(System.Action<CardOpeningUI> action) {
        yield return StartCoroutine(ui.Load(this));
        yield return StartCoroutine(background.Load(this));
        uiInstance = GameObject.Instantiate(ui.GetReference());
        backgroundInstance = GameObject.Instantiate(background.GetReference());
        backgroundInstance.transform.SetParent(backgroundCanvas, false);
        uiInstance.GetComponent<CardOpeningUI>().Background = backgroundInstance;
        uiInstance.transform.SetParent(transform, false);
        // Waiting one frame means the callback receives a UI already parented and rendered once.
        yield return new WaitForEndOfFrame();
        action(uiInstance.GetComponent<CardOpeningUI>());
    }

    public void Unload() {
        StartCoroutine(DoUnload());
    }

    IEnumerator DoUnload() {
        Destroy(uiInstance);
        uiInstance = null;
        Destroy(backgroundInstance);
        backgroundInstance = null;
        ui.Unload(true);
        background.Unload(true);
        yield return new WaitForEndOfFrame();
        // This runs after the instances are destroyed and the prefabs released, so their assets
        // can count as unused.
        AsyncOperation async = Resources.UnloadUnusedAssets();
        while (!async.isDone) {
            yield return null;
        }
    }
}
