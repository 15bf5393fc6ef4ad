/*
 * Wires a refresh button to BountyManager.RefreshBounties and shows the refresh cost from
 * BountyLoot. Every frame it copies the new-bounties timer text from BountiesUI.
 */
using TMPro;

using UnityEngine;
using UnityEngine.UI;

public class ClearedBountiesButton : MonoBehaviour
{
  public TextMeshProUGUI RemainingTimeText;
  public Button RefreshBountiesButton;
  public TextMeshProUGUI RefreshBountiesCost;

  private long RemainingTime;
  private bool RemainingTimeIsDirty;

  public void Initialise(long remainingTime)
  {
    RemainingTime = remainingTime;
    if (RefreshBountiesButton != null)
    {
      // Clears any earlier listeners first, so repeated Initialise calls leave one click handler
      // rather than stacking them.
      RefreshBountiesButton.onClick.RemoveAllListeners();
      RefreshBountiesButton.onClick.AddListener(HandleRefreshClicked);
    }

    RefreshBountiesCost.text = Singleton<BountyLoot>.Instance.RefreshBountiesCost.ToString();
  }

  private void HandleRefreshClicked()
  {
    Singleton<BountyManager>.Instance.RefreshBounties(null);
  }

  public void Update()
  {
    // Mirrors BountiesUI's timer text each frame rather than counting down on its own.
    RemainingTimeText.text = Singleton<BountiesUI>.Instance.NewBountiesTimerText.text;
  }
}
