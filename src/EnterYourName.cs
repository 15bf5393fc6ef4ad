/*
 * Runs a name prompt: each frame it enables the OK button only while result has non-blank text,
 * greys it otherwise, lets Return click it and Escape close the prompt.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

public class EnterYourName : MonoBehaviour {
	public TextMeshProUGUI title;
	public TextMeshProUGUI placeholder;
	public InputField inputField;
	public Button okButton;
	public Text result;

	void Update () {
		okButton.interactable = result.text.Trim() != string.Empty;
		// A null material restores the default look; a disabled button uses the shared
		// desaturation material.
		okButton.GetComponent<Image>().material = okButton.interactable ? null : Globals.UIDesaturationMaterial;
		okButton.GetComponentInChildren<TextMeshProUGUI>().color = okButton.interactable ? Color.white : Singleton<Globals>.Instance.disabledTextColor;

		// Return is ignored for multi-line newline fields, where it inserts a line break;
		// otherwise it sends the same pointer click as a tap.
		if (okButton.interactable && inputField.lineType != InputField.LineType.MultiLineNewline && Input.GetKeyDown(KeyCode.Return)) {
			var pointer = new PointerEventData(EventSystem.current);
			ExecuteEvents.Execute(okButton.gameObject,pointer,ExecuteEvents.pointerClickHandler); 
		}
		if (Input.GetKeyDown(KeyCode.Escape)) {
			Cancel();
		}

	}

	public void Cancel() {
		Destroy(gameObject);
	}
}
