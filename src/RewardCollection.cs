/*
 * Builds the on-screen objects for a reward screen and arranges and animates them. Initialise adds
 * up how many rewards it was given and picks the smallest RewardContainer whose key is at least
 * that number. It then walks each reward collection in a fixed order, builds one object per entry
 * with the static Create*GO factories or inline code, and parents it into that container. Every
 * RewardUI it creates is recorded in waitingForGraphics, and isReadyToDisplay polls that list
 * until all of them report ready. Layout spreads this object's active children horizontally, and
 * Reveal scales them in one after another with audio and a particle effect.
 */
using UnityEngine;
using AdvancedInspector;
using System;
using System.Collections.Generic;
using System.Linq;

public class RewardCollection : MonoBehaviour, IOnDemandDisplayStatus
{
	/// <summary>
	/// Built-up graphics that have not yet reported ready; isReadyToDisplay removes entries as they
	/// finish. Initialise and Clear replace it with an empty list, and until one of them runs it
	/// stays null.
	/// </summary>
	private List<IOnDemandDisplayStatus> waitingForGraphics;

	#region Reward Containers
	/// <summary>
	/// Each key is the largest number of rewards its container may show; Initialise sorts the keys
	/// to find the best fit.
	/// </summary>
	[Inspect]
	public RewardContainerDictionary RewardContainers;		// This containers the anchor/parent objects for rewards of a particular size/type

	/// <summary>
	/// The single container picked by the last Initialise; all new reward objects go into it, and
	/// SetBGActive is applied only to it.
	/// </summary>
	private RewardContainer ActiveContainer;				// The container we're using.

	#endregion Reward Containers


	#region Timings
	public float PerRewardDelay;
	public float RewardAppearTime;
	#endregion Timings

	#region Audio
	public AudioSource rewardAudio;
	#endregion 

	/// <summary>
	/// Polling check: each call drops the entries that are now ready, so later calls only recheck
	/// the ones still pending, and it returns true once none are left.
	/// </summary>
	public bool isReadyToDisplay {
		get {
			if (waitingForGraphics != null) {
				// Walking from the end lets RemoveAt shrink the list without skipping the element
				// that moves into the removed index.
				for (int i = waitingForGraphics.Count-1; i >= 0; --i) {
					if (waitingForGraphics[i].isReadyToDisplay)
						waitingForGraphics.RemoveAt(i);
				}
				
				return waitingForGraphics.Count == 0;
			}
			
			// With no list, meaning before any Initialise or Clear, there is nothing to wait for,
			// so this reports ready.
			return true;
		}
	}
	
	
	#region Containers

	// A container for rewards.
	[Serializable]
	public class RewardContainer
	{
		/// <summary>
		/// Layout parents every item under one LayoutGroup and leaves the arranging to it;
		/// PositionList puts each item under its own preset anchor transform.
		/// </summary>
		public enum EType {
			Layout,
			PositionList
		}

		public EType Type;

		public GameObject Container;

		/// <summary>
		/// Through the named condition methods, the inspector shows only the field that matches
		/// Type.
		/// </summary>
		[Inspect("IsLayoutType")]
		public UnityEngine.UI.LayoutGroup Layout; 

		[Inspect("IsPositionListType")]
		public List<Transform> Positions;

		private bool IsLayoutType() { return Type == EType.Layout; }
		private bool IsPositionListType() { return Type == EType.PositionList; }

		/// <summary>
		/// Index of the next free anchor in Positions; only the PositionList path uses it, and
		/// Clear resets it to 0.
		/// </summary>
		private int currItem;	// The item that we're up to adding to the container

		/// <summary>
		/// Passing false to SetParent keeps the prefab's local position and scale relative to the
		/// new parent rather than its world placement.
		/// </summary>
		public void AddItem(Transform t) {
			if (IsPositionListType()) {
	
				// When every anchor is taken, for example a fourth item with three Positions, the
				// item is not parented and currItem stops increasing.
				if (currItem <= Positions.Count - 1) {
					t.SetParent(Positions[currItem], false);
					++currItem;
				}
			}
			else {
				// A Layout container has no capacity check here; every item becomes a child of the
				// layout group.
				t.SetParent(Layout.transform, false);
			}
		}

		/// <summary>
		/// Removes the reward objects under the anchors or the layout so the container can be
		/// filled again, starting from the first anchor.
		/// </summary>
		public void Clear() {
			currItem = 0;

			if (IsPositionListType()) {
				foreach (var c in Positions) {
					foreach (Transform i in c) {
						// Destroy only takes effect at the end of the frame, so the object is also
						// deactivated to hide it at once and to keep layout code in this frame
						// from counting it.
						UnityEngine.Object.Destroy(i.gameObject);
						i.gameObject.SetActive(false);
					}
				}
			}
			else {
				foreach (Transform i in Layout.transform) {
					UnityEngine.Object.Destroy(i.gameObject);
					i.gameObject.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Shows or hides the BG object of every RewardUI child currently in the container;
		/// children without a RewardUI or a BG are skipped.
		/// </summary>
		public void SetBGActive(bool add_bg) {
			if (IsPositionListType()) {
				foreach (var c in Positions) {
					foreach (Transform i in c) {
						RewardUI ui = i.GetComponent<RewardUI>();
						if (ui && ui.BG) {
							ui.BG.gameObject.SetActive(add_bg);
						}
					}
				}
			}

			else {
				foreach (Transform i in Layout.transform) {
					RewardUI ui = i.GetComponent<RewardUI>();
					if (ui && ui.BG) {
						ui.BG.gameObject.SetActive(add_bg);
					}
				}
			}
		}
	}

	/// <summary>
	/// A concrete subclass gives the generic UDictionary a non-generic type that Unity's serializer
	/// and inspector can work with.
	/// </summary>
	[Serializable]
	public class RewardContainerDictionary : UDictionary<int, RewardContainer>
	{

	}

	/// <summary>
	/// Empties every container, not just the active one, and resets the readiness list.
	/// </summary>
	public void Clear() {

		foreach (var kvp in RewardContainers) {
			kvp.Value.Clear();
		}

		// An empty list makes isReadyToDisplay return true until the next Initialise adds items.
		waitingForGraphics = new List<IOnDemandDisplayStatus>();
	}

	#endregion Containers 

	// Creates reward GameObjects, containing just the graphics for the reward itself.
	public static GameObject CreateMaterialGO(CraftingMaterial material, bool large, bool show_values, int quantity) {

		// Passes a null sprite so the icon is streamed from the material's on-demand sprite, and
		// always shows rarity stars when the large version is built.
		return CreateMaterialGO(null, quantity, material.materialType, material.materialName, show_values, large, true, material.rarity, material.onDemandUISprite);
	}

	/// <summary>
	/// Builds one material or currency tile. The icon comes either from a given sprite or from a
	/// SpriteStreamer fed with on_demand_sprite. A non-empty name replaces the type-based preview
	/// title, while the type still decides the preview body.
	/// </summary>
	public static GameObject CreateMaterialGO(Sprite sprite, int quantity, CraftingMaterial.MaterialType material_type, string name, bool show_values, bool large, bool show_rarity = false, Card.ECardRarity rarity = Card.ECardRarity.Common, OnDemandSprite on_demand_sprite = null) {

		GameObject reward_ui_go = null;

		// The large and small prefabs differ in layout, and the quantity format below also depends
		// on this flag.
		if (large) {
			reward_ui_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.largeMaterialRewardUIPrefab);
		}
		else {
			reward_ui_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.smallMaterialRewardUIPrefab);
		}

		string body = string.Empty;
		string title = string.Empty;
		
		// Material types not listed here keep an empty title and body unless a name is given.
		switch (material_type)
		{
			case CraftingMaterial.MaterialType.HeroCrystal:
				title = "INVENTORY_HERO_CRYSTAL".Localise();
				body = "INVENTORY_HERO_CRYSTAL_USE".Localise();
				break;
			case CraftingMaterial.MaterialType.HeroRune:
				title = "INVENTORY_HERO_RUNE".Localise();
				body = "INVENTORY_HERO_RUNE_USE".Localise();
				break;
			case CraftingMaterial.MaterialType.EvolutionMaterial:
				title = "INVENTORY_EVO_MATERIAL".Localise();
				body = "INVENTORY_EVO_MATERIAL_USE".Localise();
				break;
		}

		// For example, an EvolutionMaterial with a rarity name gets that name as its title but
		// keeps the evolution material body text.
		if (name != string.Empty) {
			title = name.Localise();
		}

		RewardUI ui = reward_ui_go.GetComponent<RewardUI>();
		if (ui)	{

			// load the icon
			if (sprite == null) {
				// The streamer is reused if the icon already has one, so icons built from the same
				// prefab do not get a second streamer each.
				SpriteStreamer streamer = ui.icon.GetComponent<SpriteStreamer>();
				if (streamer == null) {
					streamer = ui.icon.gameObject.AddComponent<SpriteStreamer>();
				}
				streamer.Sprite = on_demand_sprite;
			}
			else {
				ui.icon.sprite = sprite;
			}

			// Hidden by default. A large tile shows "x{n}" only when n is above 1, and a small
			// tile shows a plain "{n}" when n is above 0. For example, quantity 1 shows nothing
			// when large but "1" when small, and -1 shows nothing either way.
			ui.SetQuantityActive(false);
			if (show_values && quantity > 0) {
				if (large) {
					if (quantity > 1) {
						ui.SetQuantityActive(true);
						ui.quantity.text = string.Format("x{0}", quantity);
					}
				}
				else {
					ui.SetQuantityActive(true);
					ui.quantity.text = string.Format("{0}", quantity);
				}
			}
			
			// Stars appear only on large tiles with show_rarity; the rarity's enum value is the
			// index into the card manager's rarityIcons.
			ui.stars.gameObject.SetActive(show_rarity && large);
			
			if (show_rarity && large) {
				ui.stars.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)rarity].materialRarityIcon;
			}
			
			// The tile's own title label always uses the localised name, even when the preview
			// title fell back to the material type.
			if (ui.Title) {
				ui.Title.text = name.Localise();
			}
		}
		
		// Only prefabs that carry a PreviewableRewardUI get the title and body used for the detail
		// preview.
		PreviewableRewardUI preview = reward_ui_go.GetComponent<PreviewableRewardUI>();
		if (preview) {
			preview.Title = title;
			preview.Body = body;
		}

		return reward_ui_go;
	}

	/// <summary>
	/// Builds a feeder card tile. A null feeder_card means an unknown card of the given rarity.
	/// Large tiles open a message box when tapped, and small tiles hand the same content builder to
	/// the preview.
	/// </summary>
	public static GameObject CreateFeederCardGO(FeederCard feeder_card, Card.ECardRarity rarity, bool large, bool show_values, int quantity) {

		GameObject go = null;

		// Each call to this builder makes a new preview object: a known card in the feeder card
		// prefab, or an unknown card showing the given rarity, with the quantity hidden in both
		// cases.
		var custom_content_action = new Func<GameObject>(() =>
		                                                 {
			if (feeder_card != null) {
				GameObject card_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.feederCardRewardUIPrefab);
				// Listeners added from script are cleared so the preview copy's button does
				// nothing of its own.
				card_go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
				card_go.GetComponentInChildren<FeederCardButton>().Card = feeder_card;
				card_go.GetComponent<RewardUI>().SetQuantityActive(false);
				return card_go;
			}
			else {
				GameObject card_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.feederCardRewardUnknownUIPrefab);
				card_go.GetComponentInChildren<UnknownCardUI>().Rarity = rarity;
				card_go.GetComponent<RewardUI>().SetQuantityActive(false);
				return card_go;
			}});
		
		// Large known cards use the completion screen prefab; a large unknown card reuses the
		// unknown card prefab.
		if (large) {
			if (feeder_card != null) {
				go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.completionScreenFeederCardRewardUIPrefab);
				go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
				go.GetComponentInChildren<FeederCardButton>().Card = feeder_card;

				RewardUI ui = go.GetComponent<RewardUI>();
				if (ui) {
					// The quantity is shown only when show_values is set and quantity is above 1,
					// for example "x3"; otherwise it is hidden.
					if (show_values && quantity > 1) {
						ui.quantity.text = string.Format("x{0}", quantity);
						ui.SetQuantityActive(true);
					}
					else {
						ui.SetQuantityActive(false);
					}
				}
			}
			else {
				go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.feederCardRewardUnknownUIPrefab);
				go.GetComponentInChildren<UnknownCardUI>().Rarity = rarity;
				// For an unknown card the text is always set, but SetQuantityActive is not called,
				// so whether it shows depends on the prefab.
				go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", quantity);
			}

			// Each tap plays the button sound and queues a message box whose custom content is a
			// new object from the builder.
			UnityEngine.UI.Button b = go.GetComponentInChildren<UnityEngine.UI.Button>();
			if (b) {
				b.onClick.AddListener(() => {
					Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
					Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("{0}:\n\n{1}", "INVENTORY_FEEDER_CARD".Localise(), "INVENTORY_FEEDER_CARD_USE".Localise()), true, new List<MessageBox.ButtonData>() {new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)},null, null, custom_content_action());
				});
			}
		}
		else {
			// Small tiles pick their icon and stars from Globals tables and leave the detail view
			// to PreviewableRewardUI.
			go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.smallCardRewardUIPrefab);

			PreviewableRewardUI ui = go.GetComponent<PreviewableRewardUI>();
			if (ui) {
				if (show_values && quantity > 0) {
					ui.quantity.text = string.Format("x{0}", quantity);
					ui.SetQuantityActive(true);
				}
				else {
					ui.SetQuantityActive(false);
				}
				
				if (feeder_card != null) {
					// The feeder card's Element enum value indexes the small icon table, and its
					// rarity value indexes the star table.
					ui.icon.sprite = Singleton<Globals>.Instance.feederCardSmallIcons[(int)feeder_card.Element];
					ui.stars.sprite = Singleton<Globals>.Instance.cardRewardRarityIcons[(int)feeder_card.rarity];
				}
				else {
					ui.icon.sprite = Singleton<Globals>.Instance.feederCardUnknownSmallIcon;					
					ui.stars.sprite = Singleton<Globals>.Instance.cardRewardRarityIcons[(int)rarity];
				}
				
				ui.stars.gameObject.SetActive(true);
				
				// The preview calls this builder when it needs content, so each preview gets its
				// own object.
				ui.CreateCustomContent = custom_content_action;
				ui.Title = "INVENTORY_FEEDER_CARD".Localise();
				ui.Body = "INVENTORY_FEEDER_CARD_USE".Localise();
			}
		}	

		return go;
	}

	/// <summary>
	/// Takes the rarity from the card when there is one and uses Common otherwise, then calls the
	/// full overload.
	/// </summary>
	public static GameObject CreateFeederCardGO(FeederCard feeder_card, bool large, bool show_values, int quantity) {

		Card.ECardRarity rarity = Card.ECardRarity.Common;
		
		if (feeder_card != null) {
			rarity = feeder_card.rarity;
		}
								
		return CreateFeederCardGO(feeder_card, rarity, large, show_values, quantity);
	}
	
	/// <summary>
	/// Builds a wildcard tile. Large tiles carry a WildcardButton and open a message box when
	/// tapped; small tiles use the wildcard icon and a title and body picked by rarity. In the
	/// small branch, card's rarity is read directly.
	/// </summary>
	public static GameObject CreateWildcardGO(Wildcard card, bool large, bool show_values, int quantity) {
		
		GameObject go = null;

		if (large) {
			go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
			go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
			go.GetComponentInChildren<WildcardButton>().Card = card;
			
			RewardUI ui = go.GetComponent<RewardUI>();
			if (ui) {
				if (show_values && quantity > 1) {
					ui.quantity.text = string.Format("x{0}", quantity);
					ui.SetQuantityActive(true);
				}
				else {
					ui.SetQuantityActive(false);
				}
			}
			
			// The builder clones the large wildcard prefab for the message box, with its script
			// listeners cleared and its quantity hidden.
			Func<GameObject> custom_content_action = new Func<GameObject>(() => {
				GameObject card_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
				card_go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
				card_go.GetComponentInChildren<WildcardButton>().Card = card;
				card_go.GetComponent<RewardUI>().SetQuantityActive(false);
				return card_go;
			});
			
			UnityEngine.UI.Button b = go.GetComponentInChildren<UnityEngine.UI.Button>();
			if (b) {
				b.onClick.AddListener(() => {
					Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
					Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("{0}:\n\n{1}", "INVENTORY_FEEDER_CARD".Localise(), "INVENTORY_FEEDER_CARD_USE".Localise()), true, new List<MessageBox.ButtonData>() {new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)},null, null,custom_content_action());
				});
			}
		}
		else {
			go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.smallCardRewardUIPrefab);
			
			PreviewableRewardUI ui = go.GetComponent<PreviewableRewardUI>();
			if (ui) {
				if (show_values && quantity > 0) {
					ui.quantity.text = string.Format("x{0}", quantity);
					ui.SetQuantityActive(true);
				}
				else {
					ui.SetQuantityActive(false);
				}
				
				ui.icon.sprite = Singleton<Globals>.Instance.wildcardSmallIcon;
				ui.stars.sprite = Singleton<Globals>.Instance.cardRewardRarityIcons[(int)card.rarity];
				ui.stars.gameObject.SetActive(true);
				
				// The preview gets its own builder with the same steps as the large branch's
				// custom content.
				ui.CreateCustomContent = () => {
					GameObject card_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.wildcardRewardUIPrefab);
					card_go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
					card_go.GetComponentInChildren<WildcardButton>().Card = card;
					card_go.GetComponent<RewardUI>().SetQuantityActive(false);
					return card_go;
				};
				
				string title = string.Empty;
				string body = string.Empty;
				
				// Rarities without their own keys fall to the default branch, which sets only a
				// title key and leaves the body key empty.
				switch (card.rarity) {
					case Card.ECardRarity.Common:
						title = "TITLE_COMMON_WILDCARD";
						body = "WILDCARD_USE_COMMON";
						break;
					case Card.ECardRarity.Uncommon:
						title = "TITLE_UNCOMMON_WILDCARD";
						body = "WILDCARD_USE_UNCOMMON";
						break;
					case Card.ECardRarity.Rare:
						title = "TITLE_RARE_WILDCARD";
						body = "WILDCARD_USE_RARE";
						break;
					case Card.ECardRarity.SuperRare:
						title = "TITLE_SR_WILDCARD";
						body = "WILDCARD_USE_SR";
						break;
					default:
						title = "TITLE_WILDCARDS";
						break;
				}
				
				ui.Title = title.Localise();
				ui.Body = body.Localise();
			}
		}		
		
		return go;
	}

	/// <summary>
	/// Only a large version exists: with large false, no prefab is created and the method returns
	/// null.
	/// </summary>
	public static GameObject CreatePremiumTimeItemGO(PremiumTimeItem item, bool large, bool show_values, int quantity)
	{
		GameObject go = null;

		if (large)
		{
			go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.premiumTimeItemRewardUIPrefab);
			go.GetComponentInChildren<PremiumTimeItemUI>().PremiumTimeItem = item;

			RewardUI ui = go.GetComponent<RewardUI>();
			if (ui)
			{
				if (show_values && quantity > 1) {
					ui.quantity.text = string.Format("x{0}", quantity);
					ui.SetQuantityActive(true);
				}
				else
				{
					ui.SetQuantityActive(false);
				}
			}
		}

		return go;
	}

	/// <summary>
	/// Builds an action card tile. A null card means an unknown card of the given rarity. A large
	/// tile with a card opens a card details window when tapped, and a small tile gives the preview
	/// a content builder.
	/// </summary>
	public static GameObject CreateCardGO(Card card, Card.ECardRarity rarity, bool large, bool show_values, int quantity) {

		GameObject go = null;

		// For a known card, the preview instantiates the card's own GameObject under the reward
		// prefab and binds it to the CardButton, so the source card object is never reparented.
		var custom_content_action = new Func<GameObject>(() => {
			if (card != null) {
				GameObject pack_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.cardRewardUIPrefab);
				pack_go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
				GameObject card_go = UnityEngine.Object.Instantiate(card.gameObject);
				card_go.transform.SetParent(pack_go.transform);
				CardButton card_button = pack_go.GetComponentInChildren<CardButton>();
				card_button.SetCard(card_go.GetComponent<Card>());
				// The flag is passed to the CardButton, which decides how a card is shown before
				// it has loaded.
				card_button.SetFaceDownUntilLoaded (true);
				pack_go.GetComponent<RewardUI>().SetQuantityActive(false);
				return pack_go;
			}
			else {
				GameObject pack_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.cardRewardUnknownUIPrefab);
				pack_go.GetComponentInChildren<UnknownCardUI>().Rarity = rarity;
				pack_go.GetComponent<RewardUI>().SetQuantityActive(false);
				return pack_go;
			}});
		
		if (large) {
			string title = "INVENTORY_ACTION_CARD".Localise();
			string body = "INVENTORY_ACTION_CARD_USE".Localise();

			if (card != null) {
				go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.cardRewardUIPrefab);
				GameObject card_go = UnityEngine.Object.Instantiate(card.gameObject);
				card_go.transform.SetParent(go.transform);
				go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
				// The maxed-out call is made on the clone only, so the Card passed in is not
				// changed.
				card_go.GetComponent<Card>().SetAllMaxedOut();
				CardButton card_button = go.GetComponentInChildren<CardButton>();
				card_button.SetCard(card_go.GetComponent<Card>());
				card_button.SetFaceDownUntilLoaded(true);

				// Here the quantity text depends only on quantity being above 1, not on
				// show_values.
				if (quantity > 1) {
					go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", quantity);
				} else {
					go.GetComponent<RewardUI>().SetQuantityActive(false);
				}

				body += "\n\n" + "TAVERN_ELEMENT".Localise() + " " + ("ELEMENT_" + card_button.Card.CardElement.ToString().ToUpper()).Localise();
				switch (card_button.Card.archetypeClass){
				case Archetype.Class.Melee:
					body += "\n" + "TAVERN_CLASS".Localise() + " " + "TAVERN_MIGHT".Localise();
					break;
				case Archetype.Class.Ranged:
					body += "\n" + "TAVERN_CLASS".Localise() + " " + "TAVERN_SKILL".Localise();
					break;
				case Archetype.Class.Magic:
					body += "\n" + "TAVERN_CLASS".Localise() + " " + "TAVERN_MAGIC".Localise();
					break;
				}

			}
			else {
				go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.cardRewardUnknownUIPrefab);
				go.GetComponentInChildren<UnknownCardUI>().Rarity = rarity;
				go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", quantity);
			}

			UnityEngine.UI.Button b = go.GetComponentInChildren<UnityEngine.UI.Button>();
			if (b) {
				// Taps are sent to the first host that exists: the front end canvas, then the
				// game's main canvas, then any canvas in the scene.
				b.onClick.AddListener(() => {
					Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);

					Canvas canvas_go_to = null;

					if (Singleton<FrontEnd>.Instance) {
						canvas_go_to = Singleton<FrontEnd>.Instance.FrontEndCanvas;
					}
					else if (Game.Instance) {
						canvas_go_to = Game.Instance.MainCanvas;
					}
					else {
						canvas_go_to = UnityEngine.Object.FindObjectOfType<Canvas>();
					}

					// Nothing opens when there is no canvas or when the card is unknown.
					if (canvas_go_to && card != null) {
						GameObject details_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.cardDetailsWindow);
						details_go.transform.SetParent(canvas_go_to.transform, false);

						GameObject card_go = UnityEngine.Object.Instantiate(card.gameObject);
						// CardEffectBase children are disabled on the details copy so its effects
						// do not run while it is on display.
						CardEffectBase[] effects = card_go.GetComponentsInChildren<CardEffectBase>();
						foreach (var effect in effects) {
							effect.gameObject.SetActive(false);
						}
						card_go.transform.SetParent(details_go.transform);
						
						CardDetails details = details_go.GetComponent<CardDetails>();
						details.detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
						details.Card = card_go.GetComponent<Card>();
						// The details window can be closed three ways, by the window's button, by
						// tap to continue, or by the input manager's close through onClose, and
						// each destroys it.
						details_go.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => {
							UnityEngine.Object.Destroy(details_go);
						});
						
						details.tapToContinue.onClick.AddListener(()=>{
							UnityEngine.Object.Destroy(details_go);
						});

						Singleton<ButtonInputManager>.Instance.AddUIToClose(details);
						details.onClose = () => {
							UnityEngine.Object.Destroy(details_go);
						};
						
					}
				});
			}
		}
		else {
			// As with feeder cards, the small tile always uses the action card icon and only the
			// star sprite depends on the rarity.
			go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.smallCardRewardUIPrefab);

			PreviewableRewardUI ui = go.GetComponent<PreviewableRewardUI>();
			if (ui) {
				if (show_values && quantity > 0) {
					ui.quantity.text = string.Format("x{0}", quantity);
					ui.SetQuantityActive(true);
				}
				else {
					ui.SetQuantityActive(false);
				}

				if (card != null) {
					ui.icon.sprite = Singleton<Globals>.Instance.actionCardSmallIcon;
					ui.stars.sprite = Singleton<Globals>.Instance.cardRewardRarityIcons[(int)card.CardRarity];
				}
				else {
					ui.icon.sprite = Singleton<Globals>.Instance.actionCardSmallIcon;
					ui.stars.sprite = Singleton<Globals>.Instance.cardRewardRarityIcons[(int)rarity];
				}

				ui.stars.gameObject.SetActive(true);

                                ui.CreateCustomContent = custom_content_action;
				ui.Title = "INVENTORY_ACTION_CARD".Localise();
				ui.Body = "INVENTORY_ACTION_CARD_USE".Localise();
			}
		}	

		return go;
	}

	
	/// <summary>
	/// Builds a tile for a currency, key or other plain reward type. The type picks the prefab, the
	/// preview text and the icon, whose index is the enum value.
	/// </summary>
	public static GameObject CreateGenericRewardGO(Reward.RewardType reward_type, bool large, bool show_values, int quantity) {

		GameObject go = null;
		
		// Small currency and key tiles reuse the small material prefab, other small types use the
		// small generic one, and all large tiles use the large generic prefab.
		switch (reward_type) {

		case Reward.RewardType.Gold:
		case Reward.RewardType.Gems:
		case Reward.RewardType.Fame:
		case Reward.RewardType.PitKey:
		case Reward.RewardType.DungeonKey:
		case Reward.RewardType.RaidKey:
		case Reward.RewardType.Fragments:
			if (large) {
				go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.largeGenericRewardUIPrefab);
			}
			else {
				go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.smallMaterialRewardUIPrefab);
			}
			break;

		default:
			if (large) {
				go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.largeGenericRewardUIPrefab);
			}
			else {
				go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.smallGenericRewardUIPrefab);
			}
			break;
		}

		string body = string.Empty;
		string title = string.Empty;
		
		// Gold, Gems, Fragments and PremiumTimeItem get only a title; types not listed keep an
		// empty title and body.
		switch (reward_type) {
			case Reward.RewardType.PitKey:
				title = "INVENTORY_ARENA_KEY".Localise();
				body = "INVENTORY_ARENA_KEY_USE".Localise();
				break;
			case Reward.RewardType.RaidKey:
				title = "INVENTORY_RAID_KEY".Localise();
				body = "INVENTORY_RAID_KEY_USE".Localise();
				break;
			case Reward.RewardType.DungeonKey:
				title = "INVENTORY_DUNGEON_KEY".Localise();
				body = "INVENTORY_DUNGEON_KEY_USE".Localise();
				break;
			case Reward.RewardType.Fame:
				title = "INVENTORY_FAME".Localise();
				body = "INVENTORY_FAME_USE".Localise();
				break;
			case Reward.RewardType.Gold:
				title = "INVENTORY_GOLD_COIN".Localise();
				break;
			case Reward.RewardType.Gems:
				title = "SHOP_GEMSHOP_TAB".Localise();
				break;
			case Reward.RewardType.Fragments:
				title = "FRAGMENTS_CURRENCY_NAME".Localise();
				break;
			case Reward.RewardType.PremiumTimeItem:
				title = "PREMIUM_TIME_TITLE".Localise();
				break;
		}
		
		PreviewableRewardUI preview = go.GetComponent<PreviewableRewardUI>();
		if (preview) {		
			preview.Title = title;
			preview.Body = body;
		}

		RewardUI ui = go.GetComponent<RewardUI>();
		if (ui)	{
			// rewardUISprites must have an entry at each reward type's enum value. For small tiles
			// a non-null entry in rewardSmallIcons replaces the sprite.
			ui.icon.sprite = Singleton<Globals>.Instance.rewardUISprites[(int)reward_type];
			
			// See if there's a small sprite for this reward type and use that instead if we're showing the small version of things.
			if (!large && Singleton<Globals>.Instance.rewardSmallIcons[(int)reward_type] != null) {
				ui.icon.sprite = Singleton<Globals>.Instance.rewardSmallIcons[(int)reward_type];
			}

			// Same rule as for materials: large shows "x{n}" only above 1, and small shows a plain
			// number above 0.
			ui.SetQuantityActive(false);
			if (show_values && quantity > 0) {
				if (large) {
					if (quantity > 1) {
						ui.SetQuantityActive(true);
						ui.quantity.text = string.Format("x{0}", quantity);
					}
				}
				else {
					ui.SetQuantityActive(true);
					ui.quantity.text = string.Format("{0}", quantity);
				}
			}

			ui.stars.gameObject.SetActive(false);
			
			if (ui.Title) {
				ui.Title.text = title;
			}
		}
		
		return go;
   }

	/// <summary>
	/// Fills the best-fitting container. It first sums the entry counts of the given collections,
	/// then picks and shows a single container and hides the others. It then builds the tiles in a
	/// fixed order, generic, materials, feeder cards, wildcards, cards and premium time items,
	/// until the container's key is used up. Null collections are skipped.
	/// </summary>
	public void Initialise(Dictionary<Reward.RewardType, int> rewards = null,
		Dictionary<PreviewableCardReward, int> previewable_card_rewards = null,
		Dictionary<FeederCard, int> feeder_card_rewards = null,
	   	Dictionary<Wildcard, int> wildcard_rewards = null,
		Dictionary<PreviewableFeederCardReward, int> previewable_feeder_card_rewards = null,
	   	Dictionary<CraftingMaterial, int> crafting_material_rewards = null,
	   	Dictionary<Card, int> card_rewards = null,
	   	List<PreviewableCraftingMaterialReward> previewable_crafting_material_rewards = null,
		List<CraftingMaterialReward> material_reward_components = null,
		Dictionary<PremiumTimeItem, int> premium_time_item_rewards = null,
	   	bool add_bg = false, bool show_values = true, bool large = false) {
		
		// A new list, so graphics from an earlier Initialise are no longer waited on.
		waitingForGraphics = new List<IOnDemandDisplayStatus>();

		// Work out which container we will be using
		int number = 0;
		
		// This total chooses the container; it is not the number of tiles built, since some
		// entries are skipped below.
		if (rewards != null) {
			number += rewards.Count;
		}
		if (previewable_card_rewards != null) {
			number += previewable_card_rewards.Count;
		}
		if (previewable_feeder_card_rewards != null) {
			number += previewable_feeder_card_rewards.Count;
		}
		if (feeder_card_rewards != null) {
			number += feeder_card_rewards.Count;
		}
		if (wildcard_rewards != null) {
			number += wildcard_rewards.Count;
		}
		if (crafting_material_rewards != null) {
			number += crafting_material_rewards.Count;
		}
		if (previewable_crafting_material_rewards != null) {
			number += previewable_crafting_material_rewards.Count;
		}
		if (material_reward_components != null) {
			number += material_reward_components.Count;
		}
		if (premium_time_item_rewards != null) {
			number += premium_time_item_rewards.Count;
		}

		// With keys {3, 6, 10} sorted ascending and a total of 5, key 3 is too small, so key 6 is
		// chosen. With a total of 12 nothing fits, and fallback ends at the last, largest key, 10.
		ActiveContainer = null;
		RewardContainer fallback = null;
		
		int container_number = 0;
		List<int> container_numbers = RewardContainers.Keys.ToList();
		container_numbers.Sort();
		foreach (int container_size in container_numbers) {
			RewardContainer rc = RewardContainers[container_size];
			
			fallback = rc; // just assaume this is the default!
			if (container_size >= number) {
				ActiveContainer = RewardContainers[container_size];
				break;
			}
		}
		
		// A total bigger than every key uses the largest container, and the count check below cuts
		// off what does not fit.
		if (ActiveContainer == null) {
			APPDebug.Log("Too many rewards! - falling back to the default");
			ActiveContainer = fallback; // if we get here we dont have any containers that match our size, so fall back to standard!
		}
		
		// Disable / deactivate any other containers.
		foreach (var container in RewardContainers) {
			// Only the chosen container's GameObject stays active; entries without a Container
			// object are not touched.
			if (container.Value.Container != null) {
				container.Value.Container.SetActive(container.Value == ActiveContainer);
			}
			
			// The chosen container's key becomes the cap on how many entries the loops below may
			// visit.
			if (container.Value == ActiveContainer) {
				container_number = container.Key;
			}
		}

		// One counter runs across all the loops, so once the cap is reached each later loop breaks
		// at its first entry.
		int count = 1;
		
		#region Generic Rewards
		if (rewards != null) {
			foreach (KeyValuePair<Reward.RewardType, int> kvp in rewards) {

				// The counter advances before the skips below, so a skipped entry still takes one
				// slot. With a cap of 3, two generic entries and two materials, the first material
				// gets slot 3 and the second one stops the loop.
				if (count++ > container_number)
					break;

				Reward.RewardType type = kvp.Key;

				// Archetype experience and zero amounts produce no tile.
				if (type == Reward.RewardType.ArchetypeExperience) {
					continue;
				}

				if (kvp.Value == 0) {
					continue;
				}

				// Each RewardUI is registered so isReadyToDisplay waits for its graphics, for
				// example the streamed icons.
				GameObject go = CreateGenericRewardGO(type, large, show_values, kvp.Value);
				RewardUI ui = go.GetComponent<RewardUI>();
				if (ui)
					waitingForGraphics.Add(ui);

				ActiveContainer.AddItem(go.transform);
			}
		}
		#endregion Generic Rewards
		
		#region Crafting Materials
		if (crafting_material_rewards != null) {
			foreach (KeyValuePair<CraftingMaterial, int> kvp in crafting_material_rewards) {

				if (count++ > container_number)
					break;

				CraftingMaterial mat = kvp.Key;

				// Same as the CraftingMaterial overload except that the dictionary value supplies
				// the quantity.
				GameObject go = CreateMaterialGO(null, kvp.Value, mat.materialType, mat.materialName, show_values, large, true, mat.rarity, mat.onDemandUISprite);
				RewardUI ui = go.GetComponent<RewardUI>();
				if (ui)
					waitingForGraphics.Add(ui);

				ActiveContainer.AddItem(go.transform);
			}
		}

		if (previewable_crafting_material_rewards != null) {
			foreach(PreviewableCraftingMaterialReward mat in previewable_crafting_material_rewards)
			{
				if (count++ > container_number)
					break;

				Sprite sprite = large ? mat.SmallSprite : mat.SmallSprite;

				string displayedName = string.Empty;
				// The rarity label becomes the material's name, so it replaces the type-based
				// title; rarities not listed leave the name empty and keep that title.
				switch (mat.rarity)
				{
				case Card.ECardRarity.Common : displayedName = "CARD_RARITY_COMMON".Localise(); break;
				case Card.ECardRarity.Uncommon : displayedName = "CARD_RARITY_UNCOMMON".Localise(); break;
				case Card.ECardRarity.Rare : displayedName = "CARD_RARITY_RARE".Localise(); break;
				case Card.ECardRarity.SuperRare : displayedName = "CARD_RARITY_SUPERRARE".Localise(); break;
				case Card.ECardRarity.SSRare : displayedName = "CARD_RARITY_SSRARE".Localise(); break;
				}

				GameObject go = CreateMaterialGO(sprite, mat.quantity, mat.materialType, displayedName, show_values, large, true, mat.rarity);
				RewardUI ui = go.GetComponent<RewardUI>();
				if (ui)
					waitingForGraphics.Add(ui);

				ActiveContainer.AddItem(go.transform);
			}
		}

		if (material_reward_components != null) {
			foreach(CraftingMaterialReward mat in material_reward_components)
			{
				if (count++ > container_number)
					break;

				Sprite sprite = large ? mat.SmallSprite : mat.SmallSprite;
				
				// A quantity of -1 fails both quantity checks, so no number is shown. The
				// EvolutionMaterial type with an empty name gives the evolution material title and
				// body.
				GameObject go = CreateMaterialGO(sprite, -1, CraftingMaterial.MaterialType.EvolutionMaterial, string.Empty, show_values, large);
				RewardUI ui = go.GetComponent<RewardUI>();
				if (ui)
					waitingForGraphics.Add(ui);
				
				ActiveContainer.AddItem(go.transform);
			}
		}
		#endregion Crafting Materials
			
		if (previewable_feeder_card_rewards != null) {
			foreach (KeyValuePair<PreviewableFeederCardReward, int> kvp in previewable_feeder_card_rewards) {

				if (count++ > container_number)
					break;

				PreviewableFeederCardReward r = kvp.Key;

				// For a specific card, the builder clones the reward's card object under the
				// feeder card prefab; otherwise it shows an unknown card with the reward's rarity.
				var custom_content_action = new Func<GameObject>(() => {
					if (r.giveSpecificCard) {
						GameObject card_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.feederCardRewardUIPrefab);
						card_go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
						GameObject fc_go = UnityEngine.Object.Instantiate(r.card.gameObject);
						fc_go.transform.SetParent(card_go.transform);
						card_go.GetComponentInChildren<FeederCardButton>().Card = fc_go.GetComponent<FeederCard>();
						card_go.GetComponent<RewardUI>().SetQuantityActive(false);
						return card_go;
					}
					else {
						GameObject card_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.feederCardRewardUnknownUIPrefab);
						card_go.GetComponentInChildren<UnknownCardUI>().Rarity = r.rarity;
						card_go.GetComponent<RewardUI>().SetQuantityActive(false);
						return card_go;
					}});

				GameObject go = null;
				
				// Large tiles show the reward's own quantity with no show_values check, while
				// small tiles show the dictionary value.
				if (large) {
					if (r.giveSpecificCard) {
						go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.feederCardRewardUIPrefab);
						go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
						GameObject fc_go = UnityEngine.Object.Instantiate(r.card.gameObject);
						fc_go.transform.SetParent(go.transform);
						go.GetComponentInChildren<FeederCardButton>().Card = fc_go.GetComponent<FeederCard>();
						go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", r.quantity);
					}
					else {
						go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.feederCardRewardUnknownUIPrefab);
						go.GetComponentInChildren<UnknownCardUI>().Rarity = r.rarity;
						go.GetComponent<RewardUI>().quantity.text = string.Format("x{0}", r.quantity);
					}
					
					UnityEngine.UI.Button b = go.GetComponentInChildren<UnityEngine.UI.Button>();
					if (b) {
						string title = "INVENTORY_FEEDER_CARD".Localise();
						string body = "INVENTORY_FEEDER_CARD_USE".Localise();

						b.onClick.AddListener(() => {
							Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("{0}:\n\n{1}", title, body), true, new List<MessageBox.ButtonData>() {new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)}, null, null, custom_content_action());
							Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
						});
					}
				}
				else {
					go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.smallCardRewardUIPrefab);
					
					PreviewableRewardUI ui = go.GetComponent<PreviewableRewardUI>();
					if (ui) {
						if (show_values && kvp.Value > 0) {
							ui.quantity.text = string.Format("x{0}", kvp.Value);
							ui.SetQuantityActive(true);
						}
						else {
							ui.SetQuantityActive(false);
						}
						
						// The element icon is used only when a card is set and marked specific;
						// otherwise the icon at index 0 is shown with the reward's rarity stars.
						if (r.card && r.giveSpecificCard) {
							ui.icon.sprite = Singleton<Globals>.Instance.feederCardSmallIcons[(int)r.card.Element];
							ui.stars.sprite = Singleton<Globals>.Instance.cardRewardRarityIcons[(int)r.card.rarity];
						}
						else {
							ui.icon.sprite = Singleton<Globals>.Instance.feederCardSmallIcons[0];
							ui.stars.sprite = Singleton<Globals>.Instance.cardRewardRarityIcons[(int)r.rarity];
						}
						
						ui.stars.gameObject.SetActive(true);
						
						ui.CreateCustomContent = custom_content_action;
						ui.Title = "INVENTORY_FEEDER_CARD".Localise();
						ui.Body = "INVENTORY_FEEDER_CARD_USE".Localise();
					}
				}	
				
				// This is read after either branch, because both branches build prefabs that may
				// carry a RewardUI.
				RewardUI ui2 = go.GetComponent<RewardUI>();
				if (ui2)
					waitingForGraphics.Add(ui2);
				
				ActiveContainer.AddItem(go.transform);
			}
		}

		if (feeder_card_rewards != null) {
			foreach(KeyValuePair<FeederCard, int> kvp in feeder_card_rewards) {

				if (count++ > container_number)
					break;

				FeederCard fr = kvp.Key;

				// This overload takes the rarity from the card, or Common when the key is null.
				GameObject go = CreateFeederCardGO(fr, large, show_values, kvp.Value);
                RewardUI ui = go.GetComponent<RewardUI>();
                if (ui)
                    waitingForGraphics.Add(ui);
				
				ActiveContainer.AddItem(go.transform);
			}
		}
		
		if (wildcard_rewards != null) {
			foreach(KeyValuePair<Wildcard, int> kvp in wildcard_rewards) {

				if (count++ > container_number)
					break;

				GameObject go = CreateWildcardGO(kvp.Key, large, show_values, kvp.Value);
                RewardUI ui = go.GetComponent<RewardUI>();
                if (ui)
                    waitingForGraphics.Add(ui);
				
				ActiveContainer.AddItem(go.transform);
			}
		}

		if (previewable_card_rewards != null) {
			foreach (KeyValuePair<PreviewableCardReward, int> kvp in previewable_card_rewards) {

				if (count++ > container_number)
					break;

				PreviewableCardReward pr = kvp.Key;

				// The large version shows the reward's own quantity, the small one the dictionary's.
				int shown_quantity = large ? pr.quantity : kvp.Value;

				GameObject go = null;

				if (pr.giveSpecificCard) {
					// A specific card passes its own rarity; otherwise the reward's rarity goes
					// with a null card, which gives the unknown card tile.
					go = CreateCardGO(pr.card, pr.card.CardRarity, large, show_values, shown_quantity);
				}
				else {
					go = CreateCardGO(null, pr.rarity, large, show_values, shown_quantity);
				}

				RewardUI ui = go.GetComponent<RewardUI>();
				if (ui)
					waitingForGraphics.Add(ui);

				ActiveContainer.AddItem(go.transform);
			}
		}
		
		if (card_rewards != null) {		
			foreach (KeyValuePair<Card, int> kvp in card_rewards) {

				if (count++ > container_number)
					break;

				Card card = kvp.Key;
				
				GameObject go = null;
				
				// Unlike CreateCardGO, large tiles here use the completion screen prefab and add
				// no tap handler after clearing the button's script listeners.
				if (large) {
					go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.completionScreenCardRewardUIPrefab);
					go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();

					RewardUI ui = go.GetComponent<RewardUI>();
					if (ui) {
						if (show_values && kvp.Value > 1) {
							ui.quantity.text = string.Format("x{0}", kvp.Value);
							ui.SetQuantityActive(true);
						}
						else {
							ui.SetQuantityActive(false);
						}
					}
					
					GameObject card_go = UnityEngine.Object.Instantiate(card.gameObject);
					card_go.transform.SetParent(go.transform);
					CardButton card_button = go.GetComponentInChildren<CardButton>();
					Card c = card_go.GetComponent<Card>();

					// The card is bound only when both the button and the cloned Card component
					// are present.
					if (card_button && c) {
						card_button.SetCard(c);
					}
				}
				else {
					go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.smallCardRewardUIPrefab);
					
					PreviewableRewardUI ui = go.GetComponent<PreviewableRewardUI>();
					if (ui) {
						if (show_values && kvp.Value > 0) {
							ui.quantity.text = string.Format("x{0}", kvp.Value);
							ui.SetQuantityActive(true);
						}
						else {
							ui.SetQuantityActive(false);
						}
						
						ui.icon.sprite = Singleton<Globals>.Instance.actionCardSmallIcon;
						ui.stars.sprite = Singleton<Globals>.Instance.cardRewardRarityIcons[(int)card.CardRarity];
						ui.stars.gameObject.SetActive(true);
						
						// This preview builder binds a fresh clone of the card but, unlike
						// CreateCardGO's, does not call SetFaceDownUntilLoaded.
						ui.CreateCustomContent = () => {
							GameObject pack_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.cardRewardUIPrefab);
							pack_go.GetComponentInChildren<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
							GameObject card_go = UnityEngine.Object.Instantiate(card.gameObject);
							card_go.transform.SetParent(pack_go.transform);
							pack_go.GetComponentInChildren<CardButton>().SetCard(card_go.GetComponent<Card>());
							pack_go.GetComponent<RewardUI>().SetQuantityActive(false);
							return pack_go;
						};
						
						ui.Title = "INVENTORY_ACTION_CARD".Localise();
						ui.Body = "INVENTORY_ACTION_CARD_USE".Localise();
					}
				}

				RewardUI ui2 = go.GetComponent<RewardUI>();
				if (ui2)
					waitingForGraphics.Add(ui2);

				ActiveContainer.AddItem(go.transform);
			}
		}
		
		if (premium_time_item_rewards != null) {
			
			foreach (KeyValuePair<PremiumTimeItem, int> kvp in premium_time_item_rewards) {
				
				if (count++ > container_number)
					break;

				// The premium time factory builds an object only for large tiles.
				GameObject go = CreatePremiumTimeItemGO(kvp.Key, large, show_values, kvp.Value);
				RewardUI ui = go.GetComponent<RewardUI>();
				if (ui)
					waitingForGraphics.Add(ui);

				ActiveContainer.AddItem(go.transform);
			}
		}
					
		// Runs after all items are added, since SetBGActive only touches the children present at
		// that moment.
		ActiveContainer.SetBGActive(add_bg);
	}

	#region Layout
	/// <summary>
	/// Spreads this object's active direct children evenly around the centre, sized from the first
	/// child's width, with a 30-unit gap that shrinks when the row would be wider than this rect.
	/// </summary>
	public void Layout() {
		RectTransform rt = transform as RectTransform;
		
		float rect_width = rt.rect.width;
		float spacing = 30.0f;
		
		// Work out how many children we have
		List<RectTransform> children = new List<RectTransform>();
		// Inactive children, such as ones just deactivated by Clear, are left out of the count and
		// the spacing.
		for (int i = 0; i < transform.childCount; i++) {						
			RectTransform child_rt = transform.GetChild(i).transform as RectTransform;
			
			if (child_rt.gameObject && child_rt.gameObject.activeSelf) {
				children.Add(child_rt);
			}
		}	
		
		int number_of_children = children.Count;
		if (number_of_children > 0) {
			RectTransform sample_rt = children[0];
			
			float child_width = sample_rt.sizeDelta.x;
			float half_width = 0;
			
			if (number_of_children > 1) {
				// With a width of 800, children 100 wide and 4 children, half_width is 130 × 3 ×
				// 0.5 = 195, under the cap of (800 − 100) / 2 = 350. With 10 children the uncapped
				// 585 is clamped to 350, so the children sit closer than the 30-unit gap.
				half_width = (child_width + spacing) * (number_of_children - 1) * 0.5f;
				half_width = Mathf.Min (half_width, (rect_width - child_width) * 0.5f);
			}
			
			float starting_point = -half_width;
			
			for (int i = 0; i < number_of_children; i++) {
				
				float fraction = 0.5f;
				if (number_of_children > 1) {
					// A single child keeps fraction 0.5 with a half_width of 0, so it lands at x =
					// 0.
					fraction = (float)i / (float)(number_of_children - 1);
				}
				
				RectTransform child_rt = children[i].transform as RectTransform;
				// Only x changes: for 4 children the positions are −195, −65, 65 and 195, and y is
				// set to 0.
				child_rt.anchoredPosition = new Vector2(Mathf.Lerp(starting_point, half_width, fraction), 0);
			}		
		}
	}

	#endregion Layout

	#region Reveal
	// Calls some functions to make this layout thing appear on screen animated nicely.
	public void Reveal(float reward_appear_time, float per_reward_delay, AudioSource reward_audio, Transform scale_layout, System.Action on_finished, float initial_delay = 0.0f) {
		// Work out how many children we have
		List<RectTransform> children = new List<RectTransform>();
		// Same child filter as Layout, so the items revealed are the ones it laid out.
		for (int i = 0; i < transform.childCount; i++) {						
			RectTransform child_rt = transform.GetChild(i).transform as RectTransform;
			
			if (child_rt.gameObject && child_rt.gameObject.activeSelf) {
				children.Add(child_rt);
			}
		}	
		
		int number_of_children = children.Count;
		
		for (int i = 0; i < number_of_children; i++) {
			RectTransform child_rt = children[i].transform as RectTransform;
			
			// Attach our tweener helper..
			iTweenHelper helper = child_rt.GetComponent<iTweenHelper>();
			// The helper is added once per child and reused on later reveals; iTween calls its
			// OnComplete method on the child's GameObject.
			if (helper == null) {
				helper = child_rt.gameObject.AddComponent<iTweenHelper>();
			}
			
			// Each child grows from zero scale after a staggered delay of per_reward_delay × i +
			// initial_delay. For example, a delay of 0.2, an initial delay of 0.5 and 3 children
			// start at 0.5, 0.7 and 0.9.
			iTween.ScaleFrom(child_rt.gameObject, iTween.Hash("scale", Vector3.zero, "time", reward_appear_time, "delay", per_reward_delay * i + initial_delay, "oncomplete", "OnComplete", "oncompletetarget", child_rt.gameObject, "easetype", iTween.EaseType.easeOutBack));
			
			// Only the last child's completion calls on_finished, so with no active children it is
			// never called.
			bool last = i == number_of_children - 1;
			helper.onComplete = () => {
				if (Singleton<Globals>.Instance.rewardEarnedPrefab) {
					if (reward_audio) {
						// The pitch stays raised on the shared source: starting at 1.0, three
						// rewards play at 1.05, 1.1025 and about 1.158, and the next reveal goes
						// on from there.
						reward_audio.pitch *= 1.05f;
						reward_audio.Play();
					}
					
					GameObject effect_go = UnityEngine.Object.Instantiate(Singleton<Globals>.Instance.rewardEarnedPrefab);
					ParticleSystemScale pss = effect_go.GetComponent<ParticleSystemScale>();
					
					if (pss == null) {
						pss = effect_go.AddComponent<ParticleSystemScale>();
					}
					
					if (pss) {
						pss.TwoDee = true;
						// The effect is scaled by the reward's own transform and, when given, by
						// scale_layout.
						pss.AddInfluencer(child_rt);
						if (scale_layout != null) {
							pss.AddInfluencer(scale_layout);
						}
					}
					
					// Parenting without keeping world position places the effect on the reward
					// that just finished scaling.
					effect_go.transform.SetParent(helper.gameObject.transform, false);
				}
				
				// This runs even when no reward-earned prefab is set, so the sound and effect are
				// optional but the finish callback is not.
				if (last && on_finished != null) {
					on_finished();
				}
			};
		}
	}

	#endregion Reveal
}
