/*
 * Presents a card whose identity is hidden and shows only its rarity. Setting Rarity restyles a
 * sibling CardButton as a desaturated neutral card, or else swaps the rarity icon sprite.
 */
using UnityEngine;
using UnityEngine.UI;

using AdvancedInspector;

public class UnknownCardUI : MonoBehaviour 
{
	public Image rarityImage;
	private Card.ECardRarity rarity;

	public Card.ECardRarity Rarity
	{
		get
		{
			return rarity;
		}
		set
		{
			rarity = value;

			CardButton button = GetComponent<CardButton>();
			if (button)
			{
				button.SetCardGraphics(Card.ECardElement.Neutral, rarity);
				button.Desaturate = true;
			}
			else if (rarityImage)
			{
				rarityImage.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)rarity].filledIcons[(int)rarity];
			}
		}
	}
}
