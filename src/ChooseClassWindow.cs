/*
 * Lists the player's archetypes as buttons while its StateMachine is Active, and sets the player's
 * current class when one is clicked. Entering Active creates one button for each archetype, and
 * entering Inactive destroys them. Choosing a class sends Deactivate to the StateMachine.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChooseClassWindow : MonoBehaviour
{
  public GameObject ui;
  public GameObject list;
  public GameObject heroPrefab;

  ActivationController activation = new ActivationController();

  void Awake()
  {
    // The window's UI is visible only while the state machine on this object is in the Active
    // state.
    activation.Add(ui, () => GetComponent<StateMachine>().CurrentState == "Active", false);
  }

  void Update()
  {
    activation.Update();
  }

  public void OnStateMachineStateChange(StateMachine.StateChange change)
  {
    activation.Update();

    if (change.To == "Active")
    {
      foreach (var archetype in Singleton<Session>.Instance.Player.Archetypes)
      {
        // The archetype is copied into a local, so each click handler captures its own archetype.
        var copyArchetype = archetype;
        var heroGO = Instantiate(heroPrefab);
        heroGO.transform.SetParent(list.transform, false);
        heroGO.GetComponent<Button>().onClick.AddListener(() => SetClass(copyArchetype.archetypeClass));
        heroGO.GetComponent<Image>().sprite = copyArchetype.archetypeIcon;
      }
    }
    else if (change.To == "Inactive")
    {
      // Entering Inactive destroys every hero button, so the next activation starts from an empty
      // list.
      foreach (Transform child in list.transform)
        Destroy(child.gameObject);
    }
  }

  public void SetClass(Archetype.Class archetypeClass)
  {
    APPDebug.Log(archetypeClass);
    // The class is written only if it differs from the current class; the window deactivates
    // either way.
    if (Singleton<Session>.Instance.Player.CurrentClass != archetypeClass)
    {
      Singleton<Session>.Instance.Player.CurrentClass = archetypeClass;
    }
    GetComponent<StateMachine>().SendEvent("Deactivate");

  }
}
