/*
 * Shows a rewards tier's title, bracket size and best reward, and connects buttons that open the
 * reward wheel for that tier. Populate is a coroutine because an on-demand card reward must finish
 * loading before it is instantiated. Callers set RewardsTier and ButtonActive before starting it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildWarRewardUI : MonoBehaviour 
{
	public GuildWarEventRewardsTier RewardsTier { get; set; }
	public TextMeshProUGUI tierName;
	public TextMeshProUGUI tierSize;
	public GameObject topPrizePosition;
	public Button button;

	public bool ButtonActive { get; set; }

	public IEnumerator Populate()
	{
		// A missing or destroyed tier skips the display and only resets the button.
		if (RewardsTier)
		{
			tierName.text = RewardsTier.GetTierTitle();
			tierSize.text = RewardsTier.GetTierSizeString();

			// destroy whatever is in the position
			foreach (Transform child in topPrizePosition.transform)
			{
				Destroy(child.gameObject);
			}

			// GetBestReward is null when the tier has no rewards, and then no prize is shown.
			RewardContainer bestReward = RewardsTier.GetBestReward();
			GameObject go = null;

			if (bestReward == null)
			{
			}
			else if (bestReward.type == RewardContainerType.OnDemandCard)
			{
				// The coroutine waits for the load, so GetReference below returns the loaded card.
				yield return bestReward.onDemandCard.Load(this);
				go = InstantiateCard(bestReward.onDemandCard.GetReference(), topPrizePosition.transform);
			}
			else if (bestReward.type == RewardContainerType.Card)
			{
				go = InstantiateCard(bestReward.card.gameObject, topPrizePosition.transform);
			}
			else
			{
				go = bestReward.CreateRewardGO(true, true);
				go.transform.SetParent(topPrizePosition.transform, false);
				go.transform.localPosition = Vector3.zero;
			}

			// Listeners are cleared before adding, so repeated calls never add duplicates; with
			// ButtonActive false the button is left with no handler.
			Button go_button = go != null ? go.GetComponentInChildren<Button>() : null;
			if (go_button)
			{
				go_button.onClick.RemoveAllListeners();
				if (ButtonActive)
					go_button.onClick.AddListener(() => { ShowRewardsWheel(); } );
			}
		}

		if (button)
		{
			button.onClick.RemoveAllListeners();
			if (ButtonActive)
				button.onClick.AddListener(() => { ShowRewardsWheel(); } );
		}
	}

	/// <summary>
	/// Puts a maxed-out copy of the card inside a new card-button prefab and turns off children
	/// that carry Targeting. When the prefab has no CardButton, the object is returned unparented
	/// and without a card.
	/// </summary>
	GameObject InstantiateCard(GameObject reference, Transform parent)
	{
		GameObject go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.cardPrefab);
		CardButton cardButton = go.GetComponent<CardButton>();

		if (cardButton)
		{
			cardButton.transform.SetParent(parent, false);
			cardButton.transform.localPosition = Vector3.zero;

			GameObject cardGO = UnityEngine.Object.Instantiate(reference);
			Card card = cardGO.GetComponent<Card>();
			card.SetAllMaxedOut();

			// don't want to see any of the card scripts touch effects
			foreach (Transform child in cardGO.transform)
			{
				if (child.GetComponent<Targeting>() != null)
					child.gameObject.SetActive(false);
			}

			cardGO.transform.SetParent(cardButton.transform, false);
			Card card_card = cardGO.GetComponent<Card>();
			cardButton.SetCard(card_card);
		}

		return go;
	}

	void ShowRewardsWheel()
	{
		// When the controller returns no wheel object, nothing opens.
		GameObject go = Singleton<GuildWarController>.Instance.InstantiateRewardWheelUI();
		if (go)
		{
			GuildWarRewardWheelUI rewardWheel = go.GetComponent<GuildWarRewardWheelUI>();
			rewardWheel.RewardsTier = RewardsTier;
			rewardWheel.Populate();
		}
	}
}
