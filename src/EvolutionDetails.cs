/*
 * Controls evolution details: ShowDupes reveals the dupes container, and EnableGoButtons turns the
 * main go button and every material row's go button on or off together. Disabled buttons are
 * greyed through a UIDesaturate component that is added on demand.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EvolutionDetails : MonoBehaviour {
	public VerticalLayoutGroup materials;
	public TextMeshProUGUI result;

  public HorizontalLayoutGroup dupesContainer; 
  public GameObject dupesList;

  public Button goButton;

  public void ShowDupes() {
    dupesContainer.gameObject.SetActive(true);
  }

  private void EnableButton( Button button, bool enabled ) {
    UIDesaturate uiDesaturate = button.GetComponent<UIDesaturate>();
    // Desaturation 1 greys a disabled button and 0 restores its colour; a UIDesaturate is added
    // the first time a button lacks one.
    float desaturateAmount = enabled? 0 : 1;
    if (uiDesaturate == null) {
      uiDesaturate = button.gameObject.AddComponent<UIDesaturate>();
    }

    uiDesaturate.SetDesaturation( desaturateAmount );
    button.enabled = enabled;
  }
  
  public void EnableGoButtons( bool enabled ) {
    EnableButton( goButton, enabled );

    // Children without an EvolutionMaterialUI are skipped.
    if (materials && materials.transform.childCount > 0 ) {
      foreach ( Transform material in materials.transform ) {
        if (material.gameObject.GetComponent<EvolutionMaterialUI>()) {
          EnableButton( material.gameObject.GetComponent<EvolutionMaterialUI>().goButton, enabled );
        }
      }
    }
  }
}
