/*
 * Announces newly unlocked heroes and lets the player pick one. A progress event supplies the
 * archetypes. Start moves the state machine to "Active", which builds one icon per archetype.
 * Choosing an archetype adds it to the player and deactivates the window, and the move from
 * "Active" to "Inactive" destroys it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class NewArchetypesEventUI : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI bodyText;

    public GameObject IconList;
    public GameObject IconPrefab;

    public Button OKButton;
    
    public void SetProgressEvent(ProgressEvents.ProgressEvent p)
    {
        // The cast is not checked: any other event type leaves ProgressEvent null.
        this.ProgressEvent = p as ProgressEvents.ProgressEventNewArchetypesUnlocked;
    }

    ProgressEvents.ProgressEventNewArchetypesUnlocked ProgressEvent
    {
        get;
        set;
    }

    void Start()
    {
        this.GetComponent<StateMachine>().SendEvent("Activate");
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        if (change.To == "Active")
        {
            foreach (Archetype a in ProgressEvent.Archetypes)
            {
                // A per-iteration copy, so each click handler captures its own archetype.
                var arch = a;
                var newIcon = GameObject.Instantiate(IconPrefab);
                newIcon.transform.SetParent(IconList.transform, false);

                var icon = newIcon.GetComponentInChildren<Image>();
                if (icon)
                {
                    icon.sprite = arch.archetypeIcon;
                }

                // With exactly one archetype, the OK button picks it directly and the singular
                // text is used. With several, the player must click an icon. The text is rewritten
                // on each pass with the same result.
                if (ProgressEvent.Archetypes.Count == 1)
                {
                    bodyText.text = "NEW_HERO_UNLOCKED".Localise();
                    OKButton.gameObject.SetActive(true);
                    OKButton.onClick.AddListener(() => { ChooseArchetype(arch); });
                }
                else
                {
                    bodyText.text = "NEW_HEROES_UNLOCKED".Localise();
                }

                var button = newIcon.GetComponentInChildren<Button>();

                if (button)
                {
                    button.onClick.AddListener(() => { ChooseArchetype(arch);});
                }

                var text = newIcon.GetComponentInChildren<TextMeshProUGUI>();

                if (text)
                {
                    text.text = a.archetypeName;
                }
            }
            
        }
        else if (change.To == "Inactive" && change.From == "Active")
        {
            Destroy(gameObject);
        }
    }

    public void ChooseArchetype(Archetype a)
    {
        // Onboarding is told first, then the archetype is added; the "Deactivate" event leads to
        // this window's destruction.
        Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("NewHeroPicked");
        Singleton<Session>.Instance.Player.AddArchetype(a, false, "add_archetype", null);
        GetComponent<StateMachine>().SendEvent("Deactivate");
    }
}
