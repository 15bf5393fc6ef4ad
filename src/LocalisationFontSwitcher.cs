/*
 * Applies the active localisation package's font to the TextMeshProUGUI on the same object, both
 * on enable and whenever OnLanguageChanged is called.
 */
using UnityEngine;
using TMPro;

public class LocalisationFontSwitcher : MonoBehaviour
{
	public bool outline;
	public Color outlineColor;

	private void SetFont()
	{
		// Nothing is done while no package is active or a language switch is in progress.
		if (Singleton<LocalisationManager>.Instance == null || 
			Singleton<LocalisationManager>.Instance.ActivePackage == null || 
			Singleton<LocalisationManager>.Instance.SwitchingLanguage)
			return;

		TextMeshProUGUI text = GetComponent<TextMeshProUGUI>();
		if (text != null)
		{
			if (Singleton<LocalisationManager>.Instance.ActivePackage.Font == text.font)
				return;

			text.font = Singleton<LocalisationManager>.Instance.ActivePackage.Font;
			if (outline)
			{
				// With outline on, the package's first material whose outline colour exactly
				// equals outlineColor is used. If none matches, the material left by the font
				// change stays.
				Material material = Singleton<LocalisationManager>.Instance.ActivePackage.Materials.Find((x) => { return x.GetColor(ShaderUtilities.ID_OutlineColor) == outlineColor; });
				if (material != null)
				{
					text.fontMaterial = material;
				}
			}
		}
		else
		{
			APPDebug.LogError("LocalisationFontSwitcher without Text: " + name);
		}
	}

	public void OnLanguageChanged() {
		SetFont ();
	}

	void OnEnable()
	{
		SetFont();
	}
}
