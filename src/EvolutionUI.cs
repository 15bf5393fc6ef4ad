using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The apothecary's evolution screen, driven by a state machine with the states Inactive,
/// CardList (the player's cards that are ready to evolve) and Details (one card, its evolution
/// cost and the duplicates to be used). Before an evolution it keeps the card's maximum value and
/// perk chance, so the result screen can show "before -> after".
/// </summary>
public class EvolutionUI : Singleton<EvolutionUI>
{
	public GameObject ui;
	public GameObject cardList;
	public GameObject details;
	public Transform cardContainer;
	public GameObject cardButtonPrefab;
	public Button evolveButton;
	public Button backButton;

	private StateMachine _SM;
	public StateMachine SM
	{
		get
		{
			return _SM;
		}
	}

	public Card SelectedCard { get; private set; }

	/// <summary>
	/// Values of the selected card at its last level, taken as the evolve button is pressed.
	/// </summary>
	public int PreviousMaxValue { get; private set; }
	public int PreviousPerkTriggerChance { get; private set; }

	/// <summary>
	/// Ids of the duplicates (card persistence ids or wildcard ids) given up for the evolution.
	/// </summary>
	private List<string> dupes = new List<string>();

	private ActivationController activation = new ActivationController();

	override protected void Awake()
	{
		base.Awake();

		_SM = GetComponent<StateMachine>();
	}

	override protected bool Persistent
	{
		get
		{
			return false;
		}
	}

	void Start()
	{
		activation.Add(ui, () => _SM.CurrentState != "Inactive");
		activation.Add(cardList, () => _SM.CurrentState == "CardList");
		activation.Add(details, () => _SM.CurrentState == "Details");

		backButton.onClick.RemoveAllListeners();
		backButton.onClick.AddListener(() => _SM.SendEvent("Back"));

		evolveButton.onClick.RemoveAllListeners();
		evolveButton.onClick.AddListener(() =>
		{
			if (SelectedCard)
			{
				int buffed_value = 0;
				int max_value = 0;
				bool is_percentage = false;
				SelectedCard.GetValue(Singleton<CardManager>.Instance.GetTotalLevels(SelectedCard.CardRarity) - 1, ref max_value, ref buffed_value, ref is_percentage);
				PreviousMaxValue = max_value;
				PerkActivator perk = SelectedCard.GetComponent<PerkActivator>();
				PreviousPerkTriggerChance = perk ? perk.GetProbability(SelectedCard.Level) : 0;
				_SM.SendEvent("Evolve");
			}
		});
	}

	void Update()
	{
		activation.Update();
	}

	public bool IsActive()
	{
		return _SM.CurrentState != "Inactive";
	}

	/// <summary>
	/// Opens on the given card's details, or on the card list when card is null.
	/// </summary>
	public void Open(Card card)
	{
		_SM.SendEvent("CardList");
		if (card != null)
		{
			SelectCard(card);
		}
	}

	public void Deactivate()
	{
		_SM.SendEvent("Deactivate");
	}

	public void SelectCard(Card card)
	{
		SelectedCard = card;
		dupes.Clear();
		_SM.SendEvent("Details");
	}

	/// <summary>
	/// Uses new_id instead of old_id among the duplicates given up.
	/// </summary>
	public void SwapCards(string old_id, string new_id)
	{
		int i = dupes.IndexOf(old_id);
		if (i >= 0)
		{
			dupes[i] = new_id;
		}
		else
		{
			dupes.Add(new_id);
		}
		RefreshUI();
	}

	public void SetButtonsActive(bool active)
	{
		evolveButton.interactable = active;
		backButton.interactable = active;
	}

	public void RefreshUI()
	{
		evolveButton.interactable = SelectedCard != null && SelectedCard.IsReadyToEvolve;
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();

		if (change.To == "CardList")
		{
			FillCardList();
		}
		else if (change.To == "Details")
		{
			RefreshUI();
		}
	}

	private void FillCardList()
	{
		foreach (Transform child in cardContainer)
		{
			Destroy(child.gameObject);
		}

		foreach (Card card in Singleton<Session>.Instance.Player.Collection)
		{
			if (!card.IsReadyToEvolve)
			{
				continue;
			}

			GameObject go = Instantiate(cardButtonPrefab);
			go.transform.SetParent(cardContainer, false);
			CardButton button = go.GetComponentInChildren<CardButton>();
			button.SetCard(card);
			Card captured = card;
			go.GetComponentInChildren<Button>().onClick.AddListener(() => SelectCard(captured));
		}
	}
}
