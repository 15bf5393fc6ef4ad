/*
 * Extension methods that localise text through LocalisationManager and return the input unchanged
 * when no manager exists.
 */
using UnityEngine;
using UnityEngine.UI;

public static class StringExtension
{
    public static string Localise (this string str, string tag) {
        // The receiver string is ignored; only tag is localised.
        return Localise (tag);
    }

    public static string Localise (this string str) {
        if (LocalisationManager.Instance != null) {
            string locallised_text = LocalisationManager.Instance.GetLocalisedText(str);

            return locallised_text;
        }
        else
        {
            return str;
        }
    }
}
