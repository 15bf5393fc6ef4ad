/*
 * Holds inspector-assigned references for showing one class within a card pack, with its title,
 * header, details button and card position.
 */
using System.Collections.Generic;
using AdvancedInspector;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[AdvancedInspector.AdvancedInspectorAttribute(InspectDefaultItems = true)]
public class CardPackCard : MonoBehaviour {
    public TextMeshProUGUI ClassTitle;
    public Image Header;
    public Button DetailsButton;
    public TextMeshProUGUI DetailsButtonText;
    public GameObject CardPos;

    /// <summary>
    /// Header sprites are listed against the Archetype.Class values.
    /// </summary>
    [Collection(typeof(Archetype.Class))]
    public List<Sprite> HeaderImages;

    private void Start()
    {
        
    }

    private void Update()
    {
        
    }
}
