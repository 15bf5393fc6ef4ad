/*
 * Runs the crafting screen, where the player spends a set number of lower-rarity cards and
 * wildcards, plus currency, to make a wildcard of a chosen rarity. A StateMachine component on the
 * same object drives the flow, and its state names (Inactive, WCSelection, CraftingOverview,
 * CardsSelection) decide which panel ActivationController shows. OnStateMachineStateChange
 * rebuilds the panel for each state it enters. The selection lives in three fields: selectedCards
 * holds the picked count per id, allCards holds the usable count per id, and numCardsSelected
 * holds the running total. Select and Unselect keep these in step and redraw the affected button.
 * CraftWildcard checks currency, turns the selection into concrete cards and wildcards through
 * GetCardsUsed, hands them to Crafting and then shows a rewards pop-up.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine.UI;

public class CraftingUI : Singleton<CraftingUI>
{
	/// <summary>
	/// Root object of the whole screen, shown or hidden by the first activation rule; the rewards
	/// pop-up is parented under it.
	/// </summary>
	public GameObject ui;

	public GameObject WCSelection;
	public GameObject CraftingOverview;
	public GameObject CardsSelection;

	public Button backButton;
	public Button shopButton;

	public GameObject OwnedWCList;
	public GameObject OwnedWCPrefab;

	public GameObject UncommonOverviewLayout;
	public GameObject RareOverviewLayout;
	public GameObject SuperRareOverviewLayout;
	public Transform WCOverviewPosition;
	public TMPro.TextMeshProUGUI OverviewText;
	public Button SelectCardsButton;
	public Button CraftingButton;
	public Image BaseCurrencyIcon;
	public TMPro.TextMeshProUGUI BaseCostText;
	public GameObject ExtraCurrencyGO;
	public Image ExtraCurrencyIcon;
	public TMPro.TextMeshProUGUI ExtraCostText;

	public TMPro.TextMeshProUGUI CardsSelectionText;
	public Transform WCCardsSelectionPosition;

	public Transform CardsSelectedList;
	public Transform CardsList;
	public ScrollRect CardsScrollRect;
	public Scrollbar CardsScrollbar;
	public Button ReadyButton;

	public GameObject cardProxyPrefab;
	public Sprite SelectedImage;
	public Sprite NotSelectedImage;

	public GameObject rewardsPopUpPrefab;

	/// <summary>
	/// Read from GetComponent in Awake, so the StateMachine must sit on the same GameObject; every
	/// panel change goes through its SendEvent.
	/// </summary>
	private StateMachine _SM;
	public StateMachine SM
	{
		get
		{
			return _SM;
		}
	}

	/// <summary>
	/// Holds show/hide rules for each panel, evaluated on every activation.Update call.
	/// </summary>
	private ActivationController activation = new ActivationController();

	/// <summary>
	/// Fetched from Crafting when the overview is built; Update, Select, UpdateCraftingStatus and
	/// CraftWildcard all read it, so it must be set before card selection runs.
	/// </summary>
	private Crafting.RarityRequirement craftingRequirement;

	/// <summary>
	/// Number of copies picked per id, covering both card config ids and wildcard ids; an id is
	/// added at zero on its first Select.
	/// </summary>
	private Dictionary<string, int> selectedCards = new Dictionary<string, int>();
	/// <summary>
	/// Upper bound per id for selectedCards, filled while card selection is built: the number of
	/// owned wildcards of that rarity, or the usable copies of a card.
	/// </summary>
	private Dictionary<string, int> allCards = new Dictionary<string, int>();
	/// <summary>
	/// Sum of the values in selectedCards; compared with numCardsRequired to enable the Ready and
	/// Crafting buttons.
	/// </summary>
	private int numCardsSelected = 0;

	private Wildcard SelectedWildcard = null;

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
		// The crafting root is visible only outside Inactive and while neither the shop (ShopOpen
		// state) nor gold conversion is open, so those screens show without crafting on top.
		activation.Add(ui, () => (_SM.CurrentState != "Inactive" && (ShopUI.Instance == null || Shop.Instance.SM.CurrentState != "ShopOpen") && (GoldConversion.Instance == null || !GoldConversion.Instance.IsOpen())));
		// Each sub-panel is tied to exactly one state name, so at most one of the three is active
		// at a time.
		activation.Add(WCSelection, () => _SM.CurrentState == "WCSelection");
		activation.Add(CraftingOverview, () => _SM.CurrentState == "CraftingOverview");
		activation.Add(CardsSelection, () => _SM.CurrentState == "CardsSelection");

		backButton.onClick.RemoveAllListeners();
		// From the first panel, back leaves crafting entirely; from deeper panels it steps back
		// through the state machine.
		backButton.onClick.AddListener(() =>
		{
			if(_SM.CurrentState == "WCSelection")
			{
				_SM.SendEvent("Deactivate");
			}
			else
			{
				_SM.SendEvent("Back");
			}
		});

		shopButton.onClick.RemoveAllListeners();
		shopButton.onClick.AddListener(() =>
		{
			Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "crafting");
		});

		ReadyButton.onClick.RemoveAllListeners();
		// Ready returns through Back; the overview that follows rebuilds its slots from the
		// current selection.
		ReadyButton.onClick.AddListener(() =>
		{
			_SM.SendEvent("Back");
		});

		CraftingButton.onClick.RemoveAllListeners();
		CraftingButton.onClick.AddListener(() =>
		{
			CraftWildcard();
		});

		// Brings the owned-card data up to date before any panel reads counts from CardManagement.
		if(CardManagement.Instance)
		{
			CardManagement.Instance.RefreshCollectionData();
		}
	}

	public void Activate()
	{
		_SM.SendEvent("Activate");
	}

	public bool IsActive()
	{
		return _SM.CurrentState != "Inactive";
	}

	void Update()
	{
		// Runs every frame so panels follow both state changes and the shop or gold-conversion
		// windows opening and closing.
		activation.Update();

		if(_SM.CurrentState == "CraftingOverview")
		{
			int amount = 0;
			switch(craftingRequirement.baseCurrency)
			{
				case Globals.ECurrency.Gold: 
					amount = Session.Instance.Player.Gold;
					break;
				case Globals.ECurrency.Gems: 
					amount = Session.Instance.Player.Gems;
					break;
			}
			// The cost turns red only when the selection is complete and the player is short. For
			// example, with a cost of 500, gold at 300 and 5 of 5 cards picked, it is red; with 4
			// of 5 picked it stays plain.
			if(amount < craftingRequirement.baseCost && numCardsSelected == craftingRequirement.numCardsRequired)
			{
				BaseCostText.text = string.Format("<color=#ff0000>{0}</color>", craftingRequirement.baseCost);
			}
			else
			{
				BaseCostText.text = string.Format("{0}", craftingRequirement.baseCost);
			}

			// amount is reused for the extra currency; the extra line is only refreshed when an
			// extra cost exists.
			if(craftingRequirement.extraCost > 0)
			{
				switch(craftingRequirement.extraCurrency)
				{
					case Globals.ECurrency.Gold: 
						amount = Session.Instance.Player.Gold;
						break;
					case Globals.ECurrency.Gems: 
						amount = Session.Instance.Player.Gems;
						break;
				}
				if(amount < craftingRequirement.extraCost && numCardsSelected == craftingRequirement.numCardsRequired)
				{
					ExtraCostText.text = string.Format("<color=#ff0000>{0}</color>", craftingRequirement.extraCost);
				}
				else
				{
					ExtraCostText.text = string.Format("{0}", craftingRequirement.extraCost);
				}
			}
		}
		else if(_SM.CurrentState == "CardsSelection")
		{
			// The scrollbar is shown only when the card list's preferred width is larger than the
			// visible scroll area.
			float listWidth = LayoutUtility.GetPreferredWidth(CardsList.transform as RectTransform);
			CardsScrollbar.gameObject.SetActive(listWidth > CardsScrollRect.GetComponent<RectTransform>().rect.width);
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Updates activation before rebuilding, so the newly entered panel is already active when
		// its children are created.
		activation.Update();

		if (change.To == "WCSelection")
		{
			SetUpWCSelection();
		}
		else if (change.To == "CraftingOverview")
		{
			SetUpCraftingOverview();
		}
		else if (change.To == "CardsSelection")
		{
			// Refreshes collection data so usable counts reflect any cards used by an earlier
			// craft.
			if(CardManagement.Instance)
			{
				CardManagement.Instance.RefreshCollectionData();
			}
			SetUpCardsSelection();
		}
	}

	/// <summary>
	/// Rebuilds the list of wildcard rarities with the owned count for each, and wipes any previous
	/// crafting selection so each visit starts empty.
	/// </summary>
	private void SetUpWCSelection()
	{
		//Clear previous selection
		foreach(Transform child in OwnedWCList.transform)
		{
			// Destroy removes the objects at the end of the frame, so the old buttons still exist
			// while the new ones are added.
			Destroy(child.gameObject);
		}

		List<Wildcard> templates = Singleton<ConfigResourceManager>.Instance.GetResources<Wildcard>();
		// Orders templates by ascending rarity so the buttons appear from lowest to highest.
		templates.Sort((x, y) => x.rarity < y.rarity? -1: 1);

		foreach(Wildcard wildcard in templates)
		{
			GameObject go = Instantiate(OwnedWCPrefab);
			go.transform.SetParent(OwnedWCList.transform, false);

			// The owned count counts every player wildcard of the same rarity as the template.
			List<Wildcard> ownedCards = Session.Instance.Player.Wildcards.FindAll(x => x.rarity == wildcard.rarity);
			OwnedWC card = go.GetComponent<OwnedWC>();
			card.numOwnedCards = ownedCards.Count;
			card.card = wildcard;
			card.Setup();
			
			Wildcard card_copy = wildcard;//Closure issue

			go.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
			go.GetComponentInChildren<Button>().onClick.AddListener(() =>
			{
				SelectedWildcard = card_copy;
				// A Common wildcard stores the selection but only shows an alert, so the flow
				// never reaches the overview for that rarity.
				if(card_copy.rarity == Card.ECardRarity.Common)
				{
					Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("CRAFTING_COMMON_WC_ALERT"), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)} );
				}
				else
				{
					_SM.SendEvent("WCSelected");
				}
			});
		}

		// Resets after the buttons are built; picking a wildcard later sets SelectedWildcard again
		// before WCSelected is sent.
		SelectedWildcard = null;
		craftingRequirement = null;
		numCardsSelected = 0;
		selectedCards.Clear();
		allCards.Clear();
	}

	/// <summary>
	/// Builds the summary for the chosen wildcard: the layout for its rarity, the requirement and
	/// explanation text, filled slots for the current selection, the currency icons and the
	/// Crafting button state.
	/// </summary>
	private void SetUpCraftingOverview()
	{
		if(SelectedWildcard == null)
		{
			return;
		}

		GameObject overviewLayout = null;
		// SSRare and SuperRare share the super-rare layout; each case turns the other two layouts
		// off.
		switch(SelectedWildcard.rarity)
		{
			case Card.ECardRarity.Uncommon:
				UncommonOverviewLayout.SetActive(true);
				RareOverviewLayout.SetActive(false);
				SuperRareOverviewLayout.SetActive(false);

				overviewLayout = UncommonOverviewLayout;

				break;
			case Card.ECardRarity.Rare:
				UncommonOverviewLayout.SetActive(false);
				RareOverviewLayout.SetActive(true);
				SuperRareOverviewLayout.SetActive(false);

				overviewLayout = RareOverviewLayout;

				break;
			case Card.ECardRarity.SSRare:
			case Card.ECardRarity.SuperRare:
				UncommonOverviewLayout.SetActive(false);
				RareOverviewLayout.SetActive(false);
				SuperRareOverviewLayout.SetActive(true);

				overviewLayout = SuperRareOverviewLayout;

				break;
		}

		// The requirement is read again on each visit, so the costs and required count always
		// match the chosen rarity.
		craftingRequirement = Crafting.Instance.GetRequirement(SelectedWildcard.rarity);

		SetUpWildcardPreview(WCOverviewPosition);

		string wildcardRarityLoc = StringExtension.Localise(string.Format("CARD_RARITY_{0}", SelectedWildcard.rarity.ToString().ToUpper()));
		// Casting to int and subtracting one picks the enum member just before the wildcard's
		// rarity, which is the rarity of the cards consumed.
		string cardRarityLoc = StringExtension.Localise(string.Format("CARD_RARITY_{0}", ((Card.ECardRarity)(((int)SelectedWildcard.rarity)-1)).ToString().ToUpper()));
		OverviewText.text = string.Format(StringExtension.Localise("CRAFTING_WC_EXPLAIN"), craftingRequirement.numCardsRequired, cardRarityLoc, wildcardRarityLoc);

		List<Card> cards = new List<Card>();
		List<Wildcard> wildcards = new List<Wildcard>();
		// Concrete items are resolved from selectedCards each time, so the slots reflect any
		// changes made in card selection.
		GetCardsUsed(cards, wildcards);

		int currentWC = 0;
		int currentCard = 0;
		// Each child of the layout is one slot, filled with wildcards first and then cards. With 3
		// slots, 1 wildcard and 1 card, slot 0 gets the wildcard, slot 1 the card and slot 2 stays
		// empty.
		foreach(Transform child in overviewLayout.transform)
		{
			// Clears the slot's earlier contents before it may be refilled.
			foreach(Transform object_child in child)
			{
				Destroy(object_child.gameObject);
			}

			if(currentWC < wildcards.Count)
			{
				Wildcard wildcard = wildcards[currentWC];

				GameObject go = Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
				// Shrinks the reward prefab so it fits the overview slot.
				go.transform.localScale = new Vector3(0.65f, 0.65f, 1f);
				go.transform.SetParent(child, false);
				// The click handler captures this per-iteration local, so each slot opens details
				// for its own item.
				go.GetComponentInChildren<WildcardButton>().Card = wildcard;

				go.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
				go.GetComponentInChildren<Button>().onClick.AddListener(() =>
				{
					ShowWildCardDetails(wildcard);
				});

				RewardUI rewardUI = go.GetComponent<RewardUI>();
				if(rewardUI)
				{
					rewardUI.SetQuantityActive(false);
				}

				currentWC++;
			}
			else if(currentCard < cards.Count)
			{
				Card card = cards[currentCard];

				GameObject go = Instantiate<GameObject>(Singleton<Globals>.Instance.cardRewardUIPrefab);
				go.transform.localScale = new Vector3(0.65f, 0.65f, 1f);
				go.transform.SetParent(child, false);
				go.GetComponentInChildren<CardButton>().SetCard(card);

				go.GetComponentInChildren<Button>().onClick.RemoveAllListeners();
				go.GetComponentInChildren<Button>().onClick.AddListener(() =>
				{
					ShowCardDetails(card);
				});

				RewardUI rewardUI = go.GetComponent<RewardUI>();
				if(rewardUI)
				{
					rewardUI.SetQuantityActive(false);
				}

				currentCard++;
			}
		}

		SelectCardsButton.onClick.RemoveAllListeners();
		SelectCardsButton.onClick.AddListener(() =>
		{
			_SM.SendEvent("SelectCards");
		});

		// Only Gems maps to the gem icon; any other currency uses the gold icon. The icon is
		// chosen by casting RewardType to an index into rewardSmallIcons.
		Reward.RewardType type = craftingRequirement.baseCurrency == Globals.ECurrency.Gems? Reward.RewardType.Gems: Reward.RewardType.Gold;
		BaseCurrencyIcon.sprite = Singleton<Globals>.Instance.rewardSmallIcons[((int)type)];
		if(craftingRequirement.extraCost > 0)
		{
			ExtraCurrencyGO.SetActive(true);
			type = craftingRequirement.extraCurrency == Globals.ECurrency.Gems? Reward.RewardType.Gems: Reward.RewardType.Gold;
			ExtraCurrencyIcon.sprite = Singleton<Globals>.Instance.rewardSmallIcons[((int)type)];
		}
		else
		{
			ExtraCurrencyGO.SetActive(false);
		}

		// Crafting is allowed only once exactly the required number of items is picked; otherwise
		// the button component is disabled and fully desaturated.
		if(numCardsSelected == craftingRequirement.numCardsRequired)
		{
			CraftingButton.enabled = true;
			CraftingButton.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
		}
		else
		{
			CraftingButton.enabled = false;
			CraftingButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
		}
	}

	/// <summary>
	/// Lists every item that can be spent for the chosen wildcard: a single entry for owned
	/// wildcards one rarity lower, then one lazily filled proxy per usable card. It then shows the
	/// preview and the progress indicators.
	/// </summary>
	private void SetUpCardsSelection()
	{
		foreach(Transform child in CardsList)
		{
			Destroy(child.gameObject);
		}

		//Add wildcards
		List<Wildcard> wildcards = Session.Instance.Player.Wildcards.FindAll(x => x.rarity == SelectedWildcard.rarity-1);
		
		// All owned wildcards of the lower rarity share one entry built from the first; its count
		// shows the total, for example "3", or "2/3" once two are picked.
		if(wildcards.Count > 0)
		{
			GameObject wcGo = Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
			WildcardButton wildCard = wcGo.GetComponentInChildren<WildcardButton>();
			wildCard.Card = wildcards[0];
			wcGo.transform.SetParent(CardsList, false);
			RewardUI rewardUI = wcGo.GetComponent<RewardUI>();
			if(rewardUI)
			{
				rewardUI.SetQuantityActive(false);
			}

			// The count badge appears only when more than one wildcard is owned.
			wildCard.amountLeft.SetActive(wildcards.Count > 1);
			TMPro.TextMeshProUGUI quantityText = wildCard.amountLeft.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
			if(quantityText != null && wildcards.Count > 1)
			{
				if(selectedCards.ContainsKey(wildcards[0].Id) && selectedCards[wildcards[0].Id] > 0)
				{
					quantityText.text = string.Format("{0}/{1}", selectedCards[wildcards[0].Id], wildcards.Count);
				}
				else
				{
					quantityText.text = string.Format("{0}", wildcards.Count);
				}
			}

			wildCard.GetComponent<Button>().onClick.RemoveAllListeners();
			wildCard.GetComponent<Button>().onClick.AddListener(() =>
			{
				Select(wcGo);
			});
			// Remove and the selected marker appear only while at least one of this entry is
			// picked.
			wildCard.removeButton.gameObject.SetActive(selectedCards.ContainsKey(wildcards[0].Id) && selectedCards[wildcards[0].Id] > 0);
			wildCard.removeButton.onClick.RemoveAllListeners();
			wildCard.removeButton.onClick.AddListener(() =>
			{
				Unselect(wcGo);
			});
			wildCard.selected.SetActive(selectedCards.ContainsKey(wildCard.Card.Id) && selectedCards[wildCard.Card.Id] > 0);
			// The entry greys out once every owned copy is picked.
			if(selectedCards.ContainsKey(wildcards[0].Id) && selectedCards[wildcards[0].Id] >= allCards[wildcards[0].Id])
			{
				wildCard.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
			}
			else
			{
				wildCard.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
			}

			// The cap for this id is the number of owned lower-rarity wildcards, so Select accepts
			// at most that many.
			allCards[wildcards[0].Id] = wildcards.Count;
		}

		//Add cards
		List<Card> cards = CardManagement.Instance.GetCardsForCrafting((Card.ECardRarity)(int)(SelectedWildcard.rarity-1));
		foreach(Card card in cards)
		{
			// The cap is stored before the proxy is built, because OnButtonVisible reads it when
			// the card first becomes visible.
			allCards[card.Id] = CardManagement.Instance.GetNumOwnedAndUsable(card);
			GameObject proxy = Instantiate(cardProxyPrefab);
			proxy.GetComponent<CardButtonProxy>().ParentRectTransform = CardsList.GetComponent<RectTransform>();
			proxy.transform.SetParent(CardsList, false);
			proxy.GetComponent<CardButtonProxy>().Content = card;
			// The proxy calls this when it becomes visible, and only then is the card button
			// configured by OnButtonVisible.
			proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () =>
				{
					OnButtonVisible(proxy);
				};
		}
		// Scrolls the list back to its start for each new visit.
		CardsScrollRect.horizontalNormalizedPosition = 0.0f;

		SetUpWildcardPreview(WCCardsSelectionPosition);
		string rarityLoc = StringExtension.Localise(string.Format("CARD_RARITY_{0}", SelectedWildcard.rarity.ToString().ToUpper()));
		CardsSelectionText.text = string.Format(StringExtension.Localise("CRAFTING_SELECT_CARDS"), rarityLoc);

		// Draws the progress indicators and the Ready button for the selection carried over from
		// earlier visits.
		UpdateCraftingStatus();
	}

	/// <summary>
	/// Replaces whatever is under parent with a single display of the selected wildcard, with its
	/// quantity label hidden.
	/// </summary>
	private void SetUpWildcardPreview(Transform parent)
	{
		foreach(Transform child in parent)
		{
			Destroy(child.gameObject);
		}

		GameObject go = Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
		go.GetComponentInChildren<WildcardButton>().Card = SelectedWildcard;
		go.transform.SetParent(parent, false);
		RewardUI rewardUI = go.GetComponent<RewardUI>();
		if(rewardUI)
		{
			rewardUI.SetQuantityActive(false);
		}
	}

	/// <summary>
	/// Updates the progress slots under CardsSelectedList and the Ready button. For 5 required, 2
	/// picked and 6 slots, slots 0-1 use the selected sprite, 2-4 the empty sprite and 5 is hidden.
	/// </summary>
	private void UpdateCraftingStatus()
	{
		//Update status
		int childIndex = 0;
		foreach(Transform child in CardsSelectedList)
		{
			if(childIndex < numCardsSelected)
			{
				child.gameObject.SetActive(true);
				Image img = child.GetComponent<Image>();
				if(img)
				{
					img.sprite = SelectedImage;
				}
			}
			else if(childIndex < craftingRequirement.numCardsRequired)
			{
				child.gameObject.SetActive(true);
				Image img = child.GetComponent<Image>();
				if(img)
				{
					img.sprite = NotSelectedImage;
				}
			}
			else
			{
				child.gameObject.SetActive(false);
			}
			childIndex++;
		}

		if(numCardsSelected == craftingRequirement.numCardsRequired)
		{
			ReadyButton.enabled = true;
			ReadyButton.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
			// Adds the pulse effect only once, however many times the selection reaches the
			// required count.
			if(ReadyButton.gameObject.GetComponent<UIPulse>() == null)
			{
				ReadyButton.gameObject.AddComponent<UIPulse>();
			}
		}
		else
		{
			ReadyButton.enabled = false;
			ReadyButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
			Destroy(ReadyButton.gameObject.GetComponent<UIPulse>());
		}
	}

	/// <summary>
	/// Configures a card button when its proxy scrolls into view, restoring its count, remove
	/// button, selected marker and greying from the current selection.
	/// </summary>
	private void OnButtonVisible(GameObject proxy)
	{
		CardButtonProxy proxyComponent = proxy.GetComponent<CardButtonProxy>();
		if(proxyComponent.Content == null)
		{
			return;
		}

		CardButton cardButton = proxy.GetComponentInChildren<CardButton>();

		cardButton.SetCard(proxyComponent.Content);

		cardButton.levelAndXP.SetActive(true);

		// Uses the usable count stored in allCards for this card id when card selection was set
		// up.
		int cardQuantity = allCards[proxyComponent.Content.Id];
		cardButton.quantity.SetActive(cardQuantity > 1);
		TMPro.TextMeshProUGUI quantityText = cardButton.quantity.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
		if(quantityText != null && cardQuantity > 1)
		{
			if(selectedCards.ContainsKey(proxyComponent.Content.Id) && selectedCards[proxyComponent.Content.Id] > 0)
			{
				quantityText.text = string.Format("{0}/{1}", selectedCards[proxyComponent.Content.Id], cardQuantity);
			}
			else
			{
				quantityText.text = string.Format("{0}", cardQuantity);
			}
		}

		cardButton.removeButton.gameObject.SetActive(selectedCards.ContainsKey(proxyComponent.Content.Id) && selectedCards[proxyComponent.Content.Id] > 0);
		cardButton.removeButton.onClick.RemoveAllListeners();
		cardButton.removeButton.onClick.AddListener(() =>
		{
			Unselect(proxy);
		});

		cardButton.selected.SetActive(selectedCards.ContainsKey(proxyComponent.Content.Id) && selectedCards[proxyComponent.Content.Id] > 0);
		if(selectedCards.ContainsKey(proxyComponent.Content.Id) && selectedCards[proxyComponent.Content.Id] >= allCards[proxyComponent.Content.Id])
		{
			cardButton.Desaturate = true;
		}
		else
		{
			cardButton.Desaturate = false;
		}

		// Listeners are cleared first, so repeated visibility callbacks never stack duplicate
		// Select calls.
		Button b = cardButton.GetComponent<Button>();
		if(b != null)
		{
			b.interactable = true;
			b.onClick.RemoveAllListeners();
			b.onClick.AddListener(() =>
			{
				Select(proxy);
			});
		}
	}

	/// <summary>
	/// Adds one copy of the item behind go to the selection. It refuses once the total equals the
	/// required count, or once this id has reached its cap; for example, with 2 owned copies and 2
	/// picked, the click is ignored.
	/// </summary>
	private void Select(GameObject go)
	{
		if(numCardsSelected == craftingRequirement.numCardsRequired)
		{
			return;
		}

		// A CardButtonProxy marks a card entry; anything else is treated as the wildcard entry.
		string id;
		if(go.GetComponent<CardButtonProxy>() != null)
		{
			id = go.GetComponent<CardButtonProxy>().Content.Id;
		}
		else
		{
			id = go.GetComponentInChildren<WildcardButton>().Card.Id;
		}

		if(!selectedCards.ContainsKey(id))
		{
			selectedCards[id] = 0;
		}

		if(selectedCards[id] >= allCards[id])
		{
			return;
		}

		selectedCards[id]++;
		numCardsSelected++;

		OnSelectionUpdated(go);
	}

	/// <summary>
	/// Removes one copy of the item behind go; it does nothing when that id has no picks, so
	/// numCardsSelected cannot go below zero.
	/// </summary>
	private void Unselect(GameObject go)
	{
		string id;
		if(go.GetComponent<CardButtonProxy>() != null)
		{
			id = go.GetComponent<CardButtonProxy>().Content.Id;
		}
		else
		{
			id = go.GetComponentInChildren<WildcardButton>().Card.Id;
		}

		if(!selectedCards.ContainsKey(id) || selectedCards[id] == 0)
		{
			return;
		}

		selectedCards[id]--;
		numCardsSelected--;

		OnSelectionUpdated(go);
	}

	/// <summary>
	/// Redraws the card or wildcard entry that changed with the same count, remove, marker and grey
	/// rules used at setup, then refreshes the overall status.
	/// </summary>
	private void OnSelectionUpdated(GameObject go)
	{
		if(go.GetComponent<CardButtonProxy>())
		{
			CardButtonProxy proxyComponent = go.GetComponent<CardButtonProxy>();

			CardButton cardButton = go.GetComponentInChildren<CardButton>();
			if(selectedCards[proxyComponent.Content.Id] > 0)
			{
				cardButton.quantity.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text = string.Format("{0}/{1}", selectedCards[proxyComponent.Content.Id], allCards[proxyComponent.Content.Id]);
			}
			else
			{
				cardButton.quantity.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text = string.Format("{0}", allCards[proxyComponent.Content.Id]);
			}
			cardButton.removeButton.gameObject.SetActive(selectedCards.ContainsKey(proxyComponent.Content.Id) && selectedCards[proxyComponent.Content.Id] > 0);
			cardButton.selected.SetActive(selectedCards.ContainsKey(proxyComponent.Content.Id) && selectedCards[proxyComponent.Content.Id] > 0);
			if(selectedCards.ContainsKey(proxyComponent.Content.Id) && selectedCards[proxyComponent.Content.Id] >= allCards[proxyComponent.Content.Id])
			{
				cardButton.Desaturate = true;
			}
			else
			{
				cardButton.Desaturate = false;
			}
		}
		else
		{
			WildcardButton wildcard = go.GetComponentInChildren<WildcardButton>();
			TMPro.TextMeshProUGUI quantityText = wildcard.amountLeft.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
			if(selectedCards.ContainsKey(wildcard.Card.Id) && selectedCards[wildcard.Card.Id] > 0)
			{
				quantityText.text = string.Format("{0}/{1}", selectedCards[wildcard.Card.Id], allCards[wildcard.Card.Id]);
			}
			else
			{
				quantityText.text = string.Format("{0}", allCards[wildcard.Card.Id]);
			}
			wildcard.removeButton.gameObject.SetActive(selectedCards.ContainsKey(wildcard.Card.Id) && selectedCards[wildcard.Card.Id] > 0);
			wildcard.selected.SetActive(selectedCards.ContainsKey(wildcard.Card.Id) && selectedCards[wildcard.Card.Id] > 0);
			if(selectedCards.ContainsKey(wildcard.Card.Id) && selectedCards[wildcard.Card.Id] >= allCards[wildcard.Card.Id])
			{
				wildcard.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
			}
			else
			{
				wildcard.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
			}
		}

		UpdateCraftingStatus();
	}

	/// <summary>
	/// Turns the counts in selectedCards into concrete items. An id matching a player wildcard adds
	/// that wildcard once per pick; any other id is treated as a card config id and resolved to
	/// that many owned copies.
	/// </summary>
	private void GetCardsUsed(List<Card> cards, List<Wildcard> wildcards)
	{
		// Collects the PersistenceIds already chosen, so a second pick of the same config id asks
		// CardManagement for a different copy.
		HashSet<string> persistentIds = new HashSet<string>();
		foreach(var selectedCard in selectedCards)
		{
			int playerWildcard = Session.Instance.Player.Wildcards.FindIndex(x => x.Id == selectedCard.Key);
			if(playerWildcard > -1)
			{
				for(int i = 0; i < selectedCard.Value; i++)
				{
					wildcards.Add(Session.Instance.Player.Wildcards[playerWildcard]);
				}
			}
			else
			{
				for(int i = 0; i < selectedCard.Value; i++)
				{
					Card card = CardManagement.Instance.GetCardForCrafting(selectedCard.Key, persistentIds);
					if(card)
					{
						cards.Add(card);
						persistentIds.Add(card.PersistenceId);
					}
					else
					{
						// When no further copy is found, the item is skipped, so the lists may
						// hold fewer items than were picked.
						APPDebug.LogError("Crafting - Couldn't find more cards with config id: " + selectedCard.Key);
					}
				}
			}
		}
	}

	/// <summary>
	/// Runs when the Crafting button is pressed. It checks the base cost, then any extra cost; when
	/// short, it offers the matching way to get currency. Otherwise it resolves the selection and
	/// asks Crafting to craft the wildcard.
	/// </summary>
	private void CraftWildcard()
	{
		//Check if we have enough currency
		bool hasEnoughCurrency = true;
		string message = string.Empty;
		Action buyAction = null;
		switch(craftingRequirement.baseCurrency)
		{
			case Globals.ECurrency.Gold: 
				if(Session.Instance.Player.Gold < craftingRequirement.baseCost)
				{
					hasEnoughCurrency = false;
					message = StringExtension.Localise("NOT_ENOUGH_GOLD_USE_CONVERSION");
					buyAction = () =>
					{
						GoldConversion.Instance.Open();
					};
				}
				break;
			case Globals.ECurrency.Gems: 
				if(Session.Instance.Player.Gems < craftingRequirement.baseCost)
				{
					hasEnoughCurrency = false;
					message = StringExtension.Localise("NOT_ENOUGH_GEMS_USE_SHOP");
					buyAction = () =>
					{
						Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "crafting");
					};
				}
				break;
		}

		// For the extra cost, the gold check applies only if the base check passed, while the gem
		// check replaces any earlier message and action.
		if(craftingRequirement.extraCost > 0)
		{
			switch(craftingRequirement.extraCurrency)
			{
				case Globals.ECurrency.Gold: 
					if(Session.Instance.Player.Gold < craftingRequirement.extraCost && hasEnoughCurrency)
					{
						hasEnoughCurrency = false;
						message = StringExtension.Localise("NOT_ENOUGH_GOLD_USE_CONVERSION");
						buyAction = () =>
						{
							GoldConversion.Instance.Open();
						};
					}
					break;
				case Globals.ECurrency.Gems: 
					if(Session.Instance.Player.Gems < craftingRequirement.extraCost)
					{
						hasEnoughCurrency = false;
						message = StringExtension.Localise("NOT_ENOUGH_GEMS_USE_SHOP");
						buyAction = () =>
						{
							Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "crafting");
						};
					}
					break;
			}
		}

		//Show pop up for not enough currency
		if(!hasEnoughCurrency)
		{
			// Yes runs the buy action chosen above, either gold conversion or the gem shop, and No
			// only closes the box.
			Singleton<MessageBoxManager>.Instance.Enqueue(message, false, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonDataAction(StringExtension.Localise("FE_YES"), (MessageBox.ButtonData o) => 
					{
						buyAction.Invoke();
					}, MessageBox.ButtonData.ButtonType.Generic),
				new MessageBox.ButtonData(StringExtension.Localise("FE_NO"), MessageBox.ButtonData.ButtonType.Cancel)
			});
		}
		else
		{
			List<Card> cards = new List<Card>();
			List<Wildcard> wildcards = new List<Wildcard>();
			GetCardsUsed(cards, wildcards);

			// Crafts only when the resolved items match the required count, which also catches
			// cards lost during resolution.
			if(cards.Count + wildcards.Count == craftingRequirement.numCardsRequired)
			{
				// The rewards pop-up is shown from Crafting's completion callback rather than
				// right away.
				Crafting.Instance.CraftWildcard(SelectedWildcard, cards, wildcards, () =>
				{
					ShowRewardsPopUp();
				});
			}
			else
			{
				APPDebug.LogError("Trying to craft a wildcard when not all cards required have been selected");
			}
		}
	}

	/// <summary>
	/// Sends Back, then shows the rewards under the crafting root from Crafting's reward category,
	/// and clears that category after the pop-up has been built.
	/// </summary>
	private void ShowRewardsPopUp()
	{
		_SM.SendEvent("Back");

		GameObject rewards_ui_go = Instantiate<GameObject>(rewardsPopUpPrefab);
		RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
		if(rewards_ui)
		{
			rewards_ui.transform.SetParent(ui.transform, false);
			rewards_ui.GenerateUI(Crafting.Instance.rewardCategory);
			rewards_ui.SetupDismissButtons(() =>
			{
				Destroy(rewards_ui_go);
			});
		}

		ReceivedRewardsManager.Instance.Clear(Crafting.Instance.rewardCategory);
	}

	/// <summary>
	/// Opens a card details window over this screen. Tapping the window or its continue button, or
	/// closing it through ButtonInputManager, destroys it.
	/// </summary>
	private void ShowCardDetails(Card card)
	{
		GameObject go = Instantiate(Globals.GetGlobals().cardDetailsWindow);
		go.transform.SetParent(transform, false);
		go.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
		go.GetComponent<CardDetails>().Card = card;
		go.GetComponent<Button>().onClick.AddListener(() =>
			{
				Destroy(go);
			});
		go.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() =>
			{
				Destroy(go);
			});
		Singleton<ButtonInputManager>.Instance.AddUIToClose(go.GetComponent<CardDetails>());
		go.GetComponent<CardDetails>().onClose = () =>
			{
				Destroy(go);
			};
	}

	/// <summary>
	/// Opens a wildcard details window that is destroyed by tapping it or its continue button.
	/// </summary>
	private void ShowWildCardDetails(Wildcard card)
	{
		GameObject go = Instantiate(Singleton<Globals>.Instance.wildcardDetailsWindow);
		go.transform.SetParent(transform, false);
		go.GetComponent<WildCardDetails>().Card = card;
		go.GetComponent<Button>().onClick.AddListener(() =>
			{
				Destroy(go);
			});
		go.GetComponent<WildCardDetails>().tapToContinue.onClick.AddListener(() =>
			{
				Destroy(go);
			});
	}

}
