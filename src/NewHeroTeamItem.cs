/*
 * Shows one team slot by handing hero display to a HeroCollectionItem, which holds the actual
 * Archetype. Refresh switches between the detail content and an empty-slot placeholder depending
 * on whether a hero is set. The buttons appear only when a hero exists and HideButtons is false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class NewHeroTeamItem : MonoBehaviour
{
    public HeroCollectionItem HeroDetails;

    public GameObject HeroDetailContent;
    public GameObject Buttons;
    public GameObject EmptyItems;

    public Button EditDeckButton;
    public Button HeroDetailsButton;

    public int Index;
    public bool HideButtons;

    public Archetype Archetype {
        get {
            return HeroDetails.Archetype;
        }
    }

    public void SetArchetype(Archetype archetype)
    {
        HeroDetails.Archetype = archetype;
        Refresh();
    }

    public void RateAgainstElements(List<Card.ECardElement> elements)
    {
        HeroDetails.RateAgainstElements(elements);
    }

    public void Refresh()
    {
        // An empty slot always hides the buttons, whatever HideButtons says.
        if (this.Archetype) {
            EmptyItems.SetActive(false);
            HeroDetailContent.SetActive(true);
            HeroDetails.Refresh();
            if (HideButtons) {
                Buttons.SetActive(false);
            } else {
                Buttons.SetActive(true);
            }
        } else {
            EmptyItems.SetActive(true);
            HeroDetailContent.SetActive(false);
            Buttons.SetActive(false);
        }
    }
}
