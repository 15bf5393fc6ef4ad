/*
 * Styles a booster button for one card element when Element is assigned. The title comes from
 * Card.GetElementString, and the tints come from CardManager.ElementSprites indexed by the
 * element's integer value. elementGem, titleBG and rarityBG are optional and skipped when
 * unassigned; title and border must be set.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class GuildBoosterButton : MonoBehaviour 
{
    public TextMeshProUGUI   title;
    public Image             elementGem;
    public Image             border;
    public Image             titleBG;
    public Image             rarityBG;

    public Card.ECardElement Element
    {
        set 
        {
            title.text = Card.GetElementString(value);
            // The gem image is optional; the Neutral element hides it, since only real elements have
            // an icon.
            if(elementGem)
            {
                if(value == Card.ECardElement.Neutral)
                {
                    elementGem.gameObject.SetActive(false);
                }
                else
                {
                    elementGem.gameObject.SetActive(true);
                    elementGem.sprite = Singleton<CardManager>.Instance.ElementSprites[ (int) value ].ElementIcon;
                }
            }
            // This runs for Neutral too, so ElementSprites needs an entry at Neutral's index even
            // though that entry's icon is never shown.
            border.color = Singleton<CardManager>.Instance.ElementSprites[ (int) value ].feederBorderTint;
            if(titleBG)
            {
                titleBG.color = Singleton<CardManager>.Instance.ElementSprites[ (int) value ].feederTitleTint;
            }
            if(rarityBG)
            {
                rarityBG.color = Singleton<CardManager>.Instance.ElementSprites[ (int) value ].feederRarityTint;
            }
        }
    }
}
