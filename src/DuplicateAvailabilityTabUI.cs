/*
 * Holds references to an availability text, button and button label, with no logic.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class DuplicateAvailabilityTabUI : MonoBehaviour {
	public GameObject AvailabilityText;

	public Button AvailabilityButton;
	public GameObject ButtonText;
}
