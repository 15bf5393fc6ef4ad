/*
 * Keeps a hero portrait, its Catacombs health and its level text in step with the assigned
 * Archetype on every frame. Current health comes from the Catacombs singleton, and maximum health
 * and level come from the archetype itself.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CatacombsHeroInfo : MonoBehaviour
{
  public Image portrait;
  public TextMeshProUGUI health;
  public TextMeshProUGUI level;

  public Archetype Archetype
  {
    get;
    set;
  }

  // Update is called once per frame
  void Update()
  {
    // With no archetype assigned, nothing is touched and the widgets keep whatever they last
    // showed.
    if (Archetype != null)
    {
      portrait.sprite = Archetype.archetypeIcon;
      health.text = string.Format(Singleton<LocalisationManager>.Instance.GetLocalisedText("Health: {0}/{1}"), Singleton<Catacombs>.Instance.GetHealth(Archetype), Archetype.Health);
      // The stored level is zero-based, so level 0 reads as "Level 1".
      level.text = string.Format(Singleton<LocalisationManager>.Instance.GetLocalisedText("Level {0}"), Archetype.Level + 1);
      // A hero at zero or negative Catacombs health gets the greyed-out desaturation material, and
      // any other hero has its material cleared.
      if (Singleton<Catacombs>.Instance.GetHealth(Archetype) <= 0)
        portrait.material = Globals.UIDesaturationMaterial;
      else
        portrait.material = null;
    }
  }
}
