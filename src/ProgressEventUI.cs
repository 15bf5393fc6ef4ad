/*
 * Serves as the base popup for a progress event. SetProgressEvent must be called before the first
 * LateUpdate, which reads the event every frame. Entering Active runs the OnActivate hook and
 * fills the icon, key count and label. Leaving Active runs OnDeactivate, sends onboarding events
 * for mission-complete and fame-level events, and then destroys the popup.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ProgressEventUI : MonoBehaviour {
    public TextMeshProUGUI mainLabel;
    public Image icon;
    public TextMeshProUGUI keys;
    public GameObject reward;
    public GameObject mentorBox;
    public TextMeshProUGUI mentorText;

    public void SetProgressEvent(ProgressEvents.ProgressEvent p) {
        ProgressEvent = p;
    }

    public ProgressEvents.ProgressEvent ProgressEvent { get; set; }

    void Start() {
        GetComponent<StateMachine>().SendEvent("Activate");
    }

	void LateUpdate() {
        if ( ProgressEvent.type == ProgressEvents.EventType.MissionComplete )
        {
            reward.SetActive(true);
        }
        else
        {
            reward.SetActive(false);
        }

        if(mentorBox) {
            // The mentor box is visible only while the mentor text is non-empty.
            mentorBox.SetActive(mentorText.text != string.Empty);
        }

        transform.SetAsLastSibling();
	}

    #region StateMachine

    public void OnStateMachineStateChange(StateMachine.StateChange change) {
        if(change.To == "Active") {
            OnActivate();
            // eventSprites is indexed by the event type's integer value, so it needs one entry per
            // type in enum order.
            icon.sprite = Singleton<ProgressEvents>.Instance.eventSprites[(int)ProgressEvent.type];
            if ( ProgressEvent.type == ProgressEvents.EventType.MissionComplete )
            {
                ProgressEvents.ProgressEventMissionComplete Event = ProgressEvent as ProgressEvents.ProgressEventMissionComplete;
                // The key label shows the reward value from the mission's Reward component.
                keys.text = Event.mission.GetComponent<Reward>().GetReward().ToString();
            }
            mainLabel.text = ProgressEvent.ToString();
        } else if(change.To == "Inactive" && change.From == "Active") {
            // Subclass cleanup runs before the onboarding events are sent and before the object is
            // destroyed.
            OnDeactivate();
            if(ProgressEvent.type == ProgressEvents.EventType.MissionComplete) {
                Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("MissionComplete");
            }
            if(ProgressEvent.type == ProgressEvents.EventType.FameLevel) {
                Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("FameLevelUp");
            }
            Destroy(gameObject);
        }
    }
    #endregion

    public virtual void OnActivate() { }
    public virtual void OnDeactivate() { }
}
