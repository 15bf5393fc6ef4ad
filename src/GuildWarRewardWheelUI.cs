/*
 * Drives the reward wheel screen for a finished guild war. Populate fills the wheel and a numbered
 * description row per reward from RewardsTier, and shows spin count and rank when no war is
 * running but a previous one exists. Pressing spin calls SpinWheel, which starts the animation,
 * records the spin with the controller and sends a command to the server. The server reply picks
 * the reward by id, stops the wheel on it, grants it and moves the state machine to RewardPopUp.
 * Each state change re-applies the activation rules, and Update keeps the spin button and
 * background tap in step with the wheel.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class GuildWarRewardWheelUI : MonoBehaviour
{
	public GameObject ui;

	public SpinningWheel wheel;
	public GameObject arrow; 
	public GameObject infoContainer;
	public TextMeshProUGUI title;
	public TextMeshProUGUI numSpinsText;
	public TextMeshProUGUI rankText;
	public Button spinButton;
	public Button leaderboardButton;
	public Button guildRanksButton;
	public RewardsReceivedUI rewardPopUp;
	public GameObject rewardPopUpEffects;
	public GameObject leaderboardPrefab;
	public GameObject guildStandingPrefab;

	public Transform rewardDescriptions;
	public GameObject rewardDescriptionPrefab;

	private StateMachine _SM;
	public StateMachine SM { get	{ return _SM; } }

	public string rewardCategory = "guild_war_reward";
	/// <summary>
	/// Visibility rules registered in Awake; they are re-applied only when activation.Update runs,
	/// which happens in OnStateMachineStateChange.
	/// </summary>
	ActivationController	activation = new ActivationController();
	/// <summary>
	/// Starts at 0, so the spin button does nothing until Populate or SpinWheel reads the count
	/// from the controller.
	/// </summary>
	private int remainingSpins;
	public GuildWarEventRewardsTier RewardsTier { get; set; }

	void Awake()
	{
		_SM = GetComponent<StateMachine>();
	
		activation.Add(rewardPopUp.gameObject, () => _SM.CurrentState == "RewardPopUp", false);
		
		// The arrow, spin button, info panel and both ranking buttons all share the same
		// visibility condition.
		activation.Add(arrow, () => ShouldShowRankInfo(), false);
		activation.Add(spinButton.gameObject, () => ShouldShowRankInfo(), false);
		activation.Add(infoContainer.gameObject, () => ShouldShowRankInfo(), false);
		activation.Add(leaderboardButton.gameObject, () => ShouldShowRankInfo(), false);
		activation.Add(guildRanksButton.gameObject, () => ShouldShowRankInfo(), false);
		
		leaderboardButton.onClick.RemoveAllListeners();
		leaderboardButton.onClick.AddListener(() =>
		{
			GameObject leaderboard = Singleton<GuildWarController>.Instance.InstantiateUI(leaderboardPrefab);
			
			if (leaderboard)
			{
				GuildWarLeaderboard script = leaderboard.GetComponent<GuildWarLeaderboard>();
				script.TopPrizeButtonActive = false;
				script.ZoomToMyGuild();
			}
		});

		guildRanksButton.onClick.RemoveAllListeners();
		guildRanksButton.onClick.AddListener(() =>
		{
			GameObject guildStanding = Singleton<GuildWarController>.Instance.InstantiateUI(guildStandingPrefab);

			if (guildStanding)
			{
				GuildWarGuildStanding script = guildStanding.GetComponent<GuildWarGuildStanding>();
				script.Populate();
			}
		});
	}

	/// <summary>
	/// True only when no guild war is running and a previous one exists; it gates both SpinWheel
	/// and the visibility rules.
	/// </summary>
	bool ShouldShowRankInfo()
	{
		return !Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent() && Singleton<GuildWarController>.Instance.ThereIsAPreviousGuildWarEvent();
	}

	void OnDestroy()
	{
		if (Singleton<GuildWarController>.Instance != null)
		{
			Singleton<GuildWarController>.Instance.RewardWheelUIInstance = null;
		}
	}

	void Start()
	{
		// Tapping the root object closes the screen; EnableDimmer later removes or restores this
		// same listener.
		Button button = ui.GetComponent<Button>();

		if (button != null)
		{
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() =>
			{
				Destroy(gameObject);
			});
		}

		if (spinButton != null)
		{
			spinButton.onClick.RemoveAllListeners();
			spinButton.onClick.AddListener(() =>
			{
				if (remainingSpins > 0)
				{
					SpinWheel();
				}
			}
			);
		}
	}

	/// <summary>
	/// Each frame, while the wheel spins, both the spin button and the close-on-tap background are
	/// off, so the screen cannot close mid-spin. Once stopped, the background closes the screen
	/// again, and the spin button is enabled only while spins remain.
	/// </summary>
	void Update()
	{
		if (wheel.IsSpinning())
		{
			EnableSpinButton(false);
			EnableDimmer(false);
		}
		else
		{
			if (remainingSpins == 0)
			{
				EnableSpinButton(false);
				EnableDimmer(true);
			}
			else
			{
				EnableSpinButton(true);
				EnableDimmer(true);
			}
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();
		
		if (change.To == "RewardPopUp")
		{
			// GenerateUI must run before Clear, since it builds the popup from the rewards stored
			// under rewardCategory that Clear then empties.
			rewardPopUpEffects.SetActive(false);
			rewardPopUp.GenerateUI(rewardCategory);
			rewardPopUp.GetComponent<RewardsReceivedUI>().SetupDismissButtons( ()=>
			{
				// Dismissing the popup sends Back to the state machine.
				_SM.SendEvent("Back");
			});
			
			Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);
		}
	}

	public void Populate()
	{
		if (RewardsTier)
		{
			title.text = RewardsTier.GetTierTitle();
			wheel.Rewards = RewardsTier.rewards;
			StartCoroutine(wheel.Populate());
			
			// -- populate the rewards description for this tier:
			int i = 1;
			// Rows are numbered from 1, so the third reward container is passed 3.
			foreach (RewardContainer container in RewardsTier.rewards)
			{
				GameObject rewardDescriptionGO = GameObject.Instantiate(rewardDescriptionPrefab);
				rewardDescriptionGO.transform.SetParent(rewardDescriptions, false);
				GuildWarRewardDescription description = rewardDescriptionGO.GetComponent<GuildWarRewardDescription>();
				description.Populate(i, container);
				i++;
			}
			
			if (ShouldShowRankInfo())
			{
				GuildWarController.GuildRankingEntry rankInfo = Singleton<GuildWarController>.Instance.GetRankInfo();
				
				remainingSpins = Singleton<GuildWarController>.Instance.GetRemainingSpins();
				// The second format value falls back to the remaining count when there is no rank
				// entry.
				numSpinsText.text = string.Format("GW_NUMBER_OF_SPINS".Localise(), remainingSpins, rankInfo != null ? rankInfo.totalSpins : remainingSpins);

				// The controller's rank is zero-based, so rank 0 shows as 1; with no entry -1 is
				// shown.
				int rank = rankInfo != null ? rankInfo.rank + 1 : -1;
				rankText.text = string.Format("GW_PLAYER_RANK_IN_GUILD".Localise(), rank, Singleton<GuildWarController>.Instance.GuildMembersRanks.Count);

				if (remainingSpins == 0)
				{
					EnableSpinButton(false);
				}
		
			}
		}
	}

	public void SpinWheel()
	{
		if (!ShouldShowRankInfo())
		{
			APPDebug.LogError("GuildWarRewardWheelUI - Spin Wheel: Can't spin wheel");
			return;
		}

		// The spin is recorded and the counter refreshed before the server replies.
		wheel.StartSpinning();
		Singleton<GuildWarController>.Instance.OnSpinPerformed();

		GuildWarController.GuildRankingEntry rankInfo = Singleton<GuildWarController>.Instance.GetRankInfo();
		remainingSpins = Singleton<GuildWarController>.Instance.GetRemainingSpins();
		numSpinsText.text = string.Format("GW_NUMBER_OF_SPINS".Localise(), remainingSpins, rankInfo != null ? rankInfo.totalSpins : remainingSpins);
		if (remainingSpins == 0)
		{
			EnableSpinButton(false);
		}

		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "guild_war_event_spin_wheel";
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(cmd);
		// Runs when the server reply arrives and expects an array whose first element holds a
		// "resp" object.
		packet.validate = (response) =>		// Make a SpinWheel call to Server
		{
			APPDebug.Log(APPDebug.Category.Server, "Server  response: " + response);    // response includes Server message
			JArray array = response as JArray;
			JObject resp_obj = array[0]["resp"] as JObject;

			bool success = (bool)resp_obj["success"];						// Get success response from server
			if (success)
			{
				JArray added_cards = resp_obj["added_cards"] as JArray;	// Get added_cards from server
				List<Card.CardPersistence> added_cards_persistences = new List<Card.CardPersistence>();
	
				foreach (JToken token in added_cards)
				{
					// Each card token is round-tripped through JSON text into a
					// Card.CardPersistence.
					added_cards_persistences.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(token)));
				}
				
				// search for the reward container based on the reward_container_id
				string reward_container_id = (string)resp_obj["reward_container_id"];
				
				// The reward is matched by id against this tier. When nothing matches, nothing is
				// granted and the screen closes.
				int index = RewardsTier != null ? RewardsTier.rewards.FindIndex(x => x.Id == reward_container_id) : -1;
				RewardContainer reward = index != -1 ? RewardsTier.rewards[index] : null;
				if (reward)
				{
					// -- ensure that everything is loaded for this reward:
					if (reward.IsOnDemandCard() && !reward.onDemandCard.IsLoaded)
					{
						// Loading is started alongside the stop animation rather than awaited.
						StartCoroutine(reward.onDemandCard.Load(this));
					}
					
					// The wheel is told which reward id to land on, and the callback runs only
					// after it stops.
					StartCoroutine(wheel.StopSpinning(reward.Id, () =>
					{
						// The server's added cards are passed so the granted cards match the
						// server's record.
						reward.GiveReward(rewardCategory, false, added_cards_persistences, null);    //  Get the Guild Reward after the wheel has stopped
								
						//Analytics
						Analytics.OnGuildWarSpinRewards();

						// Entering RewardPopUp makes OnStateMachineStateChange build and show the
						// popup.
						_SM.SendEvent("ShowRewardPopUp");
						
						// -- onboarding
						if (reward.IsCard() && reward.card != null && reward.card.IsLegendary())
						{
							Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("FirstLegendaryReceived");
						}
					}));
				}
				else
				{
					Destroy(gameObject);
				}
			}
			else
			{
				APPDebug.LogError("Couldn't spin the wheel!!");
				Destroy(gameObject);
			}
			// Returns true even when success is false; the failure is logged and the screen closes.
			return true;
		};
		
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}


	/// <summary>
	/// A disabled button is fully desaturated (1) and an enabled one has no desaturation (0);
	/// disabling the Button component is what blocks clicks.
	/// </summary>
	void EnableSpinButton(bool enable)
	{
		UIDesaturate spinButtonUIDesaturate = spinButton.GetComponent<UIDesaturate>();
		float value = 1.0f;
		if (enable)
		{
			value = 0.0f;
		}

		spinButtonUIDesaturate.SetDesaturation(value);
		spinButton.enabled = enable;
	}
	/// <summary>
	/// Called every frame from Update; it clears all listeners each time and re-adds the close
	/// action only when enabled.
	/// </summary>
	void EnableDimmer(bool enable)
	{
		Button button = ui.GetComponent<Button>();

		if (button != null)
		{
			button.onClick.RemoveAllListeners();
			if (enable)
			{
				button.onClick.AddListener(() =>
					{
						Destroy(gameObject);
					});
			}
		}
	}
}
