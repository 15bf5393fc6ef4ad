/*
 * Holds the text fields showing a conversion's gems, gold and multiplier.
 */
using UnityEngine;


public class GoldConversionResult : MonoBehaviour
{
	public TMPro.TextMeshProUGUI gems;
	public TMPro.TextMeshProUGUI gold;
	public TMPro.TextMeshProUGUI multiplier;
}
