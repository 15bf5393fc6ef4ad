/*
 * Shows an owned wildcard by building the wildcard reward prefab under wildcardPosition and
 * writing the owned count into localised text.
 */
using UnityEngine;
using TMPro;

public class OwnedWC : MonoBehaviour
{
	public int numOwnedCards { get; set; }
	public Wildcard card { get; set; }
	public Transform wildcardPosition;
	public TextMeshProUGUI ownedCardsText;

	// Use this for initialization
	public void Start()
	{
		this.numOwnedCards = -1;
		this.card = null;
	}

	public void Setup()
	{
		// -1 and null are reset in Start; the caller must set both afterwards, or Setup does
		// nothing.
		if(this.numOwnedCards > -1 && this.card != null)
		{
			GameObject wildcardObj = GameObject.Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
			wildcardObj.GetComponentInChildren<WildcardButton>().Card = this.card;
			// Passing false keeps the prefab's local layout relative to the new parent.
			wildcardObj.transform.SetParent(this.wildcardPosition, false);
			RewardUI rewardUI = wildcardObj.GetComponent<RewardUI>();
			if(rewardUI)
			{
				rewardUI.SetQuantityActive(false);
			}
			this.ownedCardsText.text = string.Format("CRAFTING_WC_OWNED".Localise(), numOwnedCards);
		}
	}
}
