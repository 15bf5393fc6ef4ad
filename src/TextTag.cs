/*
 * Writes the localised form of _Tag into the TextMeshProUGUI on the same object. If the
 * localisation manager does not exist yet at Start, Update keeps retrying each frame until one
 * pass succeeds.
 */
using AdvancedInspector;
using TMPro;
using UnityEngine;

public class TextTag : MonoBehaviour
{
	private TextMeshProUGUI text;
	private bool initialised;
	public string _Tag;

	public void LocaliseTag()
	{
		TextMeshProUGUI label = GetComponent<TextMeshProUGUI>();
		// Localises only when both the label and the manager exist; otherwise initialised stays
		// false, so Update tries again on a later frame.
		if (label && Singleton<LocalisationManager>.Instance)
		{
			label.text = _Tag.Localise();
			initialised = true;
		}
	}

	public string Tag
	{
		get
		{
			return _Tag;
		}
		set
		{
			_Tag = value;
			LocaliseTag();
		}
	}

	private void Start()
	{
		LocaliseTag();
	}

	private void Update()
	{
		if (!initialised && Singleton<LocalisationManager>.Instance)
		{
			LocaliseTag();
		}
	}

	/// <summary>
	/// Skips the manager check and leaves initialised alone.
	/// </summary>
	[Inspect]
	public void SetText()
	{
		TextMeshProUGUI label = GetComponent<TextMeshProUGUI>();
		label.text = _Tag.Localise();
	}
}
