/*
 * Fills a wildcard details panel. Assigning Card spawns a reward prefab under wildcardLocation
 * that shows the card, and sets localised title and description texts from its rarity.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WildCardDetails : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI descriptionText;
    public Transform wildcardLocation;
    public Button tapToContinue;

    private Wildcard card;
    public Wildcard Card
    {
        get { 
            return card;
        }
        set { 
            card = value;
            Refresh();
        }
    }

    private void Refresh()
    {
        // A null card leaves the panel unchanged.
        if(card != null)
        {
            GameObject rewardPrefab = Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
            rewardPrefab.transform.localScale = new Vector3(0.65f, 0.65f, 1);
            // Passing false keeps the prefab's local values, so the 0.65 scale set just above
            // holds under the new parent.
            rewardPrefab.transform.SetParent(wildcardLocation, false);

            rewardPrefab.GetComponentInChildren<WildcardButton>().Card = card;

            RewardUI reward = rewardPrefab.GetComponent<RewardUI>();
            if (reward)
            {
                reward.SetQuantityActive(false);
            }

            // Keys are built from the upper-cased rarity name before localising, e.g. a rarity
            // named Gold gives TITLE_GOLD_WILDCARD.
            titleText.text = string.Format("TITLE_{0}_WILDCARD", card.rarity.ToString().ToUpper()).Localise();
            descriptionText.text = string.Format("WILDCARD_USE_{0}", card.rarity.ToString().ToUpper()).Localise();
        }
    }
}
