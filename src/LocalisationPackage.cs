/*
 * Holds one language's settings, its tag-to-text table and its on-demand font and materials.
 * LoadResources is a coroutine that loads the font and every material through one shared loader.
 * It reports a failed download to the session's state machine. Font and Materials then hand out
 * the loaded references, and GetLocalisedText resolves tags through lookUp, falling back to the
 * tag itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LocalisationPackage : MonoBehaviour
{
    public string language;
    public string languageString;
    public string iTunesLocale;
    public string extraCharacters;
    public List<OnDemandMaterial> materials;
    public OnDemandTextMeshProFont font;

    /// <summary>
    /// Tag-to-localised-text table that GetLocalisedText searches.
    /// </summary>
    [HideInInspector]
    public SSDictionary lookUp;

    /// <summary>
    /// A closed, Serializable subclass of the generic inspector dictionary, giving lookUp a
    /// concrete type.
    /// </summary>
    [Serializable]
    public class SSDictionary : AdvancedInspector.UDictionary<string, string>
    {
    }

    public IEnumerator LoadResources()
    {
        // One loader gathers every material and the font, so a single HasLoaded flag covers all of
        // them.
        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

        materials.ForEach(x => loader.AddReference(x));
        loader.AddReference(font);

        loader.Load(Singleton<LocalisationManager>.Instance);

        // Polls the loader once per frame. If the loader already reports loaded right after Load,
        // the loop body never runs.
        while (!loader.HasLoaded)
        {
            // Update returning false means the load failed. Returning true means it is still going
            // or has just finished.
            if (loader.Update())
            {
                if (loader.HasLoaded)
                {
                    break;
                }
                else
                {
                    yield return new WaitForEndOfFrame();
                }
            }
            else
            {
                // On failure the session's state machine gets "DownloadFailed" and the coroutine
                // ends at once.
                Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                yield break;
            }
        }
    }

    public TMPro.TextMeshProFont Font
    {
        get
        {
            return font.GetReference();
        }
    }

    /// <summary>
    /// Builds a new list on each read, with one entry per on-demand material in the same order.
    /// </summary>
    public List<Material> Materials
    {
        get
        {
            List<Material> result = new List<Material>();

            materials.ForEach(x => result.Add(x.GetReference()));

            return result;
        }
    }

    /// <summary>
    /// A null or empty tag gives an empty string. An unknown tag comes back unchanged, so a missing
    /// entry for "FE_OK" shows the text "FE_OK".
    /// </summary>
    public string GetLocalisedText(string tag)
    {
        if ((tag == null) || (tag == string.Empty))
        {
            return string.Empty;
        }

        string localisedText = string.Empty;

        if (lookUp.TryGetValue(tag, out localisedText))
        {
            return localisedText;
        }
        else
        {
            return tag;
        }
    }
}
