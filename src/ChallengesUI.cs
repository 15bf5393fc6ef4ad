/*
 * Shows the active challenge's own UI prefab inside the ui container and switches that container
 * on only in a challenge dungeon context. The ActiveChallenge setter clears the old children and
 * instantiates the new prefab only when the challenge id changes, and a null value just clears
 * them.
 */
using UnityEngine;

public class ChallengesUI : Singleton<ChallengesUI>
{
  public GameObject ui;
  private Challenge activeChallenge;
  private ActivationController activation = new ActivationController();

  public Challenge ActiveChallenge
  {
    set
    {
      if (value == null)
      {
        // Unity's Destroy takes effect at the end of the frame, so the old children remain until
        // then.
        foreach (Transform child in ui.transform)
        {
          Destroy(child.gameObject);
        }
      }
      else if (activeChallenge == null || value.Id != activeChallenge.Id)
      {
        // destroy all old instances
        foreach (Transform child in ui.transform)
        {
          Destroy(child.gameObject);
        }

        if (value.uiPrefab != null)
        {
          // create the new instance
          GameObject ins = Instantiate(value.uiPrefab);
          ins.transform.SetParent(ui.transform, false);
        }
      }

      // Set the current one
      activeChallenge = value;
    }
  }

  private void Start()
  {
    // The predicate is evaluated every frame and on each state machine change. The container is
    // active only when the dungeon screen is showing a challenge sequence and neither card
    // management nor the tavern is open.
    activation.Add(ui, () =>
    {
      return
        FrontEnd.Instance.dungeons.CurrentState != "Inactive"
        && FrontEnd.Instance.DungeonSequence != null && FrontEnd.Instance.DungeonSequence.IsChallengeDungeonSequence
        && !CardManagement.Instance.IsOpen()
        && TavernUI.Instance.SM.CurrentState == "Inactive";
    }, true);
  }

  void Update()
  {
    activation.Update();
  }

  public void OnStateMachineStateChange(StateMachine.StateChange change)
  {
    activation.Update();
  }
}
