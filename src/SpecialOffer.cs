/*
 * Defines an in-app purchase offer whose contents are the reward components attached to its own
 * GameObject. DoesPlayerFulfillRequirements decides eligibility, and Expires and
 * ShouldActivateFollowUpOffer handle timing. The preview properties sum those components again on
 * every access. After a purchase, the server reply is handled in the validate callback: it records
 * the offer, grants every attached reward through GiveContent, reports and consumes the store
 * transaction, and re-pulls the shop. GetConfig and LoadConfig move the editable fields to and
 * from SpecialOfferConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Converters;
using UnityEngine;
using Newtonsoft.Json;
using Prime31;
using UnityEngine.Serialization;


public class SpecialOffer : IAPOffer
{
	/// <summary>
	/// DoesPlayerFulfillRequirements skips any requirement left null.
	/// </summary>
	public DungeonBase						dungeonRequirement;
	public Onboarding.OnboardingStep		onboardingStepRequirement;
	public Quest							questRequirement;
	public int								numberOfArchetypesRequirement;

	public bool								hasDuration;
	/// <summary>
	/// This field only appears in the inspector when HasDuration returns true, and
	/// FormerlySerializedAs lets data serialized under secondsAvailableFor load into it.
	/// </summary>
	[AdvancedInspector.InspectAttribute("HasDuration")]
	[FormerlySerializedAs("secondsAvailableFor")]
	public int                              durationInSeconds;

	/// <summary>
	/// ShouldActivateFollowUpOffer reports this offer as due once the current one has expired and a
	/// further followUpOfferDelayInSeconds have passed.
	/// </summary>
	public SpecialOffer						notConvertedFollowUpOffer;
	public int								followUpOfferDelayInSeconds;

	public string feederCardsText, actionCardsText, wildcardsText, materialsText;
	/// <summary>
	/// These are archetypes the player must own, unless this offer itself grants them through an
	/// ArchetypeReward.
	/// </summary>
	public List<Archetype>		archetypes;
	public bool					classOffer;
	[AdvancedInspector.InspectAttribute("IsClassOffer")]
	public Archetype.Class		archetypeClass;
	public bool					repeatable;
	public Sprite               buttonSprite;
	public GameObject			ui;

	// - rewards

	public string				archetypeRewardTitle, archetypeRewardSpeech;

	public string whenInTavernTime;

	// - day-based availability, counted from specificEndDate or the session's date (Shop.Pull)

	public int					activeDurationDays;
	public string				specificEndDate;

	// - what the server grants when the offer is accepted; Shop.Pull mirrors the first one set

	public class AcceptedItem
	{
		public CraftingMaterial	craftingMaterial;
		public Wildcard			wildcard;
		public int				quantity;
	}

	public class AcceptReward
	{
		public int				amount;
		public Card				card;
		public AcceptedItem		item;
	}

	public AcceptReward			acceptGemReward, acceptFragmentReward, acceptCardReward, acceptMaterialReward, acceptItemReward;

	/// <summary>
	/// The InspectAttribute on durationInSeconds refers to this method by name, as the one on
	/// archetypeClass refers to IsClassOffer, so renaming either breaks that link.
	/// </summary>
	private bool											HasDuration()
	{
		return hasDuration;
	}

	private bool											IsClassOffer()
	{
		return classOffer;
	}

	/// <summary>
	/// Holds the serialized form of the offer. Object references are stored in whatever form
	/// ConfigBase.Save produces and are turned back into objects by ConfigBase.Load.
	/// </summary>
	protected class SpecialOfferConfig : IAPOfferConfig
	{
		public string			dungeonRequirement;
		public string			onboardingStepRequirement;
		public string			questRequirement;
		public int				durationInSeconds;
		public string			notConvertedFollowUpOffer;
		public int				followUpOfferDelayInSeconds;
		public string			feederCardsText;
		public string			actionCardsText;
		public string			materialsText;
		public string			wildcardsText;
		public List<string>		archetypes;
		public bool				classOffer;
		/// <summary>
		/// Writes the class as its enum name rather than its number.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public Archetype.Class	archetypeClass;
		public bool				repeatable;
	}

	/// <summary>
	/// Reuses a config that was passed in and creates one only when null. The fields written here
	/// must match the ones LoadConfig reads back.
	/// </summary>
	public override void		GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new SpecialOfferConfig();
		base.GetConfig(ref o);
		SpecialOfferConfig config = o as SpecialOfferConfig;
		config.dungeonRequirement = ConfigBase.Save(dungeonRequirement);
		config.onboardingStepRequirement = ConfigBase.Save(onboardingStepRequirement);
		config.questRequirement = ConfigBase.Save(questRequirement);
		config.durationInSeconds = durationInSeconds;
		config.notConvertedFollowUpOffer = ConfigBase.Save(notConvertedFollowUpOffer);
		config.followUpOfferDelayInSeconds = followUpOfferDelayInSeconds;
		config.feederCardsText = feederCardsText;
		config.actionCardsText = actionCardsText;
		config.materialsText = materialsText;
		config.wildcardsText = wildcardsText;
		config.archetypes = ConfigBase.Save(archetypes);
		config.classOffer = classOffer;
		config.archetypeClass = archetypeClass;
		config.repeatable = repeatable;
	}

	public override void		LoadConfig(System.Object o)
	{
		base.LoadConfig(o);
		SpecialOfferConfig config = o as SpecialOfferConfig;
		dungeonRequirement = ConfigBase.Load<DungeonBase>(config.dungeonRequirement);
		onboardingStepRequirement = ConfigBase.Load<Onboarding.OnboardingStep>(config.onboardingStepRequirement);
		questRequirement = ConfigBase.Load<Quest>(config.questRequirement);
		durationInSeconds = config.durationInSeconds;
		notConvertedFollowUpOffer = ConfigBase.Load<SpecialOffer>(config.notConvertedFollowUpOffer);
		followUpOfferDelayInSeconds = config.followUpOfferDelayInSeconds;
		feederCardsText = config.feederCardsText;
		actionCardsText = config.actionCardsText;
		materialsText = config.materialsText;
		wildcardsText = config.wildcardsText;
		archetypes = ConfigBase.Load<Archetype>(config.archetypes);
		classOffer = config.classOffer;
		archetypeClass = config.archetypeClass;
		repeatable = config.repeatable;
	}

	public override void		ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<SpecialOfferConfig>(this);
		}
	}

	/// <summary>
	/// Returns true when any shop special offer names this one, by Id, as its
	/// notConvertedFollowUpOffer, and false when there is no shop.
	/// </summary>
	public bool					IsFollowUpOffer()
	{
		if (Shop.Instance != null)
		{
			var offers = Shop.Instance.SpecialOffers;
			foreach (var offer in offers)
			{
				if (offer.notConvertedFollowUpOffer != null && offer.notConvertedFollowUpOffer.Id == Id)
					return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Grants every reward component on this GameObject under the "special_offer" location, then
	/// shows the rewards UI and sends the collected ids to the server.
	/// </summary>
	private void GiveContent() 
	{
		List<string> rewards = new List<string> ();

		var location = "special_offer";

		// - regular rewards

		foreach (var goldReward in Reward.GetSortedRewards(this.gameObject))
		{
			// Only these sorted reward ids go into the rewards list sent below; the other
			// component types are granted but not added to it.
			rewards.Add(goldReward.Id);
			goldReward.GiveReward(location);
		}

		// - card rewards

		var cards = GetComponents<PreviewableCardReward>();

		foreach (var card in cards)
		{
			card.GiveReward(location);
		}

		// - feeder card rewards

		var feederCards = GetComponents<PreviewableFeederCardReward>();

		foreach (var feedercard in feederCards)
		{
			feedercard.GiveReward(location);
		}

		// - crafting material rewards

		var craftingMats = GetComponents<CraftingMaterialReward>();

		foreach (var mat in craftingMats)
		{
			mat.GiveReward(location);
		}

		var previewCraftingMats = GetComponents<PreviewableCraftingMaterialReward>();

		foreach (var mat in previewCraftingMats)
		{
			mat.GiveReward(location);
		}

		// - feeder card rewards

		var feeders = GetComponents<FeederCardReward>();

		foreach (var feed in feeders)
		{
			feed.GiveReward(location);
		}

		// - archetypes

		var archetypes = GetComponents<ArchetypeReward>();

		foreach (var arc in archetypes)
		{
			arc.GiveReward();
		}

		var wildcardRewards = new List<string> ();
		var wildcards = GetComponents<RewardContainer>();

		foreach (var wildcard in wildcards) 
		{
			// Only containers that report IsWildcard are granted here, and their ids go into the
			// command's wildcards argument.
			if(wildcard.IsWildcard ()) 
			{
				wildcardRewards.Add(wildcard.Id);
				wildcard.GiveReward (location, is_purchase: false, added_cards: null, randomRewardId: null);
			}
		}

		// - tracking

		Analytics.OnPurchaseSpecialOffer (this);

		if (Globals.Instance.specialOfferRewardsUIPrefab) 
		{
			// The UI is built from the rewards recorded under this location, so it has to be
			// generated before the Clear call below runs for the same location.
			var rewards_ui_go = GameObject.Instantiate(Globals.Instance.specialOfferRewardsUIPrefab);
			var rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();

			if(rewards_ui) 
			{
				rewards_ui.transform.SetParent (FrontEnd.Instance.FrontEndCanvas.transform, false);
				rewards_ui.GenerateUI (new List<string> { location });
				rewards_ui.SetupDismissButtons(() => {
					GameObject.Destroy(rewards_ui_go);
				});
			}
		}

		ReceivedRewardsManager.Instance.Clear (location);

		// - send rewards to server

		if (rewards.Count > 0) {

			// The give_rewards command is sent only when at least one sorted reward id was
			// collected. Wildcard ids travel in the same command with is_purchase set to true, and
			// the validate callback just logs the reply and accepts it.
			var cmd = new CommandManager.Command ();
			cmd.cmd = "give_rewards";
			cmd.args.Add ("rewards", rewards);
			cmd.args.Add ("wildcards", wildcardRewards);
			cmd.args.Add ("is_purchase", true);

			var pkt = new CommandManager.Packet ();
			pkt.commands.Add (cmd);
			pkt.validate = (object command_response) => {
				APPDebug.Log (APPDebug.Category.Server, "Server  response: " + command_response);

				return true;
			};

			CommandManager.Instance.AddPacket (pkt);
		}
	}

	/// <summary>
	/// Starts the purchase on the server. Everything that depends on the result happens inside the
	/// validate callback that handles the server's reply.
	/// </summary>
	public override void OnPurchase(GooglePurchase transaction)
	{
		Analytics.OnNavAction ("store", "special_offer", Shop.Instance.NavActionOrigin, "start_purchase " + name.Replace("(Clone)", string.Empty));

		CommandManager.Command cmd = BuildCommand("buy_iap_offer", transaction);

		CommandManager.Packet pkt = new CommandManager.Packet();
		pkt.commands.Add(cmd);
		pkt.validate = (object response) => 
		{
			ConnectingUI.Instance.Pop();
				APPDebug.Log(APPDebug.Category.Server, "Server  response: " + response);

			var jarray = (response as Newtonsoft.Json.Linq.JArray);
			// Expects a JSON array whose first element holds a resp object with a boolean retry,
			// and throws on any other shape.
			var jresp = jarray[0]["resp"] as Newtonsoft.Json.Linq.JObject;

			bool b_retry = (bool)jresp ["retry"];

			// The purchase is recorded for the player before any content is granted.
			Session.Instance.Player.AddPurchasedOffer (this.Id);

			var analyticsFinishParameters = new Dictionary<string, object> ();
			analyticsFinishParameters.Add ("type", this.name.Replace ("(Clone)", string.Empty));
            // Discounted offers report discountPercentage, and all others report 0.
            if (isDiscountedOffer)
            {
                analyticsFinishParameters.Add("discount_percent", discountPercentage);
            }
            else
            {
                analyticsFinishParameters.Add("discount_percent", 0);
            }
			analyticsFinishParameters.Add ("context_of_offer", "storefront");
            analyticsFinishParameters.Add("hard_currency_change", 0);
            analyticsFinishParameters.Add("soft_currency_change", 0);

			// - give player content

			GiveContent ();

			// The transaction is reported as finished and then consumed on the store only after
			// GiveContent has run.
			KongregateAPI.GetAPI().Analytics.FinishPurchase("SUCCESS", transaction.originalJson, analyticsFinishParameters, transaction.signature);

			GoogleIAB.consumeProduct(transaction.productId);

			Analytics.OnNavAction ("store", "special_offer", Shop.Instance.NavActionOrigin, "complete_purchase " + name.Replace("(Clone)", string.Empty));

			// Reloads shop data, and once the pull completes redraws the shop UI only if that UI
			// exists and the shop's state machine is in ShopOpen.
			Shop.Instance.Pull(() => 
			{
					if (ShopUI.Instance != null && Shop.Instance.GetComponent<StateMachine>().CurrentState == "ShopOpen")
					{
						ShopUI.Instance.Refresh ();
					}
				}, true);

			// Runs straight after the pull starts, not in its callback.
			Shop.Ready = true;
			SpecialOfferController.Instance.Deactivate();

			return true;
		};

		CommandManager.Instance.SendImmediate(pkt);
	}

	/// <summary>
	/// Sums quantities for each specific feeder card. Rewards with giveSpecificCard off or no card
	/// are left out, so random feeder rewards never show up here.
	/// </summary>
	public Dictionary<FeederCard, int> FeederCards
	{
		get
		{
			var feederCards = new Dictionary<FeederCard, int>();

			var feedercards = GetComponents<PreviewableFeederCardReward>();

			foreach (var feedercard in feedercards)
			{
					if (feedercard.giveSpecificCard && feedercard.card != null) {
						if (!feederCards.ContainsKey(feedercard.card))
							feederCards[feedercard.card] = 0;

						feederCards[feedercard.card] += feedercard.quantity;
					}
			}

			return feederCards;
		}
	}

	public int TotalFeederCards
	{
		get
		{
			int amount = 0;
			// Each read of FeederCards builds a new dictionary, so this loop rebuilds it once per
			// key; the sum stays the same.
			foreach (var cards in FeederCards.Keys)
			{
				amount += FeederCards[cards];
			}
			return amount;
		}
	}

	/// <summary>
	/// Expands each specific card reward into repeated entries, so a quantity of 3 adds the same
	/// card three times, while non-specific rewards are skipped.
	/// </summary>
	public List<Card> Cards
	{
		get
		{
			var cardsList = new List<Card>();
			var cards = GetComponents<PreviewableCardReward>();

			foreach (var card in cards)
			{
				if (card.giveSpecificCard && card.card != null)
				{
					for (int i = 0; i < card.quantity; i++)
					{
						cardsList.Add(card.card);
					}
				}
			}
			return cardsList;
		}
	}

	/// <summary>
	/// Collects every preview total in one call. Cards follow the same specific-card rule as Cards
	/// but are grouped into counts, and the other totals come from their properties.
	/// </summary>
	public void GetContent(out Dictionary<Card, int> cards, out Dictionary<FeederCard, int> feeders, out Dictionary<Wildcard, int> wildcards, out Dictionary<CraftingMaterial, int> materials, out int gold)
	{
		cards = new Dictionary<Card, int>();
		var offerCards = GetComponents<PreviewableCardReward>();

		foreach (var card in offerCards)
		{
			if (card.giveSpecificCard && card.card != null)
			{
				if (!cards.ContainsKey(card.card))
					cards[card.card] = 0;

				cards[card.card] += card.quantity;
			}
		}

		feeders = FeederCards;
		wildcards = Wildcards;
		materials = Materials;
		gold = Gold;
	}

	/// <summary>
	/// Adds up quantity for each wildcard across the RewardContainer components that report
	/// IsWildcard.
	/// </summary>
	public Dictionary<Wildcard, int> Wildcards
	{
		get
		{
			var wildcards = new Dictionary<Wildcard, int>();

			var rewards = GetComponents<RewardContainer>();

			foreach(var reward in rewards.Where(x=> x.IsWildcard()))
			{
				if(!wildcards.ContainsKey(reward.wildcard))
					wildcards[reward.wildcard] = 0;
				
				wildcards[reward.wildcard] += reward.quantity;
			}

			return wildcards;
		}
	}

	/// <summary>
	/// Adds up GetReward() for each crafting material across Reward components of the
	/// CraftingMaterial type.
	/// </summary>
	public Dictionary<CraftingMaterial, int> Materials
	{
		get
		{
			var materials = new Dictionary<CraftingMaterial, int>();
		
			var rewards = GetComponents<Reward>();


			foreach(var reward in rewards)
				if(reward.rewardType == Reward.RewardType.CraftingMaterial)
				{
					if(!materials.ContainsKey(reward.craftingMaterial))
						materials[reward.craftingMaterial] = 0;
					
					materials[reward.craftingMaterial] += reward.GetReward();
				}

			return materials;
		}
	}

	public int TotalMaterials
	{
		get
		{
			int amount = 0;
			foreach (var cards in Materials.Keys)
			{
				amount += Materials[cards];
			}
			return amount;
		}
	}

	/// <summary>
	/// Sums GetReward() over the Gold rewards, giving 0 when there are none; Gems below does the
	/// same for Gems.
	/// </summary>
	public int Gold
	{
		get
		{
			var rewards = GetComponents<Reward>();
			var amount = 0;

			foreach(var reward in rewards.Where(x=> x.rewardType == Reward.RewardType.Gold))
				amount += reward.GetReward();

			return amount;
		}
	}

	public int Gems
	{
		get
		{
			var rewards = GetComponents<Reward>();
			var amount = 0;
			foreach(var reward in rewards.Where(x=> x.rewardType == Reward.RewardType.Gems))
				amount += reward.GetReward();
			return amount;
		}
	}

	/// <summary>
	/// Every listed archetype must be owned or granted by one of this offer's ArchetypeReward
	/// components, and an empty list passes. After that, each requirement that is set must be met,
	/// and the player must own at least numberOfArchetypesRequirement archetypes.
	/// </summary>
	public bool DoesPlayerFulfillRequirements()
	{
		foreach (var a in archetypes)
		{
			var archetypeToCurrency = GetComponents<ArchetypeReward>().ToList();
			if (!Session.Instance.Player.HasArchetype(a) && (archetypeToCurrency.Find(x => x.archetype == a) == null))
				return false;
		}

		bool result =
			(dungeonRequirement == null || Session.Instance.Player.HasCompletedDungeon(dungeonRequirement)) &&
			(questRequirement == null || QuestManager.Instance.CompletedQuests.Contains(questRequirement.Id)) &&
			(onboardingStepRequirement == null || Session.Instance.Player.HasCompletedOnboardingStep(onboardingStepRequirement)) &&
			numberOfArchetypesRequirement <= Session.Instance.Player.Archetypes.Count;

		return result;
	}

	public bool Expires { get { return hasDuration || hasEndDate; } }

	public bool ShouldActivateFollowUpOffer
	{
		get
		{
			if (notConvertedFollowUpOffer == null)
				return false;

			if (!Expires)
				return false;
			
			if (Shop.Instance == null)
				return false;

			// When both timing modes are set, the duration check decides.
			if (hasDuration)
			{
				// Compares the server seconds since this offer was activated with the duration
				// plus the delay. For example, activation at 1000 with durationInSeconds 3600 and
				// a delay of 600 gives true from 5200. It reads ActivatedSpecialOffers by Id, so
				// the offer must already have been activated.
				bool expired = (Shop.Instance.ServerTimeSeconds - Shop.Instance.ActivatedSpecialOffers[Id] >= followUpOfferDelayInSeconds + durationInSeconds);

				return expired;
			}

			if (hasEndDate)
			{
				// Divides end by 1000 to compare in seconds. For example, end 5,000,000 becomes
				// 5000, so with a 600-second delay the result turns true at server time 5600.
				double endDateInSeconds = end / 1000d;
				bool expired = Shop.Instance.ServerTimeSeconds >= (endDateInSeconds + followUpOfferDelayInSeconds);

				return expired;
			}

			return false;
		}
	}

}
