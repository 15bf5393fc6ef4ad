/*
 * References the name and value texts and border image of one effect entry.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class EffectDescriptionUI : MonoBehaviour {
   [SerializeField] public TextMeshProUGUI effectName;
   [SerializeField] public TextMeshProUGUI effectValue;
   [SerializeField] public Image effectBorder;
	
}
