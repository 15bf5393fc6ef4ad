/*
 * Fills one numbered row of a reward list: the background alternates by number parity, a localised
 * description is shown, and the reward icon appears with its background and quantity hidden.
 * GetRewardDescription picks a text key from the container type and the rarity or basic reward
 * type, then formats it with the quantity; any combination it does not match gives an empty
 * string.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildWarRewardDescription : MonoBehaviour
{
	public TextMeshProUGUI numberText;
	public TextMeshProUGUI descriptionText;
	public Transform iconPosition;
	public Image bg;
	public Color evenNumberColor;
	public Color oddNumberColor;

	public void Populate(int number, RewardContainer reward)
	{
		// Even numbers such as 2 use evenNumberColor; any other remainder, including -1 for
		// negative odd numbers, uses oddNumberColor.
		if (number % 2 == 0)
			bg.color = evenNumberColor;
		else
			bg.color = oddNumberColor;

		numberText.text = number.ToString();		
		descriptionText.text = GetRewardDescription(reward);

		GameObject go = reward.CreateRewardGO(true, false);
		go.transform.SetParent(iconPosition, false);
		go.transform.localScale = new UnityEngine.Vector3(0.9f, 0.9f, 1.0f);
		go.transform.localPosition = new Vector3(0, -12, 0);
		RewardUI rewardUi = go.GetComponent<RewardUI>();
		// An icon without RewardUI keeps its background and quantity.
		if (rewardUi) {
			// The quantity is already part of the description text.
			rewardUi.BG.gameObject.SetActive(false);
			rewardUi.quantity.gameObject.SetActive(false);
		}
	}

	string GetRewardDescription(RewardContainer reward)
	{
		string text = string.Empty;

		// An unmatched type or rarity leaves text empty, so the method ends by returning an empty
		// string.
		switch (reward.type)
		{
			case RewardContainerType.Reward:
			{
				switch (reward.basicReward.rewardType)
				{
					case Reward.RewardType.Gold:
					{
						text = StringExtension.Localise("GW_REWARD_WHEEL_10");
						break;
					}

					case Reward.RewardType.Gems:
					{
						text = StringExtension.Localise("GW_REWARD_WHEEL_11");
						break;
					}

					case Reward.RewardType.CraftingMaterial:
					{
						text = StringExtension.Localise("GW_REWARD_WHEEL_12");
						break;
					}

					case Reward.RewardType.RaidKey:
					{
						text = StringExtension.Localise("GW_REWARD_WHEEL_13");
						break;
					}

					case Reward.RewardType.DungeonKey:
					{
						text = StringExtension.Localise("GW_REWARD_WHEEL_14");
						break;
					}
				}

				// specified a reward text for this reward type if possible
				if (!text.Equals(string.Empty))
					return string.Format(text, reward.quantity * reward.basicReward.baseAmountOffset);

				break;
			}

			case RewardContainerType.Card:
			{
					// Card and OnDemandCard use the same key for each rarity; FeederCard has no
					// SSRare case, so an SSRare feeder card gives an empty string.
					switch (reward.card.CardRarity)
					{
						case Card.ECardRarity.SuperRare:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_01");
							break;
						}

						case Card.ECardRarity.Rare:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_02");
							break;
						}

						case Card.ECardRarity.Uncommon:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_03");
							break;
						}

						case Card.ECardRarity.SSRare:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_15");
							break;
						}
					}

					break;
			}

			case RewardContainerType.FeederCard:
			{
					switch (reward.feederCard.rarity)
					{
						case Card.ECardRarity.SuperRare:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_07");
							break;
						}

						case Card.ECardRarity.Rare:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_08");
							break;
						}

						case Card.ECardRarity.Uncommon:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_09");
							break;
						}
					}

					break;
			}

			case RewardContainerType.OnDemandCard:
			{
					// make sure card is loaded
					if (!reward.onDemandCard.IsLoaded)
					{
						APPDebug.LogError("GuildWarRewardDescription - On demand card not loaded");
						return string.Empty;
					}

					Card card = reward.onDemandCard.GetReference().GetComponent<Card>();

					switch (card.CardRarity)
					{
						case Card.ECardRarity.SuperRare:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_01");
							break;
						}

						case Card.ECardRarity.Rare:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_02");
							break;
						}

						case Card.ECardRarity.Uncommon:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_03");
							break;
						}

						case Card.ECardRarity.SSRare:
						{
							text = StringExtension.Localise("GW_REWARD_WHEEL_15");
							break;
						}
					}

					break;
			}

			case RewardContainerType.Wildcard:
			{
				switch(reward.wildcard.rarity)
				{
					case Card.ECardRarity.SuperRare:
					{
						text = StringExtension.Localise("GW_REWARD_WHEEL_04");
						break;
					}

					case Card.ECardRarity.Rare:
					{
						text = StringExtension.Localise("GW_REWARD_WHEEL_05");
						break;
					}

					case Card.ECardRarity.Uncommon:
					{
						text = StringExtension.Localise("GW_REWARD_WHEEL_06");
						break;
					}

					case Card.ECardRarity.SSRare:
					{
						text = StringExtension.Localise("GW_REWARD_WHEEL_16");
						break;
					}
				}

				break;
			}
		}

		// specified a reward text for this reward type if possible
		if (!text.Equals(string.Empty))
			return string.Format(text, reward.quantity);

		return string.Empty;
	}
}
