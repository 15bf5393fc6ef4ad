/*
 * Shows a popup for a hire-hero progress event, with the same cycle as the level-up popup: it
 * activates its StateMachine in Start and destroys itself on leaving Active. On entering Active it
 * adds a hero card and sets the name, banner sprite and banner colour from the event's archetype.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ProgressEventHireHero : MonoBehaviour {
    public LayoutGroup HeroLayout;
    public GameObject HeroPrefab;
    public TextMeshProUGUI heroName;
    public Image heroBanner;

    public void SetProgressEvent(ProgressEvents.ProgressEvent p) {
        ProgressEvent = p;
    }

    ProgressEvents.ProgressEvent ProgressEvent { get; set; }

    void Start() {
        GetComponent<StateMachine>().SendEvent("Activate");
    }

	void LateUpdate() {
		transform.SetAsLastSibling();
	}

    #region StateMachine

    public void OnStateMachineStateChange(StateMachine.StateChange change) {
        if(change.To == "Active") {
			ProgressEvents.ProgressEventHireHero ev = ProgressEvent as ProgressEvents.ProgressEventHireHero;
            // Nothing is filled in when the event is of another type or has no archetype.
            if(ev != null && ev.archetype)
            {
                GameObject go = GameObject.Instantiate(HeroPrefab);
                HeroCollectionItem hci = go.GetComponent<HeroCollectionItem>();
                if(hci) {
                    hci.Archetype = ev.archetype;
                }
                go.transform.SetParent(HeroLayout.transform, false);
                heroName.text = ev.archetype.archetypeName.Localise();
                heroBanner.sprite = ev.archetype.achetypeBanner;
                heroBanner.color = ev.archetype.textColor;
            }
        } else if(change.To == "Inactive" && change.From == "Active") {
            Destroy(gameObject);
        }
    }
    #endregion


}
