/*
 * Builds a row of selectable entries under cardsList. Cards are sorted by evolution level and
 * grouped by level and rarity, so each group becomes one entry with an "xN" count, and any
 * wildcards become one extra entry showing their total. Clicking an entry passes card_id_to_swap
 * and that entry's id to EvolutionUI.SwapCards, then destroys this panel.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class DupesSelectionUI : MonoBehaviour {
	public GameObject cardsList; 
	public Button tapToContinue;

	public void SetAvailableCards(List<Card> cards, List<Wildcard> wildcards, string card_id_to_swap) {
		// Sorting only sets the left-to-right order of entries; the grouping below searches all
		// earlier entries, so it does not depend on it.
		cards = cards.OrderBy(x => x.EvolutionLevel).ToList();
		List<GameObject> cardGameObjects = new List<GameObject>();
		List<int> cardQuantities = new List<int>();
		foreach (Card card in cards) {
			// A card matches an entry whose CardButton card has the same evolution level and
			// rarity; three level-2 cards of one rarity give one entry reading x3. The click
			// handler is bound only when an entry is created, so a grouped entry swaps the first
			// card's PersistenceId.
			int found_index = cardGameObjects.Count > 0 ? cardGameObjects.FindIndex(x => x.GetComponentInChildren<CardButton>().Card.EvolutionLevel == card.EvolutionLevel && x.GetComponentInChildren<CardButton>().Card.CardRarity == card.CardRarity) : -1;
			if (found_index > -1) {
				GameObject card_go = cardGameObjects[found_index];
				cardQuantities[found_index]++;
				RewardUI reward_ui = card_go.GetComponent<RewardUI>();

				if (reward_ui) {
					reward_ui.SetQuantityActive(true);
					reward_ui.quantity.text = string.Format("x{0}",cardQuantities[found_index]);
				}
			} else {
				GameObject card_go = Instantiate(Singleton<Globals>.Instance.cardRewardUIPrefab);
				card_go.GetComponentInChildren<CardButton>().SetCard(card);

				string card_id = card.PersistenceId;
				Button btn = card_go.GetComponentInChildren<Button>();
				btn.onClick.RemoveAllListeners();
				btn.onClick.AddListener( () => { 
					Singleton<EvolutionUI>.Instance.SwapCards(card_id_to_swap,card_id);
					Destroy(this.gameObject);
				});
				card_go.transform.SetParent(cardsList.transform,false); 

				cardGameObjects.Add(card_go);
				cardQuantities.Add(1);

				RewardUI reward_ui = card_go.GetComponent<RewardUI>();
				// A lone card hides the count until a matching card turns it on.
				if (reward_ui) {reward_ui.SetQuantityActive(false);}
			}
		}

		int wildcard_quantity = wildcards.Count;
		if (wildcard_quantity > 0) {
			GameObject card_go = Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
			// Only the first wildcard's data and Id go on the entry.
			card_go.GetComponentInChildren<WildcardButton>().Card = wildcards[0];

			string card_id = wildcards[0].Id;
			Button btn = card_go.GetComponentInChildren<Button>();
			btn.onClick.RemoveAllListeners();
			btn.onClick.AddListener( () => { 
				Singleton<EvolutionUI>.Instance.SwapCards(card_id_to_swap,card_id);
				Destroy(this.gameObject);
			});
			card_go.transform.SetParent(cardsList.transform,false);
			RewardUI reward_ui = card_go.GetComponent<RewardUI>();

			if (reward_ui) {
				reward_ui.SetQuantityActive(true);
				// The "x" prefix appears only above one, so a single wildcard shows "1".
				if (wildcard_quantity > 1) {
					reward_ui.quantity.text = string.Format("x{0}",wildcard_quantity);
				} else {
					reward_ui.quantity.text = string.Format("{0}",wildcard_quantity);
				}
			}
		}

		// Only card entries are counted, not the wildcard entry; five or more set the spacing to
		// -70 so the entries overlap.
		if (cardGameObjects.Count >= 5) {
			cardsList.GetComponent<HorizontalLayoutGroup>().spacing = -70;
		}
	}
}
