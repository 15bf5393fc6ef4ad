/*
 * Shows the summary of one Catacombs floor and opens that floor's milestone rewards. Setting Level
 * clears and rebuilds the enemy element icons, then fills the text fields from the matching entry
 * in the Catacombs singleton's levels list. The rewards button first makes this floor the chosen
 * level. It then waits until the end of the frame before it activates the
 * MilestoneRewardsController on the Catacombs object.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

public class CatacombsFloorUI : MonoBehaviour
{
  public TextMeshProUGUI title;
  public Transform elementContainer;
  public TextMeshProUGUI fame;
  public TextMeshProUGUI partySize;
  public TextMeshProUGUI dungeons;
  public TextMeshProUGUI battles;
  public TextMeshProUGUI bestScore;
  public Button rewards;
  public Image elementPrefab;

	/// <summary>
	/// Starts at -1, which is not a valid index, so Level must be set before anything reads the
	/// level data.
	/// </summary>
	private int level = -1;
	public int Level
  {
    get { return level; }
    // Each assignment rebuilds the whole display, even when the value is unchanged.
    set
    {
      level = value;
      Refresh();
    }
  }

  private void Start()
  {
    rewards.onClick.AddListener(() => ShowRewards());
  }

  private void Refresh()
  {
    // Level must be a valid index into levels, or this lookup throws.
    Catacombs.CatacombsLevel catacombsLevel = Singleton<Catacombs>.Instance.levels[level];

    // Elements
    foreach (Transform child in elementContainer)
      GameObject.Destroy(child.gameObject);
    // Collects the elements of every dungeon on the floor into a set, so each element gets one
    // icon; two dungeons that both have the same element show it once.
    var elements = new HashSet<Card.ECardElement>();
    foreach (var dungeon in catacombsLevel.dungeons)
      dungeon.EnemyElements.ForEach(x => elements.Add(x));
    foreach (var element in elements)
      if(element != Card.ECardElement.Neutral)
      {
        var sprite = CardManager.Instance.GetElementIcon(element);
        var go = GameObject.Instantiate(elementPrefab.gameObject);
        go.GetComponent<Image>().sprite = sprite;
        go.transform.SetParent(elementContainer, false);
      }

    title.text = catacombsLevel.name.Localise();
    // The stored requirement is shown plus one; a fameLevelRequired of 4 is displayed as 5, the
    // same offset the floor-locked message uses.
    fame.text = (catacombsLevel.fameLevelRequired + 1).ToString();
    partySize.text = catacombsLevel.partySize.ToString();
    dungeons.text = catacombsLevel.dungeons.Count.ToString();
    battles.text = Singleton<Catacombs>.Instance.GetTotalWaves(level).ToString();
    bestScore.text = Singleton<Catacombs>.Instance.GetMaxScore(level).ToString();
  }

  private void ShowRewards()
  {
    Singleton<Catacombs>.Instance.ChooseLevel(level);
    // Hacky, but needed so the Catacomb UI will not popped into view before the UiState is set to "ShowingRewards". Use of EndOfFrame is still not guaranteed anyway so unity doesn't even quite respect it.
    StartCoroutine(ShowRewardsAtEndOfFrame());
  }

  private IEnumerator ShowRewardsAtEndOfFrame()
  {
    yield return new WaitForEndOfFrame();
    // The argument is true only while an attempt is already in progress.
    Singleton<Catacombs>.Instance.GetComponent<MilestoneRewardsController>().ActivateUI(Singleton<Catacombs>.Instance.CurrentAttempt != null);
  }
}
