/*
 * Runs the monthly daily-login calendar: reward and card settings round-trip through
 * DailyLoginConfig via GetConfig and LoadConfig and are patched on Awake, while per-player state
 * arrives through Initialise, which must run before any method that reads playerInfo. Claims are
 * server commands sent through CommandManager, and their validate callbacks update playerInfo,
 * grant the reward, show a popup and schedule a local notification from the returned countdown. A
 * RealtimeManager tick lowers that countdown and removes the notification when it reaches zero.
 * Calendar days are zero-based, while the gem and wildcard day lists hold one-based day numbers.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TMPro;

public class DailyLogin : Singleton<DailyLogin>, IConfigResource
{
	/// <summary>
	/// Player save state: dailyRewards is indexed by zero-based day, claimedDailyRewards holds
	/// reward ids in claim order, and claimedSRCards holds month numbers whose SR card was taken.
	/// </summary>
	public class DailyLoginPersistence
	{
		public long loginPreviousReward;
		public int currentMonth;
		public int currentDay;
		public List<bool> dailyRewards;
		public List<int> claimedSRCards;
		public List<string> claimedDailyRewards;
		public bool canCollectReward;
		public long secondsToNextDailyBonus;
	}

	/// <summary>
	/// Serializable mirror of the public settings, with rewards and the onboarding step stored as
	/// id strings through ConfigBase.Save.
	/// </summary>
	protected class DailyLoginConfig : ConfigBase
	{
		public List<string> loginRewardIds;
		public List<OnDemandConfigResource.OnDemandConfigResourceConfig> cards;
		public string onboardingStepRequirement;
		public int dailyIntervalInSeconds;
		public int numDaysPerMonth;
		public List<int> gemRewardDays;
		public List<string> gemRewardIds;
		public List<int> wildcardRewardDays;
		public List<string> wildcardRewardIds;
		public bool dailyLoginActive;
	}

	//////////////////////////////////////////////////////////////////
	#region Attributes
	//////////////////////////////////////////////////////////////////
	public string notificationOwner = "daily_bonus_ready";

	public List<RewardContainer> loginRewards;
	public List<OnDemandCard> cards;

	public Onboarding.OnboardingStep onboardingStepRequirement;

	public int dailyIntervalInSeconds;
	public int numDaysPerMonth;

	/// <summary>
	/// One-based day numbers, matched by position with gemRewards; wildcardRewardDays pairs with
	/// wildcardRewards the same way.
	/// </summary>
	public List<int> gemRewardDays;
	public List<RewardContainer> gemRewards;

	public List<int> wildcardRewardDays;
	public List<RewardContainer> wildcardRewards;

	public bool dailyLoginActive;

	// Saved in a storage
	protected DailyLoginPersistence playerInfo;
	/// <summary>
	/// Seeded in Initialise, replaced by each claim response and lowered by the RealtimeManager
	/// tick.
	/// </summary>
	protected long secondsToNextCollection;

	[SerializeField]
	private ConfigId configId;
	#endregion

	//////////////////////////////////////////////////////////////////
	#region IConfigResource
	//////////////////////////////////////////////////////////////////
	public void GetConfig(ref ConfigBase o)
	{
		// A fresh config replaces whatever the caller passed by ref, so no earlier contents
		// survive.
		o = new DailyLoginConfig();
		DailyLoginConfig config = o as DailyLoginConfig;
		config.loginRewardIds = ConfigBase.Save(this.loginRewards);

		config.cards = new List<OnDemandConfigResource.OnDemandConfigResourceConfig>();
		foreach(OnDemandCard card in this.cards)
		{
			config.cards.Add(card.GetConfig());
		}

		config.onboardingStepRequirement = ConfigBase.Save(this.onboardingStepRequirement);

		config.dailyIntervalInSeconds = this.dailyIntervalInSeconds;
		config.numDaysPerMonth = this.numDaysPerMonth;

		// The day lists are assigned by reference, so the config and this component share the same
		// list objects.
		config.gemRewardDays = this.gemRewardDays;
		config.gemRewardIds = ConfigBase.Save(this.gemRewards);

		config.wildcardRewardDays = this.wildcardRewardDays;
		config.wildcardRewardIds = ConfigBase.Save(this.wildcardRewards);
		config.dailyLoginActive = dailyLoginActive;
	}

	public void LoadConfig(object o)
	{
		// o must be a DailyLoginConfig; any other type makes config null and the first field
		// access throws.
		DailyLoginConfig config = o as DailyLoginConfig;
		this.loginRewards = ConfigBase.Load<RewardContainer>(config.loginRewardIds);

		// cards is cleared and rebuilt rather than replaced, so it must already exist before
		// loading.
		this.cards.Clear();
		foreach(OnDemandConfigResource.OnDemandConfigResourceConfig cardConfig in config.cards)
		{
			OnDemandCard card = new OnDemandCard();
			card.Initialise(cardConfig);
			this.cards.Add(card);
		}

		this.onboardingStepRequirement = ConfigBase.Load<Onboarding.OnboardingStep>(config.onboardingStepRequirement);

		this.dailyIntervalInSeconds = config.dailyIntervalInSeconds;
		this.numDaysPerMonth = config.numDaysPerMonth;

		this.gemRewardDays = config.gemRewardDays;
		this.gemRewards = ConfigBase.Load<RewardContainer>(config.gemRewardIds);

		this.wildcardRewardDays = config.wildcardRewardDays;
		this.wildcardRewards = ConfigBase.Load<RewardContainer>(config.wildcardRewardIds);
		dailyLoginActive = config.dailyLoginActive;
	}

	public void ApplyConfigPatches()
	{
		// There may be NO config patch manager
		if(Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DailyLoginConfig>(this, false);
		}
	}

	public string Id { get { return this.configId != null ? this.configId.Value : null; } }

	public void ResetId()
	{
		// Called from Reset as well, so a component newly added in the editor gets its own id.
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}
	#endregion

	//////////////////////////////////////////////////////////////////
	#region MonoBehaviour
	//////////////////////////////////////////////////////////////////
	void Reset()
	{
		this.ResetId();
	}

	protected override void Awake()
	{
		base.Awake();

		// Patches are requested as DailyLoginConfig, the same type GetConfig and LoadConfig
		// exchange.
		this.ApplyConfigPatches();
	}
	#endregion

	//////////////////////////////////////////////////////////////////
	#region Methods
	//////////////////////////////////////////////////////////////////
	public void Initialise(DailyLoginPersistence dailyLoginInfo)
	{
		// The persistence object is kept by reference, so later claims change the caller's object
		// directly.
		this.playerInfo = dailyLoginInfo;
		
		this.secondsToNextCollection = this.playerInfo.secondsToNextDailyBonus;

		// Local Notification
		Singleton<NotificationManager>.Instance.RemoveLocalNotification(notificationOwner);
		// Any old notification is removed first, and a new one is only scheduled while the reward
		// is locked; with 3600 seconds left it fires one hour from now.
		if(!this.playerInfo.canCollectReward)
		{
			Singleton<NotificationManager>.Instance.AddLocalNotification(notificationOwner,
																		 "DAILY_LOGIN_CALENDAR_NOTIFICATION_01".Localise(),
																		 System.DateTime.Now.AddSeconds(secondsToNextCollection));
		}

		RealtimeManager realtimeManager = this.gameObject.AddComponent<RealtimeManager>();
		// DecrementSecondsToNextCollection now runs on every RealtimeManager tick.
		realtimeManager.Add(DecrementSecondsToNextCollection);
	}

	public bool CanShowDailyLoginCalendar()
	{
		// All five must hold; the onboarding check is evaluated last, and it dereferences the
		// session player.
		return Singleton<FrontEnd>.Instance &&
			   Singleton<DailyLoginUI>.Instance &&
			   dailyLoginActive &&
			   this.playerInfo.canCollectReward &&
			   Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(this.onboardingStepRequirement);
	}

	public void ShowDailyLoginCalendarIfNeeded()
	{
		if(this.CanShowDailyLoginCalendar())
		{
			Singleton<DailyLoginUI>.Instance.Activate();
		}
	}

	public void ShowOnboardingLoginCalendar()
	{
		if(dailyLoginActive)
		{
			// The start command is sent and the calendar opens at once without waiting for the
			// reply, so canCollectReward only changes later, when the callback runs.
			StartDailyLogin();
			ForceShowLoginCalendar();
		}
	}

	public void ForceShowLoginCalendar()
	{
		// Unlike CanShowDailyLoginCalendar, this skips the canCollectReward and onboarding checks.
		if(Singleton<FrontEnd>.Instance && Singleton<DailyLoginUI>.Instance && dailyLoginActive)
		{
			Singleton<DailyLoginUI>.Instance.Activate();
		}
	}

	public int GetCurrentDay()
	{
		return this.playerInfo.currentDay;
	}

	public int GetCurrentMonth()
	{
		return this.playerInfo.currentMonth;
	}

	public bool IsLastDay()
	{
		// The final zero-based day holds the SR card instead of a daily reward; with 30 days per
		// month that is day 29.
		return this.GetCurrentDay() == (this.numDaysPerMonth - 1);
	}

	public bool CurrentDayAlreadyClaimed()
	{
		// An empty list counts as nothing claimed and avoids indexing into it.
		if(this.playerInfo.dailyRewards.Count == 0)
		{
			return false;
		}

		if(IsLastDay())
		{
			return this.CurrentSRCardAlreadyClaimed();
		}

		int currentDay = this.GetCurrentDay();
		// Assumes dailyRewards has an entry for the current day.
		return this.playerInfo.dailyRewards[currentDay];
	}

	public bool CurrentSRCardAlreadyClaimed()
	{
		if(this.playerInfo.claimedSRCards.Count == 0)
		{
			return false;
		}

		// Only whether the current month appears in the list matters, not its position.
		return this.playerInfo.claimedSRCards.Contains(this.playerInfo.currentMonth);
	}

	public RewardContainer GetReward(int day)
	{
		// Negative days have no reward and return null.
		if(day < 0)
		{
			return null;
		}

		// Future reward
		if(day >= this.playerInfo.claimedDailyRewards.Count)
		{
			if(this.IsGemsDay(day))
			{
				int gemRewardDaysIndex = this.gemRewardDays.FindIndex(x => x == (day + 1));
				// IsGemsDay guarantees a match, so the index is never -1; a reward list shorter
				// than the day list gives null.
				return gemRewardDaysIndex < this.gemRewards.Count ? this.gemRewards[gemRewardDaysIndex] : null;
			}
			else if(this.IsWildcardDay(day))
			{
				int wildcardRewardDaysIndex = this.wildcardRewardDays.FindIndex(x => x == (day + 1));
				return wildcardRewardDaysIndex < this.wildcardRewards.Count ? this.wildcardRewards[wildcardRewardDaysIndex] : null;
			}

			// A future ordinary day has no known reward yet.
			return null;
		}
		// Past Reward
		else
		{
			// Past rewards are read by position: the nth claimed id is taken as day n's reward,
			// then searched across all three lists, with the first match returned or null when
			// none matches.
			string reward_id = this.playerInfo.claimedDailyRewards[day];

			// WARNING: This list may be big!
			List<RewardContainer> allRewards = new List<RewardContainer>();
			allRewards.AddRange(this.loginRewards);
			allRewards.AddRange(this.gemRewards);
			allRewards.AddRange(this.wildcardRewards);

			return allRewards.Find(x => x.Id == reward_id);
		}
	}

	public bool IsGemsDay(int day)
	{
		return this.gemRewardDays.Contains(day + 1);
	}

	public bool IsWildcardDay(int day)
	{
		return this.wildcardRewardDays.Contains(day + 1);
	}

	public int GetNumDailyRewards()
	{
		// Excludes the last day, which is the SR card; GetNumTotalRewards counts it.
		return this.numDaysPerMonth - 1;
	}

	public int GetNumTotalRewards()
	{
		return this.numDaysPerMonth;
	}

	public bool ShouldShowCalendarButton()
	{
		// The calendar button appears only after today's reward has been claimed.
		return this.dailyLoginActive && this.CurrentDayAlreadyClaimed();
	}

	public void ClaimTodaysReward()
	{
		// Block inputs between previous request and new one results
		Singleton<ConnectingUI>.Instance.Push();

		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "claim_daily_reward";

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(cmd);

		// Specify the callback function to check validity of the response
		packet.validate = delegate(object response)
		{
			// response looks like [ {"resp": <object>}, {"cash": <real amount of our currency>} ]
			Singleton<ConnectingUI>.Instance.Pop();
			APPDebug.Log(APPDebug.Category.LOG,string.Format("Server  response: {0}", response));

			JArray commandList = response as JArray;
			// Reads the first command's resp object; a missing key makes the casts below throw.
			JObject cmdResponse = commandList[0]["resp"] as JObject;
			JArray addedCards = cmdResponse["added_cards"] as JArray;

			List<Card.CardPersistence> added_cards = new List<Card.CardPersistence>();
			foreach(JToken card in addedCards)
			{
				// Each card token is serialized back to JSON and deserialized into a
				// CardPersistence.
				added_cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(card)));
			}

			bool is_gems_reward = (bool)cmdResponse["is_gems_reward"];
			bool is_wildcard_reward = (bool)cmdResponse["is_wildcard_reward"];
			string reward_container_id = (string)cmdResponse["reward_container_id"];

			// WARNING: This list may be big!
			RewardContainer reward = null;
			List<RewardContainer> allRewards = new List<RewardContainer>();
			allRewards.AddRange(this.loginRewards);
			allRewards.AddRange(this.gemRewards);
			allRewards.AddRange(this.wildcardRewards);
			// The returned id is resolved against login, gem and wildcard rewards together.
			reward = allRewards.Find(x => x.Id == reward_container_id);

			int currentDay = this.GetCurrentDay();
			// The id is appended in claim order, which is what GetReward later uses to read a past
			// day by index.
			this.playerInfo.dailyRewards[currentDay] = true;
			this.playerInfo.claimedDailyRewards.Add(reward_container_id);
			// After a claim, collecting is allowed again only on the last day while this month's
			// SR card is unclaimed, which leaves ClaimSRCard open; the current day itself is not
			// advanced here.
			this.playerInfo.canCollectReward = (this.IsLastDay() && !this.CurrentSRCardAlreadyClaimed()) ? true : false;

			// An id that matches no local reward still marks the day as claimed but grants
			// nothing.
			if(reward)
			{
				// An on-demand card that is not loaded yet is granted from a coroutine once its
				// asset has loaded.
				if(reward.IsOnDemandCard() && !reward.onDemandCard.IsLoaded)
				{
					StartCoroutine(this.ShowCardRewardPopUp(reward, added_cards));
				}
				else
				{
					reward.GiveReward(Singleton<DailyLoginUI>.Instance.rewardCategory, false, added_cards);
					Analytics.OnDailyLoginReward(Singleton<DailyLoginUI>.Instance.rewardCategory);
					Singleton<DailyLoginUI>.Instance.ShowRewardPopUp();
				}
			}

			// The server's countdown replaces the local one and schedules the next reminder.
			this.secondsToNextCollection = (long)cmdResponse["seconds_to_next_daily_bonus"];
			Singleton<NotificationManager>.Instance.AddLocalNotification(notificationOwner,
																		 "DAILY_LOGIN_CALENDAR_NOTIFICATION_01".Localise(),
																		 System.DateTime.Now.AddSeconds(secondsToNextCollection));
			// Returning true marks the response as accepted.
			return true;
		};

		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	/// <summary>
	/// Pushes a new input block after the callback's pop, and lifts it only once the card load
	/// yields back.
	/// </summary>
	IEnumerator ShowCardRewardPopUp(RewardContainer reward, List<Card.CardPersistence> added_cards)
	{
		// Block other inputs while waiting
		Singleton<ConnectingUI>.Instance.Push();

		// Wait until the card gets loaded from the on-demand assetbundle
		yield return reward.onDemandCard.Load(this);

		// Restore user input
		Singleton<ConnectingUI>.Instance.Pop();
		
		reward.GiveReward(Singleton<DailyLoginUI>.Instance.rewardCategory, false, added_cards);
		Singleton<DailyLoginUI>.Instance.ShowRewardPopUp();
	}

	public void ClaimSRCard()
	{
		// Block inputs between previous request and new one results
		Singleton<ConnectingUI>.Instance.Push();

		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "claim_srcard";

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(cmd);

		// Specify the callback function to check validity of the response
		packet.validate = delegate(object response)
		{
			// response looks like [ {"resp": <object>}, {"cash": <real amount of our currency>} ]
			Singleton<ConnectingUI>.Instance.Pop();
			APPDebug.Log(APPDebug.Category.LOG,string.Format("Server  response: {0}", response));

			JArray commandList = response as JArray;
			JObject cmdResponse = commandList[0]["resp"] as JObject;
			JArray addedCards = cmdResponse["added_cards"] as JArray;

			List<Card.CardPersistence> added_cards = new List<Card.CardPersistence>();
			foreach(JToken added_card in addedCards)
			{
				added_cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(added_card)));
			}

			string card_id = (string)cmdResponse["card_id"];

			// Records this month's SR card as claimed and locks collection until the server
			// reports otherwise.
			this.playerInfo.claimedSRCards.Add(this.playerInfo.currentMonth);
			this.playerInfo.canCollectReward = false;

			// The server's card id is matched against the configured on-demand cards; the
			// referenced object must carry a Card component.
			OnDemandCard card = this.cards.Find(x => x.Id == card_id);
			if(card != null)
			{
				Card c = card.GetReference().GetComponent<Card>();
				RewardContainer.GiveRewardCard(c, Singleton<DailyLoginUI>.Instance.rewardCategory, 1, added_cards);
				Singleton<DailyLoginUI>.Instance.ShowSRCardRewardPopUp(card.GetReference());
				Analytics.OnDailyLoginReward(Singleton<DailyLoginUI>.Instance.rewardCategory);
			}
			else
			{
				// Playerinfo has already been updated, so the claim stays recorded even when the
				// card cannot be shown.
				APPDebug.Log("Daily Login - Error! The rewarded card on server is not present on client");
			}

			this.secondsToNextCollection = (long)cmdResponse["seconds_to_next_daily_bonus"];
			Singleton<NotificationManager>.Instance.AddLocalNotification(notificationOwner,
																		 "DAILY_LOGIN_CALENDAR_NOTIFICATION_01".Localise(),
																		 System.DateTime.Now.AddSeconds(secondsToNextCollection));
			return true;
		};

		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	// Silently activate the login (so it's no disruptive)
	// This command will show the reward calendar on next login
	private void StartDailyLogin()
	{
		// Unlike the claim commands, this one does not block input and only updates
		// canCollectReward.
		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "start_daily_login";

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(cmd);

		// Specify the callback function to check validity of the response
		packet.validate = delegate(object response)
		{
			// response looks like [ {"resp": <object>}, {"cash": <real amount of our currency>} ]
			APPDebug.Log(APPDebug.Category.LOG,string.Format("Server  response: {0}", response));

			JArray commandList = response as JArray;
			JObject cmdResponse = commandList[0]["resp"] as JObject;
			bool can_collect = (bool)cmdResponse["can_collect"];
			this.playerInfo.canCollectReward = can_collect;
			
			return true;
		};

		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}

	// This is a RealtimeManager callback!!
	private void DecrementSecondsToNextCollection(int seconds)
	{
		// seconds is the elapsed time reported by RealtimeManager; the count keeps falling below
		// zero, and the notification removal repeats on each tick once it is at or below zero.
		this.secondsToNextCollection -= seconds;
		if(this.secondsToNextCollection <= 0)
		{
			Singleton<NotificationManager>.Instance.RemoveLocalNotification(notificationOwner);
		}
	}
	#endregion
}
