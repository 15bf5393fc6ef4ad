/*
 * Holds the overlay's progress image and two text labels, filled in by ConnectingUI.
 */
using UnityEngine;
using UnityEngine.UI;

#pragma warning disable 0649

public class ConnectingWidget : MonoBehaviour
{
    public Image progress;
    public Text text;
    public Text sizeText;
}
