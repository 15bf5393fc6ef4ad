/*
 * Offers a choice of hero when a class is unlocked. A progress event names the class, and Start
 * moves the state machine to "Active". Entering "Active" sets the class message and binds the
 * first two archetypes of that class to the two buttons and images, then notifies onboarding. A
 * choice adds the archetype and deactivates the window, and the move from "Active" to "Inactive"
 * destroys it.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;

public class NewClassEventUI : MonoBehaviour 
{
    public List<Button> buttons;
    public List<Image> images;
    public TextMeshProUGUI text;
    
    public void SetProgressEvent(ProgressEvents.ProgressEvent p)
    {
        // An unchecked cast: another event type leaves ProgressEvent null.
        this.ProgressEvent = p as ProgressEvents.ProgressEventNewClass;
    }

    ProgressEvents.ProgressEventNewClass ProgressEvent
    {
        get;
        set;
    }

	void Start () 
    {
        this.GetComponent<StateMachine>().SendEvent("Activate");
	}

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        if (change.To == "Active")
        {
            // A class outside these three leaves the text as the prefab has it.
            switch (ProgressEvent.archetypeClass)
            {
                case Archetype.Class.Melee: 
                    text.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("You've unlocked the Melee class! Who will you be?");
                    break;

                case Archetype.Class.Ranged:
                    text.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("You've unlocked the Ranged class! Who will you be?");
                    break;

                case Archetype.Class.Magic:
                    text.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("You've unlocked the Magic class! Who will you be?");
                    break;
            }

			List<Archetype> allArchetypes = new List<Archetype>(ArchetypeManager.Instance.archetypes.FindAll(x => x.archetypeClass == ProgressEvent.archetypeClass));

			// Only two slots are filled. If the class has fewer archetypes, the spare button keeps
			// its prefab state.
			for (int i = 0; i < 2; ++i)
			{
                if (allArchetypes.Count > i)
                {
					// Earlier listeners are cleared so reactivating the window never stacks
					// choices.
					buttons[i].onClick.RemoveAllListeners();
					Archetype archetype = allArchetypes[i];
					buttons[i].onClick.AddListener(() => { ChooseArchetype(archetype); });
					images[i].sprite = archetype.archetypeIcon;
				}
			}
            
            Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("NewClassUnlocked");
        }
        else if (change.To == "Inactive" && change.From == "Active")
        {
            Destroy(gameObject);
        }
    }

    public void ChooseArchetype(Archetype a)
    {
        // The archetype is added before onboarding hears of the pick.
        Singleton<Session>.Instance.Player.AddArchetype(a, false, "add_archetype", null);
        Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("NewHeroPicked");
        GetComponent<StateMachine>().SendEvent("Deactivate");
    }
}
