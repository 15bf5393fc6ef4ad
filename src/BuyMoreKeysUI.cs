/*
 * Holds scene references for a key-purchase panel and has no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BuyMoreKeysUI : MonoBehaviour
{
    public Button okButton;
    public Button buyKeyButton;
    public TextMeshProUGUI buyKeyText;
    public TextMeshProUGUI keyPriceText;
}
