/*
 * Describes a gacha box made of five lists of entries (rewards, cards, feeder cards, crafting
 * materials and wildcards), each with a rarity and a count held in the box. GetConfig flattens the
 * entries into GachaRewardItemConfig records keyed by a per-entry GUID. LoadConfig rebuilds them
 * by resolving each itemId against Reward components on this object or through
 * ConfigResourceManager, and it drops any entry it cannot resolve. SetItems then fills each
 * entry's remaining count from GachaBoxData keyed by those same entry Ids. CreateItem,
 * PreviewContent and GetBestItem read the lists to build UI, and CreateItem also grants the pulled
 * entry to the player.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine.UI;

/// <summary>
/// Config resource for gacha boxes (packs of gold, cards, items etc.)
/// </summary>
public class GachaBox : TimedResource, IConfigResource {
	
	#region Properties
	/// <summary>
	/// Shared shape of every box entry. Id identifies the entry within this box, not the resource
	/// it points at (GetItemId returns that). Id is the key that SetItems and CreateItem match on.
	/// quantityRemaining is an auto-property, so Unity does not serialize it, and it is set at
	/// runtime by SetItems.
	/// </summary>
	[Serializable]
	public abstract class BoxItemBase {
		/// <summary>
		/// Hidden from the inspector because it is generated by ResetId or copied from config
		/// rather than typed in.
		/// </summary>
		[HideInInspector] public String Id;
		public Card.ECardRarity rarity;
		public int quantityInBox;
		public int quantityRemaining { get; set; }
		/// <summary>
		/// Each override returns the Id of the entry's referenced resource; GachaRewardItemConfig
		/// stores that value as itemId so LoadConfig can look the resource up again.
		/// </summary>
		public abstract String GetItemId();

		public BoxItemBase() { }

		/// <summary>
		/// Copies the entry Id, rarity and count from config. The remaining count starts at 0 until
		/// SetItems runs, and packSize is left to the subclass constructors.
		/// </summary>
		public BoxItemBase(GachaRewardItemConfig config) {
			Id = config.id;
			rarity = config.rarity;
			quantityInBox = config.quantity;
			quantityRemaining = 0;
		}

		/// <summary>
		/// Replaces any previous Id with a fresh GUID string, so progress data keyed by the old Id
		/// no longer matches this entry.
		/// </summary>
		public void ResetId() {
			Id = System.Guid.NewGuid().ToString();
		}
	}

	/// <summary>
	/// Adds packSize, the number of units one pull grants, which is separate from quantityInBox,
	/// the number of pulls of this entry the box holds. For example, quantityInBox 3 with packSize
	/// 5 gives three preview tiles, and each pull grants five units.
	/// </summary>
	[Serializable]
	public abstract class BoxItemWithQuantity : BoxItemBase {
		public int packSize;

		/// <summary>
		/// Items created in the inspector default to granting one unit per pull.
		/// </summary>
		public BoxItemWithQuantity() {
			packSize = 1;
		}
		
		public BoxItemWithQuantity(GachaRewardItemConfig config) : base(config) {
			packSize = config.packSize;
		}
	}

	/// <summary>
	/// Has no packSize, because the amount comes from the Reward itself; GachaRewardItemConfig
	/// writes packSize 1 for this type.
	/// </summary>
	[Serializable]
	public class BoxRewardItem : BoxItemBase {
		// use this to show the contents of the Reward, so we can use the Reward UI etc.
		[AdvancedInspector.DisplayAsParent]
		public Reward reward;

		/// <summary>
		/// Defaults to one copy in the box with no Reward assigned yet.
		/// </summary>
		public BoxRewardItem() {
			reward = null;
			quantityInBox = 1;
		}
		
		/// <summary>
		/// Leaves Id null; GetConfig assigns a GUID the first time this entry is exported.
		/// </summary>
		public BoxRewardItem(Reward r, int q) {
			reward = r;
			quantityInBox = q;
		}

		/// <summary>
		/// The reward reference stays null here, and LoadConfig sets it after finding the matching
		/// Reward component.
		/// </summary>
		public BoxRewardItem(GachaRewardItemConfig config) : base(config) { }

		public override String GetItemId() {
			return reward.Id;
		}
		
		/// <summary>
		/// Produces "count x amount description", for example "2x 100 ...". It falls back to
		/// Strings.Missing when the Reward reference is unset or destroyed, using Unity's object
		/// bool test.
		/// </summary>
		public override string ToString() {
			if (reward) {
				return string.Format("{0}x {1} {2}", quantityInBox, reward.GetReward(), reward.ToString());
			}
			return string.Format("{0}x {1} ???", quantityInBox, Strings.Missing);
		}
	}
	
	[Serializable]
	public class BoxCardItem : BoxItemWithQuantity {
		public Card card;

		public BoxCardItem() { }

		public BoxCardItem(GachaRewardItemConfig config) : base(config) { }

		public override String GetItemId() {
			return card.Id;
		}
		
		/// <summary>
		/// The format is box count then pack size then card text, so "3x 5 ..." means three pulls
		/// of five cards each.
		/// </summary>
		public override string ToString() {
			if (card) {
				return string.Format("{0}x {1} {2}", quantityInBox, packSize, card.ToString());
			}
			return string.Format("{0}x {1} ???", quantityInBox, packSize);
		}
	}
	
	[Serializable]
	public class BoxFeederItem : BoxItemWithQuantity {
		public FeederCard feeder;

		public BoxFeederItem() { }

		public BoxFeederItem(GachaRewardItemConfig config) : base(config) { }

		public override String GetItemId() {
			return feeder.Id;
		}
		
		public override string ToString() {
			if (feeder) {
				return string.Format("{0}x {1} {2}", quantityInBox, packSize, feeder.ToString());
			}
			return string.Format("{0}x {1} ???", quantityInBox, packSize);
		}
	}

	[Serializable]
	public class BoxMaterialItem : BoxItemWithQuantity {
		public CraftingMaterial material;

		public BoxMaterialItem() { }

		public BoxMaterialItem(GachaRewardItemConfig config) : base(config) { }

		public override String GetItemId() {
			return material.Id;
		}

		public override string ToString() {
			if (material) {
				return string.Format("{0}x {1} {2}", quantityInBox, packSize, material.ToString());
			}
			return string.Format("{0}x {1} ???", quantityInBox, packSize);
		}
	}

	[Serializable]
	public class BoxWildcardItem : BoxItemWithQuantity {
		public Wildcard wildcard;

		public BoxWildcardItem() { }
		
		public BoxWildcardItem(GachaRewardItemConfig config) : base(config) { }

		public override String GetItemId() {
			return wildcard.Id;
		}
		
		public override string ToString() {
			// Unlike the other item types, this checks the wildcard with a plain null comparison
			// rather than Unity's object bool test.
			if (wildcard != null) {
				return string.Format("{0}x {1} {2}", quantityInBox, packSize, wildcard.ToString());
			}
			return string.Format("{0}x {1} ???", quantityInBox, packSize);
		}
	}

    /// <summary>
    /// The flat, JSON-serializable form of any entry type. id is the entry's own Id and itemId is
    /// the referenced resource's Id. rarity is written as its enum name through
    /// StringEnumConverter, not as a number.
    /// </summary>
    [Serializable]
    public class GachaRewardItemConfig {
        public String id;
        public string itemId;
        public int quantity = 0;
        public int packSize;
        [JsonConverter(typeof(StringEnumConverter))]
        public Card.ECardRarity rarity;

		public GachaRewardItemConfig() {}

		/// <summary>
		/// Builds the record from a live entry. Pack-based entries copy their packSize, while
		/// BoxRewardItem, which has none, is recorded as 1.
		/// </summary>
		public GachaRewardItemConfig(BoxItemBase item) {
			id = item.Id;
			itemId = item.GetItemId();
			quantity = item.quantityInBox;
			rarity = item.rarity;
			BoxItemWithQuantity pack = item as BoxItemWithQuantity;
			if (pack != null) {
				packSize = pack.packSize;
			}
			else {
				packSize = 1;
			}
		}
	}

	// Config items
	public int dipPrice;
	/// <summary>
	/// The five per-category lists share the same Id space for lookups. CreateItem searches them in
	/// a fixed order and returns the first entry whose Id matches.
	/// </summary>
	public List<BoxRewardItem> rewardItems;
	public List<BoxCardItem> cardItems;
	public List<BoxFeederItem> feederItems;
	public List<BoxMaterialItem> materialItems;
	public List<BoxWildcardItem> wildcardItems;
	/// <summary>
	/// These two flags are only copied to and from GachaBoxConfig; nothing else in this class reads
	/// them.
	/// </summary>
	public Boolean resetOnEmpty;
	public Boolean warBox;

	/// <summary>
	/// The config shape exchanged with GetConfig, LoadConfig and ConfigPatchManager. The lists
	/// start out empty so GetConfig can append to them straight away.
	/// </summary>
	protected class GachaBoxConfig: TimedResourceConfig {
		public int dipPrice;
		public List<GachaRewardItemConfig> rewardItems = new List<GachaRewardItemConfig>();
		public List<GachaRewardItemConfig> cardItems = new List<GachaRewardItemConfig>();
		public List<GachaRewardItemConfig> feederItems = new List<GachaRewardItemConfig>();
		public List<GachaRewardItemConfig> materialItems = new List<GachaRewardItemConfig>();
		public List<GachaRewardItemConfig> wildcardItems = new List<GachaRewardItemConfig>();
		public Boolean resetOnEmpty;
		public Boolean warBox;
	}

	/// <summary>
	/// This is the sum of every entry's remaining count, recalculated from zero only by SetItems.
	/// </summary>
	public int	totalItemsRemaining { get; private set; }

	#endregion

	#region Functions
	/// <summary>
	/// Gives every entry in all five lists a new GUID, which invalidates any saved progress keyed
	/// by the old Ids.
	/// </summary>
	public void ResetItemIds() {
		foreach (BoxRewardItem item in rewardItems) {
			item.ResetId();
		}
		foreach (BoxCardItem item in cardItems) {
			item.ResetId();
		}
		foreach (BoxFeederItem item in feederItems) {
			item.ResetId();
		}
		foreach (BoxMaterialItem item in materialItems) {
			item.ResetId();
		}
		foreach (BoxWildcardItem item in wildcardItems) {
			item.ResetId();
		}
	}
	
	/// <summary>
	/// Creates a GachaBoxConfig when none is supplied, lets the base class fill the inherited
	/// fields, then appends one record per entry. Because it appends, a fresh config ends up with
	/// exactly one record per entry.
	/// </summary>
	public override void GetConfig(ref ConfigBase o) {
		if (o == null) {
			o = new GachaBoxConfig();
		}
		base.GetConfig(ref o);
		GachaBoxConfig channelConfig = o as GachaBoxConfig;
		channelConfig.dipPrice = dipPrice;
		channelConfig.resetOnEmpty = resetOnEmpty;
		channelConfig.warBox = warBox;
		foreach (BoxRewardItem item in rewardItems) {
			// An entry without an Id gets one before export. The live entry keeps that Id, so
			// later exports and SetItems lookups use the same key.
			if (item.Id == null) {
				item.ResetId();
			}
			channelConfig.rewardItems.Add(new GachaRewardItemConfig(item));
		}
		foreach (BoxCardItem item in cardItems) {
			if (item.Id == null) {
				item.ResetId();
			}
			channelConfig.cardItems.Add(new GachaRewardItemConfig(item));
		}
		foreach (BoxFeederItem item in feederItems) {
			if (item.Id == null) {
				item.ResetId();
			}
			channelConfig.feederItems.Add(new GachaRewardItemConfig(item));
		}
		foreach (BoxMaterialItem item in materialItems) {
			if (item.Id == null) {
				item.ResetId();
			}
			channelConfig.materialItems.Add(new GachaRewardItemConfig(item));
		}
		foreach (BoxWildcardItem item in wildcardItems) {
			if (item.Id == null) {
				item.ResetId();
			}
			channelConfig.wildcardItems.Add(new GachaRewardItemConfig(item));
		}
	}

	/// <summary>
	/// Rebuilds all five lists from config. An entry whose itemId cannot be resolved is logged and
	/// skipped, so the loaded lists can be shorter than the config. Entry Ids come from the config,
	/// so progress keys stay valid across loads.
	/// </summary>
	public override void LoadConfig(object o) {
		base.LoadConfig(o);
		GachaBoxConfig channelConfig = o as GachaBoxConfig;
		dipPrice = channelConfig.dipPrice;
		resetOnEmpty = channelConfig.resetOnEmpty;
		warBox = channelConfig.warBox;

		// load reward items
		rewardItems.Clear();
		foreach (var itemConfig in channelConfig.rewardItems) {
			Reward r = null;
			// check found Rewards
			if (r == null) {
				// r is always null at this point, so every record scans the Reward components on
				// this same GameObject. If several components share the Id, the last one found
				// wins.
				Reward[] foundRewards = GetComponents<Reward>();
				foreach (Reward foundReward in foundRewards) {
					if (foundReward.Id == itemConfig.itemId) {
						r = foundReward;
					}
				}
			}
			if (r == null) {
				APPDebug.LogError("Can't find Reward with id " + itemConfig.itemId);
				continue;
			}
			BoxRewardItem item = new BoxRewardItem(itemConfig);
			item.reward = r;
			rewardItems.Add(item);
		}

		// load card items
		cardItems.Clear();
		foreach (var itemConfig in channelConfig.cardItems) {
			// Cards are looked up among loaded resources first, then through an on-demand
			// reference whose object supplies the Card component.
			Card card = ConfigResourceManager.Instance.GetResource<Card>(itemConfig.itemId);
			if (card == null) {
				var od = ConfigResourceManager.Instance.GetOnDemandResource<Card>(itemConfig.itemId);
				if (od != null && od.GetReference()) {
					card = od.GetReference().GetComponent<Card>();
				}
			}
			if (card == null) {
				APPDebug.LogError("Can't find Card with id " + itemConfig.itemId);
				continue;
			}
			BoxCardItem item = new BoxCardItem(itemConfig);
			item.card = card;
			cardItems.Add(item);
		}
		
		// load feeder items
		feederItems.Clear();
		foreach (var itemConfig in channelConfig.feederItems) {
			// Feeder cards, materials and wildcards are looked up only through GetResource, with
			// no on-demand fallback.
			FeederCard feeder = ConfigResourceManager.Instance.GetResource<FeederCard>(itemConfig.itemId);
			if (feeder == null) {
				APPDebug.LogError("Can't find Feeder Card with id " + itemConfig.itemId);
				continue;
			}
			BoxFeederItem item = new BoxFeederItem(itemConfig);
			item.feeder = feeder;
			feederItems.Add(item);
		}

		// load crafting material items
		materialItems.Clear();
		foreach (var itemConfig in channelConfig.materialItems) {
			CraftingMaterial material = ConfigResourceManager.Instance.GetResource<CraftingMaterial>(itemConfig.itemId);
			if (material == null) {
				APPDebug.LogError("Can't find Crafting Material with id " + itemConfig.itemId);
				continue;
			}
			BoxMaterialItem item = new BoxMaterialItem(itemConfig);
			item.material = material;
			materialItems.Add(item);
		}

		// load wildcard items
		wildcardItems.Clear();
		foreach (var itemConfig in channelConfig.wildcardItems) {
			Wildcard wildcard = ConfigResourceManager.Instance.GetResource<Wildcard>(itemConfig.itemId);
			if (wildcard == null) {
				APPDebug.LogError("Can't find Wildcard with id " + itemConfig.itemId);
				continue;
			}
			BoxWildcardItem item = new BoxWildcardItem(itemConfig);
			item.wildcard = wildcard;
			wildcardItems.Add(item);
		}
	}

	protected override void Awake() {
		ApplyConfigPatches();
	}

	public override void ApplyConfigPatches () {
		// No patches are applied when there is no ConfigPatchManager instance.
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<GachaBoxConfig>(this, false);
		}
	}

	/// <summary>
	/// Resets the total, then fills remaining counts. With null data, counts are left untouched and
	/// the total is 0. When inProgress is set and items is non-null, each category dictionary
	/// ("rewards", "cards", "feeders", "materials", "wildcards") is looked up by entry Id. Missing
	/// entries get 0, and Ids in the data that match no entry are ignored. For example, card A
	/// holds 3 and card B holds 2, and cards is {A:1}: A gets 1, B gets 0 and the total is 1. When
	/// inProgress is false, every entry is full and the total is 5.
	/// </summary>
	public void SetItems(GachaBoxData data) {
		totalItemsRemaining = 0;
		if (data == null) {	// do not want to do anything, so just return
			return;
		}
			
		// If inProgress is set but items is null, no counts change and the total stays 0.
		if (data.inProgress) {
			if (data.items != null) {
				// go through and set counts of items remaining
				Dictionary<String, int> rewards = null;
				if (data.items.ContainsKey("rewards")) {
					rewards = data.items["rewards"];
				}
				
				foreach (BoxRewardItem item in rewardItems) {
					if (rewards != null && rewards.ContainsKey(item.Id)) {
						int quantity = rewards[item.Id];
						item.quantityRemaining = quantity;
						totalItemsRemaining += quantity;
					}
					else {
						item.quantityRemaining = 0;
					}
				}
				
				Dictionary<String, int> cards = null;
				if (data.items.ContainsKey("cards")) {
					cards = data.items["cards"];
				}
				
				foreach (BoxCardItem item in cardItems) {
					if (cards != null && cards.ContainsKey(item.Id)) {
						int quantity = cards[item.Id];
						item.quantityRemaining = quantity;
						totalItemsRemaining += quantity;
					}
					else {
						item.quantityRemaining = 0;
					}
				}
				
				Dictionary<String, int> feeders = null;
				if (data.items.ContainsKey("feeders")) {
					feeders = data.items["feeders"];
				}
				
				foreach (BoxFeederItem item in feederItems) {
					if (feeders != null && feeders.ContainsKey(item.Id)) {
						int quantity = feeders[item.Id];
						item.quantityRemaining = quantity;
						totalItemsRemaining += quantity;
					}
					else {
						item.quantityRemaining = 0;
					}
				}
				
				Dictionary<String, int> materials = null;
				if (data.items.ContainsKey("materials")) {
					materials = data.items["materials"];
				}
				
				foreach (BoxMaterialItem item in materialItems) {
					if (materials != null && materials.ContainsKey(item.Id)) {
						int quantity = materials[item.Id];
						item.quantityRemaining = quantity;
						totalItemsRemaining += quantity;
					}
					else {
						item.quantityRemaining = 0;
					}
				}
				
				Dictionary<String, int> wildcards = null;
				if (data.items.ContainsKey("wildcards")) {
					wildcards = data.items["wildcards"];
				}
				
				foreach (BoxWildcardItem item in wildcardItems) {
					if (wildcards != null && wildcards.ContainsKey(item.Id)) {
						int quantity = wildcards[item.Id];
						item.quantityRemaining = quantity;
						totalItemsRemaining += quantity;
					}
					else {
						item.quantityRemaining = 0;
					}
				}
			}
		}
		else {
			// set all counts to max
			foreach (BoxRewardItem item in rewardItems) {
				item.quantityRemaining = item.quantityInBox;
				totalItemsRemaining += item.quantityInBox;
			}
			foreach (BoxCardItem item in cardItems) {
				item.quantityRemaining = item.quantityInBox;
				totalItemsRemaining += item.quantityInBox;
			}
			foreach (BoxFeederItem item in feederItems) {
				item.quantityRemaining = item.quantityInBox;
				totalItemsRemaining += item.quantityInBox;
			}
			foreach (BoxMaterialItem item in materialItems) {
				item.quantityRemaining = item.quantityInBox;
				totalItemsRemaining += item.quantityInBox;
			}
			foreach (BoxWildcardItem item in wildcardItems) {
				item.quantityRemaining = item.quantityInBox;
				totalItemsRemaining += item.quantityInBox;
			}
		}
	}

	/// <summary>
	/// Asks Shop for this box's remaining time by the resource's Id and returns an empty string
	/// when no Shop instance exists.
	/// </summary>
	public String GetTimeRemainingString() {
		if (Shop.Instance) {
			return Shop.Instance.GetGachaBoxTimeRemaining(Id);
		}
		return String.Empty;
	}

	/// <summary>
	/// Clears the container, finds the entry with the given Id (searching rewards, then cards,
	/// feeders, materials and wildcards), grants it to the player, shows it and adds a rarity glow.
	/// It does not lower quantityRemaining. An unknown Id is logged and returns null with the
	/// container still emptied.
	/// </summary>
	public GameObject CreateItem(Transform container, string item_id, List<Card.CardPersistence> added_cards) {
		// Destroy is deferred until the end of the frame, so removing children while enumerating
		// them does not disturb the loop.
		foreach (Transform child in container) {
			GameObject.Destroy(child.gameObject);
		}
		// first check reward items
		foreach (BoxRewardItem item in rewardItems) {
			if (item.Id == item_id) {
				// The grant happens during lookup, so every call with a found Id grants the entry
				// again.
				GiveReward(item);
				// create it
				GameObject displayGO = RewardCollection.CreateGenericRewardGO(item.reward.rewardType, true, true, item.reward.GetReward());
				// size it
				displayGO.transform.SetParent(container.transform, false);
				displayGO.transform.localPosition = Vector3.zero;
				// do any statey things
				if (CardOpeningUI.Instance) {
					// The glow prefab is indexed by the entry's box rarity cast to int, not by the
					// card's own rarity. As a later sibling, the glow is drawn over the item in a
					// UI canvas.
					GameObject effect = CardOpeningUI.Instance.RarityGlowPrefabs[(int)(item.rarity)];
					if (effect) {
						GameObject effectGO = GameObject.Instantiate(effect);
						effectGO.transform.SetParent(container.transform, false);
					}
				}
				return displayGO;
			}
		}
		// next check card items
		foreach (BoxCardItem item in cardItems) {
			if (item.Id == item_id) {
				// added_cards holds the card records this pull consumes; see the card overload of
				// GiveReward.
				GiveReward(item, added_cards);
				// create it
				GameObject displayGO = RewardCollection.CreateCardGO(item.card, item.card.CardRarity, true, true, item.packSize);
				// size it
				displayGO.transform.SetParent(container.transform, false);
				displayGO.transform.localPosition = Vector3.zero;
				// do any statey things
				if (CardOpeningUI.Instance) {
					GameObject effect = CardOpeningUI.Instance.RarityGlowPrefabs[(int)(item.rarity)];
					if (effect) {
						GameObject effectGO = GameObject.Instantiate(effect);
						effectGO.transform.SetParent(container.transform, false);
					}
				}
				return displayGO;
			}
		}
		// next check feeder items
		foreach (BoxFeederItem item in feederItems) {
			if (item.Id == item_id) {
				GiveReward(item);
				// create it
				GameObject displayGO = RewardCollection.CreateFeederCardGO(item.feeder, true, true, item.packSize);
				// size it
				displayGO.transform.SetParent(container.transform, false);
				displayGO.transform.localPosition = Vector3.zero;
				// do any statey things
				if (CardOpeningUI.Instance) {
					GameObject effect = CardOpeningUI.Instance.RarityGlowPrefabs[(int)(item.rarity)];
					if (effect) {
						GameObject effectGO = GameObject.Instantiate(effect);
						effectGO.transform.SetParent(container.transform, false);
					}
				}
				return displayGO;
			}
		}
		// next check material items
		foreach (BoxMaterialItem item in materialItems) {
			if (item.Id == item_id) {
				GiveReward(item);
				// create it
				GameObject displayGO = RewardCollection.CreateMaterialGO(item.material, true, true, item.packSize);
				// size it
				displayGO.transform.SetParent(container.transform, false);
				displayGO.transform.localPosition = Vector3.zero;
				// do any statey things
				if (CardOpeningUI.Instance) {
					GameObject effect = CardOpeningUI.Instance.RarityGlowPrefabs[(int)(item.rarity)];
					if (effect) {
						GameObject effectGO = GameObject.Instantiate(effect);
						effectGO.transform.SetParent(container.transform, false);
					}
				}
				return displayGO;
			}
		}
		// next check wildcard items
		foreach (BoxWildcardItem item in wildcardItems) {
			if (item.Id == item_id) {
				GiveReward(item);
				// create it
				GameObject displayGO = RewardCollection.CreateWildcardGO(item.wildcard, true, true, item.packSize);
				// size it
				displayGO.transform.SetParent(container.transform, false);
				displayGO.transform.localPosition = Vector3.zero;
				// do any statey things
				if (CardOpeningUI.Instance) {
					GameObject effect = CardOpeningUI.Instance.RarityGlowPrefabs[(int)(item.rarity)];
					if (effect) {
						GameObject effectGO = GameObject.Instantiate(effect);
						effectGO.transform.SetParent(container.transform, false);
					}
				}
				return displayGO;
			}
		}
		APPDebug.LogError("Failed to find gacha box item with id: " + item_id);
		return null;
	}

	/// <summary>
	/// Rebuilds the layout with one tile per unit the box started with. Tiles are grouped by rarity
	/// from 4 down to 0, and within each rarity the order is cards, feeders, rewards, materials,
	/// then wildcards. Tile i is greyed out when i is at or above the remaining count. For example,
	/// a count of 3 with 1 remaining shows one normal tile and two greyed ones. Rarities outside
	/// 0..4 are never shown. Graphic-loading components are added to waiting_for_graphics for the
	/// caller to track.
	/// </summary>
	public void PreviewContent(LayoutGroup layout, ref List<IOnDemandDisplayStatus> waiting_for_graphics) {
		foreach (Transform child in layout.transform) {
			GameObject.Destroy(child.gameObject);
		}

		// go through each rarity...
		for (int rarity = 4; rarity >= 0; --rarity) {
			// first check card items
			foreach (BoxCardItem item in cardItems) {
				if ((int)(item.rarity) == rarity) {
					for (int i = 0; i < item.quantityInBox; ++i) {
						GameObject container = new GameObject("Container");
						container.AddComponent<RectTransform>();
						// Each tile sits in its own scaled RectTransform container. Parenting with
						// worldPositionStays false keeps the 0.7 local scale.
						container.transform.localScale = Vector3.one * 0.7f;
						
						container.transform.SetParent(layout.transform, false);
						// create the card
						GameObject displayGO = RewardCollection.CreateCardGO(item.card, item.card.CardRarity, true, true, item.packSize);
						// size it
						displayGO.transform.SetParent(container.transform, false);
						displayGO.transform.localPosition = Vector3.zero;

						CardButton button = displayGO.GetComponentInChildren<CardButton>();
						if (button) {
							// Card tiles grey out through CardButton.Desaturate, and only when a
							// CardButton is found. The other types add a UIDesaturate at full
							// strength instead.
							button.SetFaceDownUntilLoaded(false);
							waiting_for_graphics.Add(button);
							bool desaturate = i >= item.quantityRemaining;
							if (desaturate) {
								button.Desaturate = desaturate;
							}
						}
					}
				}
			}
			// next check feeder items
			foreach (BoxFeederItem item in feederItems) {
				if ((int)(item.rarity) == rarity) {
					for (int i = 0; i < item.quantityInBox; i++) {
						GameObject container = new GameObject("Container");
						container.AddComponent<RectTransform>();
						container.transform.localScale = Vector3.one * 0.7f;
						
						container.transform.SetParent(layout.transform, false);
						// create the card
						GameObject displayGO = RewardCollection.CreateFeederCardGO(item.feeder, true, true, item.packSize);
						// size it
						displayGO.transform.SetParent(container.transform, false);
						displayGO.transform.localPosition = Vector3.zero;
						
						FeederCardButton button = displayGO.GetComponentInChildren<FeederCardButton>();
						if (button) {
							waiting_for_graphics.Add(button);
						}
						// Unlike the card branch, greying here does not depend on finding the
						// button.
						bool desaturate = i >= item.quantityRemaining;
						if (desaturate) {

							UIDesaturate desat = displayGO.AddComponent<UIDesaturate>();
							if (desat) {
								desat.SetDesaturation(1f);
							}
						}
						
					}
				}
			}
			// next check reward items
			foreach (BoxRewardItem item in rewardItems) {
				if ((int)(item.rarity) == rarity) {
					for (int i = 0; i < item.quantityInBox; ++i) {
						GameObject container = new GameObject("Container");
						container.AddComponent<RectTransform>();
						container.transform.localScale = Vector3.one * 0.7f;
						
						container.transform.SetParent(layout.transform, false);
						GameObject displayGO = RewardCollection.CreateGenericRewardGO(item.reward.rewardType, true, true, item.reward.GetReward());
						// size it
						displayGO.transform.SetParent(container.transform, false);
						displayGO.transform.localPosition = Vector3.zero;
						
						RewardUI button = displayGO.GetComponentInChildren<RewardUI>();
						if (button) {
							waiting_for_graphics.Add(button);
						}
						bool desaturate = i >= item.quantityRemaining;
						if (desaturate) {

							UIDesaturate desat = displayGO.AddComponent<UIDesaturate>();
							if (desat) {
								desat.SetDesaturation(1f);
							}
						}
					}
				}
			}
			// next check material items
			foreach (BoxMaterialItem item in materialItems) {
				if ((int)(item.rarity) == rarity) {
					for (int i = 0; i < item.quantityInBox; ++i) {
						GameObject container = new GameObject("Container");
						container.AddComponent<RectTransform>();
						container.transform.localScale = Vector3.one * 0.7f;
						
						container.transform.SetParent(layout.transform, false);
						// create the card
						GameObject displayGO = RewardCollection.CreateMaterialGO(item.material, true, true, item.packSize);
						// size it
						displayGO.transform.SetParent(container.transform, false);
						displayGO.transform.localPosition = Vector3.zero;
						
						RewardUI button = displayGO.GetComponentInChildren<RewardUI>();
						if (button) {
							waiting_for_graphics.Add(button);
						}
						bool desaturate = i >= item.quantityRemaining;
						if (desaturate) {

							UIDesaturate desat = displayGO.AddComponent<UIDesaturate>();
							if (desat) {
								desat.SetDesaturation(1f);
							}
						}
					}
				}
			}
			// next check wildcard items
			foreach (BoxWildcardItem item in wildcardItems) {
				if ((int)(item.rarity) == rarity) {
					for (int i = 0; i < item.quantityInBox; ++i) {
						GameObject container = new GameObject("Container");
						container.AddComponent<RectTransform>();
						container.transform.localScale = Vector3.one * 0.7f;
						
						container.transform.SetParent(layout.transform, false);
						// create the card
						GameObject displayGO = RewardCollection.CreateWildcardGO(item.wildcard, true, true, item.packSize);
						// size it
						displayGO.transform.SetParent(container.transform, false);
						displayGO.transform.localPosition = Vector3.zero;
						
						RewardUI button = displayGO.GetComponentInChildren<RewardUI>();
						if (button) {
							waiting_for_graphics.Add(button);
						}
						bool desaturate = i >= item.quantityRemaining;
						if (desaturate) {

							UIDesaturate desat = displayGO.AddComponent<UIDesaturate>();
							if (desat) {
								desat.SetDesaturation(1f);
							}
						}
					}
				}
			}
		}
	}

	// this will prioritise cards etc. over gold and boosters etc, and will remove the button from them
	public void GetBestItem(GameObject container, bool remove_button) {
		// Shows only the single best entry that still has items left: the highest rarity first,
		// then the same category order as PreviewContent. When every count is 0, the container is
		// left empty.
		foreach (Transform child in container.transform) {
			GameObject.Destroy(child.gameObject);
		}
		// go through each rarity...
		for (int rarity = 4; rarity >= 0; --rarity) {
			// first check card items
			foreach (BoxCardItem item in cardItems) {
				if ((int)(item.rarity) == rarity && item.quantityRemaining > 0) {
					// create the card
					GameObject displayGO = RewardCollection.CreateCardGO(item.card, item.card.CardRarity, true, true, item.packSize);
					// size it
					displayGO.transform.SetParent(container.transform, false);
					displayGO.transform.localPosition = Vector3.zero;
					
					CardButton button = displayGO.GetComponentInChildren<CardButton>();
					if (button && remove_button) {
						// For cards, the CardButton's Button field is destroyed; the other types
						// destroy the first Button component found in the display's children.
						GameObject.Destroy(button.Button);
					}
					return;
				}
			}
			// next check feeder items
			foreach (BoxFeederItem item in feederItems) {
				if ((int)(item.rarity) == rarity && item.quantityRemaining > 0) {
					GameObject displayGO = RewardCollection.CreateFeederCardGO(item.feeder, true, true, item.packSize);
					// size it
					displayGO.transform.SetParent(container.transform, false);
					displayGO.transform.localPosition = Vector3.zero;
					
					Button button = displayGO.GetComponentInChildren<Button>();
					if (button && remove_button) {
						GameObject.Destroy(button);
					}
					return;
				}
			}
			// next check reward items
			foreach (BoxRewardItem item in rewardItems) {
				if ((int)(item.rarity) == rarity && item.quantityRemaining > 0) {
					GameObject displayGO = RewardCollection.CreateGenericRewardGO(item.reward.rewardType, true, true, item.reward.GetReward());
					// size it
					displayGO.transform.SetParent(container.transform, false);
					displayGO.transform.localPosition = Vector3.zero;
					
					Button button = displayGO.GetComponentInChildren<Button>();
					if (button && remove_button) {
						GameObject.Destroy(button);
					}
					return;
				}
			}
			// next check material items
			foreach (BoxMaterialItem item in materialItems) {
				if ((int)(item.rarity) == rarity && item.quantityRemaining > 0) {
					GameObject displayGO = RewardCollection.CreateMaterialGO(item.material, true, true, item.packSize);
					// size it
					displayGO.transform.SetParent(container.transform, false);
					displayGO.transform.localPosition = Vector3.zero;
					
					Button button = displayGO.GetComponentInChildren<Button>();
					if (button && remove_button) {
						GameObject.Destroy(button);
					}
					return;
				}
			}
			// next check wildcard items
			foreach (BoxWildcardItem item in wildcardItems) {
				if ((int)(item.rarity) == rarity && item.quantityRemaining > 0) {
					GameObject displayGO = RewardCollection.CreateWildcardGO(item.wildcard, true, true, item.packSize);
					// size it
					displayGO.transform.SetParent(container.transform, false);
					displayGO.transform.localPosition = Vector3.zero;
					
					Button button = displayGO.GetComponentInChildren<Button>();
					if (button && remove_button) {
						GameObject.Destroy(button);
					}
					return;
				}
			}
		}
	}

	/// <summary>
	/// Each GiveReward overload records the pull with Analytics and then grants the entry. It does
	/// nothing when the entry's reference is unset.
	/// </summary>
	void GiveReward(BoxRewardItem item) {
		if (item.reward) {
			Analytics.OnPullFromGachaBox(this, item.reward);
			item.reward.GiveReward("gacha", false, true);
		}
	}

	/// <summary>
	/// For each of packSize units, takes a CardPersistence from added_cards whose configId equals
	/// the card's Id, adds it to the collection, and removes it so the next unit uses another
	/// record. For example, packSize 3 with two matching records adds two cards and logs one error.
	/// </summary>
	void GiveReward(BoxCardItem item, List<Card.CardPersistence> added_cards) {
		if (item.card) {
			Analytics.OnPullFromGachaBox(this, item.card, item.packSize);
			// give the cards
			for (int i = 0; i < item.packSize; i++) {
				Card.CardPersistence cardConfig = added_cards.Find(x => x.configId == item.card.Id);

				if(cardConfig != null) {
					Session.Instance.Player.AddCardToCollectionWithoutNotifyingServer(item.card, cardConfig);
					added_cards.Remove(cardConfig);
				} else {
					Debug.LogError("Card hasn't been added server side - aborting!");
				}
			}
		}
	}

	void GiveReward(BoxFeederItem item) {
		if (item.feeder) {
			Analytics.OnPullFromGachaBox(this, item.feeder, item.packSize);
			// Feeder cards, materials and wildcards are granted in one call with packSize as the
			// amount.
			Session.Instance.Player.AddFeederCard(item.feeder, false, item.packSize, false);
		}
	}
	
	void GiveReward(BoxMaterialItem item) {
		if (item.material) {
			Analytics.OnPullFromGachaBox(this, item.material, item.packSize);
			Session.Instance.Player.AddCraftingMaterials(item.material, item.packSize);
		}
	}

	void GiveReward(BoxWildcardItem item) {
		if (item.wildcard != null) {
			Analytics.OnPullFromGachaBox(this, item.wildcard, item.packSize);
			Session.Instance.Player.AddWildcard(item.wildcard, false, item.packSize);
		}
	}

	/// <summary>
	/// Progress for one box. items maps a category key to entry Id and remaining count, as read by
	/// SetItems; secondsRemaining is not read in this class.
	/// </summary>
	public class GachaBoxData {
		public Boolean	inProgress;
		public Dictionary<String, Dictionary<String, int>> items;
		public long		secondsRemaining;
	}
	#endregion
}
