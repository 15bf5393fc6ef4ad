/*
 * Shows one hero slot in a team list: icon, name, level, health and experience text, plus optional
 * buttons. SetArchetype stores the hero and a bit mask of Flags, gives the icon its own copy of
 * the global desaturation material, then calls Refresh. Refresh fills the texts from the
 * Archetype, greys the icon through that material copy, and hides whichever buttons the mask
 * names. OnDestroy frees the copied material, so SetArchetype must run before Refresh writes to
 * Icon.material.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class HeroTeamItem : MonoBehaviour
{
    /// <summary>
    /// Bit values combined into CurrentFlags; for example 1 | 4 = 5 hides both the remove and
    /// edit-deck buttons.
    /// </summary>
    public enum Flags
    {
        HideRemoveButton = 1,
        HideTitle = 2,
        HideEditDeckButton = 4,
        HideAutoPlayButton = 8,
    }

    public TextMeshProUGUI Title;
    public Image Icon;
    public Sprite NoHeroImage;
    public Button IconButton;
    public Button RemoveButton;
    public TextMeshProUGUI HeroName;
    public TextMeshProUGUI HeroLevel;
    public TextMeshProUGUI HeroHealth;
    public TextMeshProUGUI HeroXP;
    public Button EditDeckButton;
    public Button AutoPlayButton;

    public Archetype Archetype { get; set; }
    public int CurrentFlags { get; set; }

    public void SetArchetype(Archetype archetype, int flags = 0)
    {
        Archetype = archetype;
        CurrentFlags = flags;

        // A per-item instance means setting _Desaturation on this icon leaves other icons using
        // the shared material unchanged.
        Icon.material = Instantiate(Globals.UIDesaturationMaterial);

        Refresh();
    }

    public void OnDestroy()
    {
        DestroyImmediate(Icon.material);
    }

    public void Refresh()
    {
        // With no hero every text shows a placeholder; HeroName and HeroXP are optional and
        // null-checked, the other fields are not.
        if (this.Archetype == null) {
            Icon.sprite = NoHeroImage;
            if (HeroName != null) {
                HeroName.text = "???";
            }
            HeroLevel.text = "???";
            HeroHealth.text = "???";
            if (HeroXP != null) {
                HeroXP.text = "???";
            }
        } else {
            // Catacombs values apply only while the front end's team order window is open in
            // Catacombs mode.
            bool is_catacombs = Singleton<FrontEnd>.Instance && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && Singleton<FrontEnd>.Instance.teamOrderWindow.GameMode == DungeonFlow.EGameMode.Catacombs;

            Icon.sprite = this.Archetype.archetypeIcon;
            if (HeroName != null) {
                HeroName.text = this.Archetype.archetypeName;
            }
            // Stored level is zero-based for display, so a stored 0 shows as 1.
            HeroLevel.text = (this.Archetype.Level + 1).ToString();
            if (is_catacombs) {
                // Shows current over maximum health, for example 12 of 30 gives "12/30 HP".
                HeroHealth.text = string.Format($"{Singleton<Catacombs>.Instance.GetHealth(this.Archetype)}/{this.Archetype.Health} HP");
            } else {
                HeroHealth.text = string.Format($"{this.Archetype.Health} HP");
            }
            if (HeroXP != null) {
                HeroXP.text = string.Format($"{this.Archetype.Experience}/{this.Archetype.GetExperienceToNextLevel(this.Archetype.Level)}");
            }

            // Full desaturation marks a hero with no health left in Catacombs; every other case
            // resets it to 0.
            if (is_catacombs && Singleton<Catacombs>.Instance.GetHealth(this.Archetype) <= 0) {
                Icon.material.SetFloat("_Desaturation", 1.0f);
            } else {
                Icon.material.SetFloat("_Desaturation", 0.0f);
            }
        }

        // Flags only ever hide objects; Refresh never re-activates them, so clearing a bit later
        // does not bring a button back.
        if ((CurrentFlags & (int)Flags.HideRemoveButton) != 0) {
            RemoveButton.gameObject.SetActive(false);
        }

        if ((CurrentFlags & (int)Flags.HideTitle) != 0) {
            Title.gameObject.SetActive(false);
        }

        if ((CurrentFlags & (int)Flags.HideAutoPlayButton) != 0 && AutoPlayButton != null) {
            AutoPlayButton.gameObject.SetActive(false);
        }

        if ((CurrentFlags & (int)Flags.HideEditDeckButton) != 0) {
            EditDeckButton.gameObject.SetActive(false);
        }
    }
}
