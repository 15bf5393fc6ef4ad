/*
 * Shows a popup for a hero level-up progress event. Start activates the object's own StateMachine.
 * On entering Active it sets the label and, for archetype-level events, adds a hero card and a
 * max-level notice. Going from Active to Inactive destroys the popup.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ProgressEventHeroLevelUpUI : MonoBehaviour {
    public LayoutGroup HeroLayout;
    public GameObject HeroPrefab;
    public TextMeshProUGUI mainLabel;
    public TextMeshProUGUI maxedOut;

    public void SetProgressEvent(ProgressEvents.ProgressEvent p) {
        ProgressEvent = p;
    }

    ProgressEvents.ProgressEvent ProgressEvent { get; set; }

    void Start() {
        GetComponent<StateMachine>().SendEvent("Activate");
    }

	void LateUpdate() {
		// Moving the popup to the last sibling every frame keeps it drawn above siblings that are
		// added later.
		transform.SetAsLastSibling();
	}

    #region StateMachine

    public void OnStateMachineStateChange(StateMachine.StateChange change) {
        if(change.To == "Active") {
			ProgressEvents.ProgressEventArchetypeLevel ev = ProgressEvent as ProgressEvents.ProgressEventArchetypeLevel;
			if(ev != null) {
                // When we reach the last level of an arch before a FC and leveling to reach next arch level, 
                // then we display the MAX level alert prompt
                if(ev.archetype.Level >= Singleton<Session>.Instance.Player.ArchetypeLevelCap && Singleton<Session>.Instance.Player.FameLevel > 0) {
                    maxedOut.gameObject.SetActive(true);
                }
                else {
                    maxedOut.gameObject.SetActive(false);
                }

				GameObject go = GameObject.Instantiate(HeroPrefab);
				HeroCollectionItem hci = go.GetComponent<HeroCollectionItem>();
				if(hci) {
					hci.Archetype = ev.archetype;
				}
				// Passing false keeps the card's local layout values instead of its world
				// position.
				go.transform.SetParent(HeroLayout.transform, false);
			}
            mainLabel.text = ProgressEvent.ToString();
        } else if(change.To == "Inactive" && change.From == "Active") {
            Destroy(gameObject);
        }
    }
    #endregion
}
