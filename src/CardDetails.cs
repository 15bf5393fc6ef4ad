/*
 * Shows one card's detail panel and its sale flow. Setting Card passes the card to the shared
 * detail elements and calls Refresh, which shows or hides the upgrade, merge, sell and
 * sell-duplicates controls according to the display mode, deck membership, evolution and duplicate
 * count. Selling first runs the Sell coroutine, which fills a preview from GetGemsForSale,
 * GetEvoMaterials, GetResultingFeeders and GetResultingCards and binds the confirm button to those
 * totals. ConfirmSell then sends a "sell_card" packet, and its validate callback applies the
 * rewards locally only when the server's gems and fragments match the preview.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CardDetails : MonoBehaviour, IBackButtonClosable
{
	public Button mergeButton;
	public Button upgradeButton;
	public Button sellDupesButton;
	public Button sellButton;
	public UnityEngine.UI.Slider dupesSlider;
	public TMPro.TextMeshProUGUI minDupes;
	public TMPro.TextMeshProUGUI maxDupes;
	public CardDetailsSharedElements detailsElements;
	public GameObject dupesSection;
	public TMPro.TextMeshProUGUI dupesMessage;
	public GameObject sliderSection;
	public GameObject rewardsPrefab;
	public GameObject sellPreview;
	public RewardCollection rewardCollection;
	public GameObject rewardLayout;
	public Button confirmSellButton;
	public TMPro.TextMeshProUGUI sellTitle;
	public Button tapToContinue;
	public Button evolveMoreButton;
	public Button toCardManagementButton;

	/// <summary>
	/// Invoked by Close and left to the owner to assign; Close does nothing while it is null.
	/// </summary>
	public System.Action onClose;

	/// <summary>
	/// Taken from or added to this object in Awake; Refresh sets its alpha to zero and Update fades
	/// it back in, so it must exist before either runs.
	/// </summary>
	private CanvasGroup mainCanvas;
	private Card card;

	public void Close()
	{
		if(onClose != null)
			onClose();
	}

	[AdvancedInspector.Inspect]
	public Card Card
	{
		get { return card; }
		// Every assignment, null included, calls Refresh, so ConfirmSell's Card = null also resets
		// the panel's alpha and pushes null into detailsElements.
		set
		{ 
			card = value;
			detailsElements.Card = value;
			Refresh();
		}
	}

	void Awake()
	{
		mainCanvas = gameObject.GetComponent<CanvasGroup>();
		if (mainCanvas == null)
		{
			mainCanvas = gameObject.AddComponent<CanvasGroup>();
		}	
	}

	/// <summary>
	/// Any listeners already on the merge button are removed first, so each click runs only the
	/// handler below.
	/// </summary>
	void Start()
	{
		upgradeButton.onClick.AddListener(() => { Upgrade(); });

		if (mergeButton)
		{

			mergeButton.onClick.RemoveAllListeners();

			mergeButton.onClick.AddListener(() => {

				// Only a card at evolution level 0 opens the merge screen; evolved cards get a
				// message instead, matching the desaturated button Refresh shows for them.
				if(Card.EvolutionLevel == 0)
				{
					OpenMergeScreen();
				}
				else
				{
					Singleton<MessageBoxManager>.Instance.Enqueue("MERGING_NOT_AVAILABLE".Localise(), true, new List<MessageBox.ButtonData>(){ new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)}, null, null, null);
				}
			});

		}
	}

	/// <summary>
	/// Lerping by deltaTime * 20 each frame closes most of the gap in a few frames, so the panel
	/// fades toward 1 once the card button reports it is ready and toward 0 otherwise.
	/// </summary>
	void Update()
	{
		float target_alpha = 0;
		if(detailsElements != null && detailsElements.cardButton  && detailsElements.cardButton.isReadyToDisplay)
			target_alpha = 1;

		mainCanvas.alpha = Mathf.Lerp(mainCanvas.alpha, target_alpha, Time.deltaTime * 20);
	}

	public void Refresh()
	{
		// Hidden at once so that Update fades the panel back in only after the card button is
		// ready to display again.
		mainCanvas.alpha = 0;

		if(Card != null)
		{
			Singleton<CardManagement>.Instance.RefreshCardButtons(true);

			detailsElements.Refresh();

			// Pack opening, evolution result and maxed-out views show only the card, so every sell
			// and upgrade control is hidden there.
			if (detailsElements.mode == CardDetailsSharedElements.Mode.CardPackOpening || detailsElements.mode == CardDetailsSharedElements.Mode.EvolutionResult || detailsElements.mode == CardDetailsSharedElements.Mode.MaxedOut)
			{
				dupesSection.SetActive(false);
				dupesMessage.gameObject.SetActive(false);
				upgradeButton.gameObject.SetActive(false);
				sellButton.gameObject.SetActive(false);
			}
			else
			{
				sellPreview.SetActive(false);
				sellButton.gameObject.SetActive(true);

				if (mergeButton)
				{
					// The merge button is shown only for legendary cards in the equipable list,
					// fully coloured at evolution level 0 and desaturated otherwise.
					if (this.Card.IsLegendary() && Singleton<CardManagement>.Instance.EquipableCards.Contains(this.Card))
					{
						mergeButton.gameObject.SetActive(true);

						if(Card.EvolutionLevel == 0)
						{
							mergeButton.GetComponent<UIDesaturate>().SetDesaturation(0);
						}
						else
						{
							mergeButton.GetComponent<UIDesaturate>().SetDesaturation(1);
						}
					}
					else
					{
						mergeButton.gameObject.SetActive(false);
					}
				}

				// Cards in a deck or already evolved get a single sell button; upgrade stays
				// visible while the card can still level up or evolve further.
				if(Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(this.Card) || Card.EvolutionLevel > 0)
				{
					dupesSection.SetActive(false);
					dupesMessage.gameObject.SetActive(false);
					sellButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = "INVENTORY_SELL".Localise();
					upgradeButton.gameObject.SetActive(Card.CanLevelUp || !Card.IsMaxEvolutionLevel);
				}
				else if(Singleton<CardManagement>.Instance.EquipableCards.Contains(this.Card))
				{
					dupesSection.SetActive(false);
					dupesMessage.gameObject.SetActive(false);
					upgradeButton.gameObject.SetActive(true);
					sellButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = "INVENTORY_SELL".Localise();
				}
				else
				{
					// A card that is neither in a deck, evolved nor equipable is treated as a
					// duplicate, so only the sell-duplicates section is shown.
					dupesSection.SetActive(true);
					dupesMessage.gameObject.SetActive(true);
					upgradeButton.gameObject.SetActive(false);
					sellButton.gameObject.SetActive(false);

					int num_dupes = Singleton<CardManagement>.Instance.Duplicates.FindAll(x => x.Id == Card.Id).Count;

					// With several copies the slider runs from 1 to the copy count and starts at
					// the maximum; with one copy it is pinned at 1 and hidden, so SellDupes falls
					// back to a count of 1.
					if(num_dupes > 1)
					{
						sliderSection.SetActive(true);

						dupesSlider.minValue = 1;
						dupesSlider.maxValue = num_dupes;
						dupesSlider.value = num_dupes;
						sellDupesButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = string.Format("CM_SELL_DUPES".Localise(), (int)dupesSlider.value);
						maxDupes.text = ((int)dupesSlider.maxValue).ToString();
					}
					else
					{
						dupesSlider.minValue = 1;
						dupesSlider.maxValue = 1;
						dupesSlider.value = 1;
						sellDupesButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = "CM_SELL_DUPE".Localise();
						sliderSection.SetActive(false);
					}
				}

				// The label reflects which path Upgrade will take: level up while CanLevelUp
				// holds, otherwise evolve.
				if(upgradeButton.gameObject.activeSelf)
				{
					upgradeButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = Card.CanLevelUp ? "CM_UPGRADE".Localise() : "CM_EVOLVE".Localise();
				}

				// A card in a deck keeps a desaturated sell button; pressing it makes Sell show
				// which deck holds the card instead of selling.
				if(Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(Card))
				{
					sellButton.GetComponent<UIDesaturate>().SetDesaturation(1f);
				}
				else
				{
					sellButton.GetComponent<UIDesaturate>().SetDesaturation(0);
				}

				// Until the "CanSellCards" onboarding step is completed, both sell paths are
				// hidden, overriding the choices made above.
				if(!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanSellCards"))
				{
					dupesSection.SetActive(false);
					sellButton.gameObject.SetActive(false);
				}

			}
		}
	}

	/// <summary>
	/// Relabels the sell-duplicates button as the slider moves, using the plural text above 1 and
	/// the singular text at 1.
	/// </summary>
	public void OnSliderValueChanged()
	{
		int value = (int)dupesSlider.value;

		if (value > 1)
		{
			sellDupesButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = string.Format("CM_SELL_DUPES".Localise(), value);
		}
		else
		{
			sellDupesButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = string.Format("CM_SELL_DUPE".Localise(), value);
		}
	}

	void Upgrade()
	{
		// A card that can level up goes to the card management state machine's "Upgrade" state,
		// and any pulse hint on the button is removed so it stops drawing attention.
		if (Card.CanLevelUp)
		{
			Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Upgrade");

			UIPulse pulse = upgradeButton.GetComponent<UIPulse>();
			if (pulse != null)
			{
				Destroy(pulse);
			}
		}
		else if(Singleton<Session>.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement > Singleton<Session>.Instance.Player.FameLevel)
		{
			// Evolving is blocked until the player's fame reaches the first evolution artisan
			// level's requirement; the message shows that requirement plus one.
			Singleton<MessageBoxManager>.Instance.Enqueue(String.Format("CM_INCREASE_FAME".Localise(), Singleton<Session>.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement + 1), true, new List<MessageBox.ButtonData>(){ new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)}, null, null, null);
		}
		else
		{
			// The details are closed and two "Back" events are sent before the evolution screen
			// opens with this card.
			Singleton<CardManagement>.Instance.OnCloseDetails();
			Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Back");
			Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Back");
			Singleton<EvolutionUI>.Instance.Open(Card);
		}
	}

	public void SellDupes()
	{
		// When the slider is hidden Refresh has pinned it at 1, so the count is 1 either way; with
		// 5 copies and the slider at 3, the first 3 matching duplicates are sold.
		int count = dupesSlider.gameObject.activeSelf ? (int)dupesSlider.value : 1;

		var dupes = Singleton<CardManagement>.Instance.Duplicates.FindAll(x => x.Id == Card.Id);

		// If fewer duplicates exist than requested, nothing happens and no preview opens.
		if(dupes.Count >= count)
		{
			dupes = dupes.GetRange(0, count);
			StartCoroutine(Sell(dupes));
		}
	}

	/// <summary>
	/// A card in a deck is never sold here; the message names the first archetype whose deck
	/// contains it.
	/// </summary>
	public void Sell()
	{
		if(Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(Card))
		{
			Archetype archetype = null;
	
			foreach(var deck in Singleton<Session>.Instance.Player.Archetypes)
			{
				if(deck.Deck.Contains(Card))
				{
					archetype = deck;
					break;
				}
			}

			Singleton<MessageBoxManager>.Instance.Enqueue(String.Format("CM_CARD_IN_DECK".Localise(), Card.Title.Localise(), archetype.archetypeName.Localise()), true, new List<MessageBox.ButtonData>(){ new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)}, null, null, null);
		}
		else
		{
			List<Card> cards = new List<Card>();
			cards.Add(Card);
			StartCoroutine(Sell(cards));
		}
	}

	/// <summary>
	/// Builds the sale preview. Rewards are computed now and captured by the confirm listener, so
	/// ConfirmSell sends and checks exactly the totals the player saw.
	/// </summary>
	IEnumerator Sell(List<Card> cards)
	{
		sellPreview.SetActive(true);

		// The warning text is picked from the panel's own card being evolved, otherwise from any
		// sold card having a level above 0.
		if(Card.EvolutionLevel > 0)
		{
			sellTitle.text = "CM_EVOLVED_WARNING".Localise();
		}
		else if(cards.Find(x => x.Level > 0) != null)
		{
			sellTitle.text = "CM_LEVELED_UP_WARNING".Localise();
		}
		else
		{
			sellTitle.text = "FE_CONFIRM_SALE".Localise();
		}

		var rewards = GetGemsForSale(cards);
		var crafting_material_rewards = GetEvoMaterials(cards);
		// GetResultingFeeders also writes the display gold into rewards, so it has to run before
		// the gold lookup below.
		var feeder_rewards = GetResultingFeeders(cards, rewards);
		var resulting_cards = new Dictionary<Card, int>();

		// Yielding on the nested coroutine waits until every on-demand card resource has loaded
		// and resulting_cards is complete.
		yield return GetResultingCards(cards, resulting_cards);

		rewardCollection.Clear();
		rewardCollection.Initialise(rewards, null, feeder_rewards, null, null, crafting_material_rewards, resulting_cards, null, null, null, true, true, true);
		rewardCollection.Layout();

		// GetGemsForSale and GetResultingFeeders add a key only when its amount is above 0, so a
		// missing key means 0.
		int gems = 0;
		if(rewards.ContainsKey(Reward.RewardType.Gems))
		{
			gems = rewards[Reward.RewardType.Gems];
		}

		int gold = 0;
		if(rewards.ContainsKey(Reward.RewardType.Gold))
		{
			gold = rewards[Reward.RewardType.Gold];
		}

		int fragments = 0;
		if(rewards.ContainsKey(Reward.RewardType.Fragments))
		{
			fragments = rewards[Reward.RewardType.Fragments];
		}

		// Listeners from an earlier preview are cleared so a confirm press sells only the current
		// selection.
		confirmSellButton.onClick.RemoveAllListeners();
		confirmSellButton.onClick.AddListener(()=> { ConfirmSell(cards, gems, gold, fragments, resulting_cards); });
	}

	/// <summary>
	/// Dismissing the preview discards its rewards; nothing has been sent to the server at this
	/// point.
	/// </summary>
	public void CancelSell()
	{
		rewardCollection.Clear();
		sellPreview.SetActive(false);
	}

	void ConfirmSell(List<Card> cards, int gems, int gold, int fragments, Dictionary<Card, int> added_card_prefabs)
	{
		var persisted_cards = new List<Card.CardPersistence>();

		foreach(var card in cards)
		{
			persisted_cards.Add(card.GetPersistentData());
		}

		// A connecting indicator is pushed here and popped only at the end of a successful
		// validate callback.
		Singleton<ConnectingUI>.Instance.Push();

		var sell_card = new CommandManager.Command();
		sell_card.cmd = "sell_card";
		sell_card.args.Add("cards", persisted_cards);
		sell_card.args.Add("gold", gold);

		var packet = new CommandManager.Packet();
		packet.commands.Add(sell_card);
		// Runs with the server's response; returning false on a gems or fragments mismatch rejects
		// the response before any local change is made.
		packet.validate = (response)=>
		{
			var data = response as Newtonsoft.Json.Linq.JArray;

			var resp = data[0]["resp"] as Newtonsoft.Json.Linq.JObject;

			int server_gems = (int)resp["gems"];
			if(server_gems != gems)
			{
				APPDebug.LogError("Expected: " + gems + ", Server: " + server_gems);
				return false;
			}

			int server_fragments = (int)resp["fragments"];
			if(server_fragments != fragments)
			{
				APPDebug.LogError("Expected: " + fragments + ", Server: " + server_fragments);
				return false;
			}

			// The server reports the cards it created; each is matched by configId to a preview
			// prefab and added locally without a further server call.
			var server_resulting_cards = resp["added_cards"] as Newtonsoft.Json.Linq.JArray;

			List<Card.CardPersistence> server_card_prefabs = new List<Card.CardPersistence>();
			foreach(var card in server_resulting_cards)
			{
				server_card_prefabs.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<Card.CardPersistence>(Newtonsoft.Json.JsonConvert.SerializeObject(card)));
			}

			var prefabs = new List<Card>(added_card_prefabs.Keys);
			var added_cards = new List<Card>();

			foreach(var persistence in server_card_prefabs)
			{
				var card_prefab = prefabs.Find(x => x.Id == persistence.configId);

				if(card_prefab != null)
				{
					var card_instance = Singleton<Session>.Instance.Player.AddCardToCollectionWithoutNotifyingServer(card_prefab, persistence);
					added_cards.Add(card_instance.GetComponent<Card>());

					Singleton<ReceivedRewardsManager>.Instance.AddCardReward("card_sale", card_prefab);
					Analytics.OnGiveCardReward(card_prefab, 1, "card_sale");
				}
				else
				{
					Debug.LogError("Card hasn't been added server side - aborting!");
				}
			}

			rewardCollection.Clear();

			AddResultingMaterials(cards);
			var added_feeder_cards = AddResultingFeeders(cards);

			// Quests are notified of each sale while the cards are still in the collection, before
			// RemoveCard takes them out.
			foreach(var card in cards)
			{
				Singleton<QuestManager>.Instance.OnSellCard(card);
			}

			foreach(var card in cards)
			{
				Singleton<Session>.Instance.Player.RemoveCard(card);
			}

			Analytics.OnSellCards(cards);

			Singleton<CardManagement>.Instance.OnRemoveCards(cards);

			// Newly added cards and feeders reach card management through a coroutine one frame
			// later, after OnRemoveCards has handled the sold cards.
			StartCoroutine(Singleton<CardManagement>.Instance.OnAddCardsNextFrame(added_cards, added_feeder_cards));

			var go = Instantiate(rewardsPrefab);
			go.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
			var reward_collection = go.GetComponentInChildren<RewardCollection>();
			Singleton<FrontEnd>.Instance.activeRewardsReceivedUI = go;

			// All rewards are recorded under "card_sale", read back below to build the results
			// screen, and then cleared so the next sale starts empty.
			Singleton<ReceivedRewardsManager>.Instance.AddReward("card_sale", Reward.RewardType.Gems, server_gems);
			Singleton<ReceivedRewardsManager>.Instance.AddReward("card_sale", Reward.RewardType.Gold, gold);
			Singleton<ReceivedRewardsManager>.Instance.AddReward("card_sale", Reward.RewardType.Fragments, fragments);

			// Gold comes from the preview, since the packet sends it to the server rather than
			// reading it back; gems and fragments use the server values, which equal the preview
			// after the checks above.
			Singleton<Session>.Instance.Player.Gold += gold;
			Singleton<Session>.Instance.Player.TotalGoldEarned += gold;
			Singleton<Session>.Instance.Player.Gems += server_gems;
            Singleton<Session>.Instance.Player.TotalGemsEarned += server_gems;
			Singleton<Session>.Instance.Player.Fragments += server_fragments;

			var sale_rewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(new List<string>() { "card_sale" });
			var sale_card_rewards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(new List<string> () { "card_sale" });
			var sale_feeder_rewards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(new List<string> () { "card_sale" });
			var sale_crafting_material_rewards = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(new List<string> () { "card_sale" });

            reward_collection.Clear();

            reward_collection.Initialise(sale_rewards, null, sale_feeder_rewards, null, null, sale_crafting_material_rewards, added_card_prefabs, null, null, null, true, true, true);
			reward_collection.Layout();

			reward_collection.Reveal(0.2f, 0.4f, reward_collection.rewardAudio, null, () => { }, 0f);

			Singleton<ReceivedRewardsManager>.Instance.Clear("card_sale");

			go.GetComponent<RewardsReceivedUI>().SetupDismissButtons(()=> { Destroy(go); sellPreview.SetActive(false); Singleton<CardManagement>.Instance.OnCloseDetails(); });

			Card = null;

			Singleton<ConnectingUI>.Instance.Pop();

			// The fragments introduction onboarding event fires only when this sale actually
			// produced fragments.
			if(server_fragments > 0)
			{
				Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("FragmentsIntro1");
			}

			return true;
		};

		Singleton<CommandManager>.Instance.AddPacket(packet);
	}
	
	/// <summary>
	/// Only untouched cards (level 0, no experience, not evolved) whose rarity index lies within
	/// resaleGemAmount give gems and fragments; two such cards with resaleGemAmount[r] = 5 give 10
	/// gems.
	/// </summary>
	Dictionary<Reward.RewardType, int> GetGemsForSale(List<Card> cards)
	{
		var rewards = new Dictionary<Reward.RewardType, int>();

		int gem_count = 0;
		int fragment_count = 0;
		foreach (var card in cards)
		{
			if(card.Level == 0 && card.Experience == 0 && card.EvolutionLevel == 0 && (int)card.CardRarity < Singleton<CardManager>.Instance.resaleGemAmount.Count)
			{
				gem_count += Singleton<CardManager>.Instance.resaleGemAmount[(int)card.CardRarity];
				fragment_count += Singleton<CardManager>.Instance.resaleFragmentAmount[(int)card.CardRarity];
			}
		}

		if(gem_count > 0)
		{
			rewards.Add(Reward.RewardType.Gems, gem_count);
		}

		if(fragment_count > 0)
		{
			rewards.Add(Reward.RewardType.Fragments, fragment_count);
		}

		return rewards;
	}
	
	/// <summary>
	/// Each levelled or evolved card returns fresh copies of its prefab: one, plus the sum
	/// 1..EvolutionLevel halved with integer division. At evolution level 3 that is 1 + 6/2 = 4
	/// copies; untouched cards are skipped and give gems through GetGemsForSale instead.
	/// </summary>
	IEnumerator GetResultingCards(List<Card> cards, Dictionary<Card, int> resulting_cards)
	{
		foreach (var card_in_collection in cards)
		{
			if (card_in_collection.Level == 0 && card_in_collection.Experience == 0 && card_in_collection.EvolutionLevel == 0)
			{
				continue;
			}

			Card card_component = null;

			var card_prefab = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(card_in_collection.Id);

			if(card_prefab != null)
			{
				card_component = card_prefab.GetComponent<Card>();
			}
			else
			{
				// When the prefab is not already available it is loaded on demand, and the
				// coroutine waits for the load before reading the Card component.
				var on_demand_card = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<Card>(card_in_collection.Id);
				
				yield return on_demand_card.Load(this);
				
				card_component = on_demand_card.GetReference().GetComponent<Card>();
			}

			if (!resulting_cards.ContainsKey(card_component))
			{
				resulting_cards[card_component] = 0;
			}

			resulting_cards[card_component]++;

			int level_xp = 0;
			for(int i = 0; i < card_in_collection.EvolutionLevel; ++i)
				level_xp += i + 1;

			resulting_cards[card_component] += level_xp / 2;
		}
	}

	// Returns the feeder cards gained from selling the given cards
	Dictionary<FeederCard, int> GetResultingFeeders(List<Card> cards, Dictionary<Reward.RewardType, int> gold_and_gems)
	{
		int total_gold = 0;

		// Feeders listed in the shop's exclusion set are never given.
		var all_feeders = Singleton<ConfigResourceManager>.Instance.GetResources<FeederCard>();
		all_feeders.RemoveAll(x => Singleton<Shop>.Instance.feederCardsToExclude.Contains(x));

		// Split feeder cards first by element, then by rarity (ascending)
		List<List<FeederCard>> rarity_split_feeders = new List<List<FeederCard>>();
		// Indexed by element value 0 to 5, so card.CardElement below picks the list for the same
		// element.
		for(int element = 0; element <= 5; ++element)
		{
			var feeders = all_feeders.FindAll(x => (int)x.Element == element);
			feeders.Sort((x, y)=>{ return (int)x.rarity - (int)y.rarity;});
			rarity_split_feeders.Add(feeders);
		}

		var rewards = new Dictionary<FeederCard, int>();

		// Each card's total experience is spent greedily from the rarest feeder downward, and
		// leftover experience carries on to the lower rarities.
		foreach (var card in cards)
		{
			int total_xp = card.GetTotalExperience();

			var feeders = rarity_split_feeders[(int)card.CardElement];

			bool given_a_min_feeder_reward = false;

			for(int i = feeders.Count - 1; i >= 0; --i)
			{
				var feeder = feeders[i];

				// With 1000 experience, a feed value of 300 and a resale percentage of 50,
				// no_feeders is 3, resale_feeder is floor(1.5) = 1 and 100 experience remains.
				int no_feeders = total_xp / feeder.GetExperienceFeedValue(card);

				int resale_feeder = (int)Mathf.Floor((no_feeders * Singleton<CardManager>.Instance.resaleXPCardPercentage) * 0.01f);

				// Always give at least 1
				if(resale_feeder == 0 && i == 0 && !given_a_min_feeder_reward)
				{
					resale_feeder = 1;
				}

				if(resale_feeder > 0)
				{
					total_gold += feeder.GetFeedingCost() * no_feeders;

					given_a_min_feeder_reward = true;

					// Calculate XP leftover
					total_xp -= feeder.GetExperienceFeedValue(card) * no_feeders;

					if(rewards.ContainsKey(feeder))
					{
						rewards[feeder] += resale_feeder;
					}
					else
					{
						rewards.Add(feeder, resale_feeder);
					}

					// Reaching a Common feeder ends this card's loop.
					if(feeder.rarity == Card.ECardRarity.Common)
					{
						break;
					}
				}

				// Skip to last feeder of same rarity
				while(i > 1 && feeders[i-1].FeederRarity == feeders[i].FeederRarity)
				{
					--i;
				}
			}
		}

		// Convert to gold just for display purposes
		int gold = (int)Mathf.Floor((total_gold * Singleton<CardManager>.Instance.resaleXPCardPercentage) * 0.01f);
		if(gold > 0 && gold_and_gems != null)
		{
			gold_and_gems.Add(Reward.RewardType.Gold, gold);
		}

		return rewards;
	}

	/// <summary>
	/// For each evolution level the card has reached, every target's material requirement is lerped
	/// from min to max by the result factor from GetEvolutionResult. With min 10, max 20 and t 0.5
	/// that is 15; at a resale percentage of 40 it becomes 6, and any non-zero amount gives at
	/// least 1.
	/// </summary>
	Dictionary<CraftingMaterial, int> GetEvoMaterials(List<Card> cards)
	{
		var rewards = new Dictionary<CraftingMaterial, int>();

		foreach(var card in cards)
		{
			for (int i = 0; i < card.EvolutionLevel; ++i)
			{
				EvolutionLevel EvolutionLevel = card.evolutionLevels[i];

				foreach (EvolutionLevel.TargetData targetData in EvolutionLevel.targets)
				{
					float t = 0;
					card.GetEvolutionResult((targetData.target as IConfigResource).Id, i, out t);

					foreach (EvolutionLevel.MaterialRequirement matReq in targetData.materialRequirements)
					{
						int amount = (int)Mathf.Lerp(matReq.min, matReq.max, t);

						if(amount > 0)
						{
							// Min at 1 per card
							amount = (int)Mathf.Max(1, amount * Singleton<CardManager>.Instance.resaleEvoMaterialPercentage * 0.01f);

							if (!rewards.ContainsKey(matReq.material))
							{
								rewards[matReq.material] = amount;
							}
							else
							{
								rewards[matReq.material] += amount;
							}
						}
					}

				}
			}
		}

		return rewards;
	}

    Dictionary<CraftingMaterial, int> GetResultingMaterials(List<Card> cards)
	{
		var rewards = new Dictionary<CraftingMaterial, int>();
        foreach (var card in cards)
        {
            if (card.evolutionLevels.Count > 0)
            {
                // If we are at max evolution level, refund the last tier
                EvolutionLevel EvolutionLevel = (this.Card.IsMaxEvolutionLevel ? card.evolutionLevels.Last() : card.evolutionLevels[this.Card.EvolutionLevel]);

                foreach (EvolutionLevel.TargetData targetData in EvolutionLevel.targets)
                {
                    foreach (EvolutionLevel.MaterialRequirement matReq in targetData.materialRequirements)
                    {
                        if (!rewards.ContainsKey(matReq.material))
                        {
                            rewards[matReq.material] = 0;
                        }

                        int fragments = 0;
                        if (this.Card.IsMaxEvolutionLevel)
                        {
                            fragments = (int)(matReq.max * this.Card.GetMaterialResalePercentage() / 100.0f);
                        }
                        else
                        {
                            fragments = (int)(matReq.min * this.Card.GetMaterialResalePercentage() / 100.0f);
                        }

                        rewards[matReq.material] += Mathf.Max(1, fragments);
                    }
                }
            } 
        }

        return rewards;
	}

	/// <summary>
	/// Recomputes the same materials the preview showed, records them for the results screen, adds
	/// them to the player and quests, and sends one "add_crafting_materials" packet per material
	/// whose validator accepts any response.
	/// </summary>
	void AddResultingMaterials(List<Card> cards)
	{
		var rewards = GetEvoMaterials(cards);

		foreach(var key in rewards.Keys)
		{
			Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward("card_sale", key, rewards[key]);
			Singleton<Session>.Instance.Player.AddCraftingMaterials(key, rewards[key]);
			Singleton<QuestManager>.Instance.OnCollectCraftingMaterial(key, rewards[key]);

			var update_crafting_material = new CommandManager.Command();
			update_crafting_material.cmd = "add_crafting_materials";
			update_crafting_material.args.Add("material", key.Id);
			update_crafting_material.args.Add("quantity", rewards[key]);
			
			var packet = new CommandManager.Packet();
			packet.commands.Add(update_crafting_material);
			packet.validate = (response)=>
			{
				return true;
			};
			
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}

	/// <summary>
	/// Recomputes the preview's feeders, passing null so no gold entry is written, and returns the
	/// feeder instances the player now holds so ConfirmSell can pass them to card management.
	/// </summary>
	List<FeederCard> AddResultingFeeders(List<Card> cards)
	{
		var feeders = new List<FeederCard>();

		var rewards = GetResultingFeeders(cards, null);

		foreach(var key in rewards.Keys)
		{
			Singleton<ReceivedRewardsManager>.Instance.AddFeederCardReward("card_sale", key, rewards[key]);

			feeders.Add(Singleton<Session>.Instance.Player.AddFeederCard(key, true, rewards[key], false));
		}

		return feeders;
	}

	void OpenMergeScreen()
	{
		// Refresh is passed as the callback the merge screen receives, and nothing opens when no
		// merge screen instance exists.
		if (Singleton<MergeLegendaryUI>.Instance != null)
		{
			Singleton<MergeLegendaryUI>.Instance.Activate(Card, Refresh);
		}
	}

}
