/*
 * Singleton that owns the local player's guild state and all server traffic for it. Tunable limits
 * are public fields that GetConfig and LoadConfig copy to and from the nested GuildConfig, and
 * Awake applies config patches before seeding the counters. Reads are HTTP GET requests; changes
 * are CommandManager packets whose validate callbacks parse the reply, post chat notices and often
 * start another Pull. Pull is the hub: it replaces PlayerGuild and the cooldown counters, and
 * setting PlayerGuild rebuilds or refreshes the chat item lists that GuildUI shows. Countdowns
 * registered in Start call Pull again when a cooldown runs out, and a repeating heartbeat reports
 * activity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using BestHTTP;

public class GuildController : Singleton<GuildController>, IConfigResource
{
	public int fameLevelRequired;
	public int maximumSize;
	public int createGuildCost;
	public int secondsBetweenBoosterCardRequests;
	public int numberOfBoostersToRequest;
	public Card.ECardRarity maxGiftRarity;
	/// <summary>
	/// Indexed by the integer value of Card.ECardRarity. DonateBooster reads it at
	/// (int)card.rarity, and LoadConfig rebuilds it in that order.
	/// </summary>
	[CollectionAttribute(typeof(Card.ECardRarity))] public List<int> giftPointsPerRarity;
	public int giftPointsRequiredForReward;
	public int messageAllExpirationInSeconds;
	public int activityTimeoutInSeconds;
	public int heartBeatPeriodInSeconds;
	public int maxBoosterDonationsPerInterval;
	public int boosterDonationIntervalInSeconds;
	public int secondsBetweenMessageAll;
	public int giftPointsIntervalInSeconds;
	public int giftPointsIntervalWarningInSeconds;
	public int maxMessagesToShow;
	public bool disableGuilds;
	public int joinRequestExpirationInSeconds;
	public int maxJoinRequests;

	/// <summary>
	/// Refilled by Pull only while the player has no guild; each Pull replaces the whole list.
	/// </summary>
	public List<Guild> GuildInvitations { get; private set; }
	public List<Guild> GuildsToJoin { get; private set; }

	StateMachine SM { get; set; }
	/// <summary>
	/// The booster request cooldown. CanMakeRequest is true at zero or below.
	/// </summary>
	public int SecondsToNextRequest { get; set; }
	public int ActiveMembers { get; set; }
	/// <summary>
	/// Seeded from boosterDonationIntervalInSeconds in Awake and later replaced by Pull. A negative
	/// value stops its countdown.
	/// </summary>
	public int SecondsToNextBoosterDonationsInterval { get; set; }
	public int BoosterDonationsLeft { get; set; }

	public int SecondsToNextMessageAll { get; set; }
	public int SecondsToNextGiftPointsInterval { get; set; }
	/// <summary>
	/// Ids of guilds this player has asked to join. RequestToJoinGuild adds to it, and a guildless
	/// Pull replaces it.
	/// </summary>
	public HashSet<string> PlayerJoinRequests { get; set; }
	public int GiftCollections { get; set; }

	/// <summary>
	/// Config shape for the guild settings. Gift points are a rarity-keyed map here but a list on
	/// the component, and the dungeon is stored by its resource Id rather than as an object.
	/// </summary>
	private class GuildConfig : ConfigBase
	{
		public int fameLevelRequired;
		public int maximumSize;
		public int createGuildCost;
		public int secondsBetweenBoosterCardRequests;
		public int numberOfBoostersToRequest;
		public Card.ECardRarity maxGiftRarity;
		public Dictionary<Card.ECardRarity, int> giftPointsPerRarity = new Dictionary<Card.ECardRarity, int>();
		public int giftPointsRequiredForReward;
		public int messageAllExpirationInSeconds;
		public int activityTimeoutInSeconds;
		public int heartBeatPeriodInSeconds;
		public int maxBoosterDonationsPerInterval;
		public int boosterDonationIntervalInSeconds;
		public int secondsBetweenMessageAll;
		public int giftPointsIntervalInSeconds;
		public int giftPointsIntervalWarningInSeconds;
		public int maxMessagesToShow;
		public bool disableGuilds;
		public string dungeon;
		public string sceneName;
		public int partySize;
		public int joinRequestExpirationInSeconds;
		public int maxJoinRequests;
	}

	/// <summary>
	/// Reuses the passed instance when there is one and creates a GuildConfig when it is null. Any
	/// non-null o must already be a GuildConfig, or the cast yields null. List index i is written
	/// under (ECardRarity)i, so the list order must follow the enum. dungeon must be assigned,
	/// because its Id is read.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		if(o == null)
		{
			o = new GuildConfig();
		}

		GuildConfig c = o as GuildConfig;
		c.fameLevelRequired = fameLevelRequired;
		c.maximumSize = maximumSize;
		c.createGuildCost = createGuildCost;
		c.secondsBetweenBoosterCardRequests = secondsBetweenBoosterCardRequests;
		c.numberOfBoostersToRequest = numberOfBoostersToRequest;
		c.maxGiftRarity = maxGiftRarity;
		c.giftPointsRequiredForReward = giftPointsRequiredForReward;
		c.messageAllExpirationInSeconds = messageAllExpirationInSeconds;
		c.activityTimeoutInSeconds = activityTimeoutInSeconds;
		c.heartBeatPeriodInSeconds = heartBeatPeriodInSeconds;
		c.maxBoosterDonationsPerInterval = maxBoosterDonationsPerInterval;
		c.boosterDonationIntervalInSeconds = boosterDonationIntervalInSeconds;
		c.secondsBetweenMessageAll = secondsBetweenMessageAll;
		c.giftPointsIntervalInSeconds = giftPointsIntervalInSeconds;
		c.giftPointsIntervalWarningInSeconds = giftPointsIntervalWarningInSeconds;
		c.maxMessagesToShow = maxMessagesToShow;
		c.disableGuilds = disableGuilds;
		c.dungeon = dungeon.Id;
		c.sceneName = sceneName;
		c.partySize = partySize;
		c.joinRequestExpirationInSeconds = joinRequestExpirationInSeconds;
        c.maxJoinRequests = maxJoinRequests;

		for(int i = 0; i < giftPointsPerRarity.Count; i++)
		{
			c.giftPointsPerRarity[(Card.ECardRarity)(i)] = giftPointsPerRarity[i];
		}
	}

	/// <summary>
	/// o must be a GuildConfig. The dungeon is resolved again from its Id through
	/// ConfigResourceManager.
	/// </summary>
	public void LoadConfig(object o)
	{
		GuildConfig c = o as GuildConfig;
		fameLevelRequired = c.fameLevelRequired;
		maximumSize = c.maximumSize;
		createGuildCost = c.createGuildCost;
		secondsBetweenBoosterCardRequests = c.secondsBetweenBoosterCardRequests;
		numberOfBoostersToRequest = c.numberOfBoostersToRequest;
		maxGiftRarity = c.maxGiftRarity;
		giftPointsRequiredForReward = c.giftPointsRequiredForReward;
		messageAllExpirationInSeconds = c.messageAllExpirationInSeconds;
		activityTimeoutInSeconds = c.activityTimeoutInSeconds;
		heartBeatPeriodInSeconds = c.heartBeatPeriodInSeconds;
		maxBoosterDonationsPerInterval = c.maxBoosterDonationsPerInterval;
		boosterDonationIntervalInSeconds = c.boosterDonationIntervalInSeconds;
		secondsBetweenMessageAll = c.secondsBetweenMessageAll;
		giftPointsIntervalInSeconds = c.giftPointsIntervalInSeconds;
		giftPointsIntervalWarningInSeconds = c.giftPointsIntervalWarningInSeconds;
		maxMessagesToShow = c.maxMessagesToShow;
		disableGuilds = c.disableGuilds;
		dungeon = Singleton<ConfigResourceManager>.Instance.GetResource<PVPDungeon>(c.dungeon);
		sceneName = c.sceneName;
		partySize = c.partySize;
		joinRequestExpirationInSeconds = c.joinRequestExpirationInSeconds;
		maxJoinRequests = c.maxJoinRequests;

		// Rebuilds the per-rarity list from the server's rarity-keyed map, Common through
		// SSRare, so that index i matches (int)rarity again. Every rarity in that range must be
		// present in the map, or the indexer throws.
		giftPointsPerRarity = new List<int>();
		for(int i = (int)Card.ECardRarity.Common; i <= (int)Card.ECardRarity.SSRare; i++)
		{
			giftPointsPerRarity.Add(c.giftPointsPerRarity[(Card.ECardRarity)(i)]);
		}
	}

	[SerializeField] ConfigId configId;
	/// <summary>
	/// Null when no ConfigId has been assigned.
	/// </summary>
	public string Id { get { return configId == null ? null : configId.Value; } }
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}
	private void Reset() { ResetId(); }  //called when its added to a game object

	/// <summary>
	/// Lets plain messages, booster requests and join requests be handled as chat entries that
	/// share a TimeStamp.
	/// </summary>
	public abstract class ChatItemBase
	{
		public abstract long TimeStamp { get; }
	}
	public class ChatItemMessage : ChatItemBase
	{
		Chat.Message message;

		public ChatItemMessage(Chat.Message m)
		{
			message = m;
		}

		public Chat.Message Message { get { return message; } }
		public override long TimeStamp { get { return message.timestamp; } }
		/// <summary>
		/// The chat row built for this message. OnMessageReceived destroys it when the message
		/// drops off the capped list.
		/// </summary>
		public GameObject ui { get; set; }
	}

	public class ChatItemBoosterRequest : ChatItemBase
	{
		GuildBoosterCardRequest request;

		public ChatItemBoosterRequest(GuildBoosterCardRequest r)
		{
			request = r;
		}

		public GuildBoosterCardRequest Request { get { return request; } }
		/// <summary>
		/// Uses chatTimeStamp, not timeStamp, so a booster request sits in the chat at the moment
		/// it was posted.
		/// </summary>
		public override long TimeStamp { get { return request.chatTimeStamp; } }
	}

	public class ChatItemJoinRequest : ChatItemBase
	{
		GuildJoinRequest request;

		public ChatItemJoinRequest(GuildJoinRequest req)
		{
			request = req;
		}

		public GuildJoinRequest Request { get { return request; } }
		public override long TimeStamp { get { return request.chatTimeStamp; } }
	}
	Guild playerGuild = null;
	/// <summary>
	/// Null clears all three chat lists. A guild with a different id rebuilds them, and the same id
	/// refreshes them, which also updates an open chat view. A non-null guild then has its members
	/// sorted and its member list rebuilt if GuildUI is present and not "Inactive".
	/// </summary>
	public Guild PlayerGuild
	{
		get { return playerGuild; }
		set
		{
			if(value == null)
			{
				playerGuild = value;
				MessageChatItems.Clear();
				BoosterRequestChatItems.Clear();
				JoinRequestChatItems.Clear();
			}
			else if(playerGuild == null || playerGuild.id != value.id)
			{
				playerGuild = value;
				RebuildChatItems();
			}
			else
			{
				playerGuild = value;
				RefreshChatItems();
			}

			if(playerGuild != null)
			{
				playerGuild.SortMembers();
				if(Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.SM.CurrentState != "Inactive")
				{
					Singleton<GuildUI>.Instance.guildInfo.RebuildMemberList();
				}
			}
		}
	}

	public List<ChatItemMessage> MessageChatItems;
	public List<ChatItemBoosterRequest> BoosterRequestChatItems;
	public List<ChatItemJoinRequest> JoinRequestChatItems;

	[CollectionAttribute(typeof(EGuildPosition))] public Sprite[] memberStars;
	public PVPDungeon dungeon;
	public string sceneName;
	public int partySize;
	/// <summary>
	/// Order matters here. Patches must load before the counters are seeded from
	/// boosterDonationIntervalInSeconds and maxBoosterDonationsPerInterval, and the chat lists must
	/// exist before PlayerGuild = null calls Clear on them.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		ApplyConfigPatches();

		SM = GetComponent<StateMachine>();
		GuildInvitations = new List<Guild>();
		GuildsToJoin = new List<Guild>();

		//set PlayerGuild before GuildUI.Awake(), so the UI has access to it.
		MessageChatItems = new List<ChatItemMessage>();
		BoosterRequestChatItems = new List<ChatItemBoosterRequest>();
		JoinRequestChatItems = new List<ChatItemJoinRequest>();
		PlayerGuild = null;
		SecondsToNextBoosterDonationsInterval = boosterDonationIntervalInSeconds;
		BoosterDonationsLeft = maxBoosterDonationsPerInterval;
		SecondsToNextMessageAll = 0;
		// -1 keeps the gift timer stopped until the first Pull sets it.
		SecondsToNextGiftPointsInterval = -1;
		PlayerJoinRequests = new HashSet<string>();
		GiftCollections = 0;
	}

	/// <summary>
	/// Does nothing when no ConfigPatchManager exists.
	/// </summary>
	public void ApplyConfigPatches()
	{
		if(Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GuildConfig>(this, false);
		}
	}

	/// <summary>
	/// Registers four countdown handlers, each taking elapsed seconds. HeartBeat fires at once and
	/// then every heartBeatPeriodInSeconds. ActiveMembers stays at 1 until a heartbeat reply or a
	/// Pull reports a count.
	/// </summary>
	void Start()
	{
		RealtimeManager tm = gameObject.AddComponent<RealtimeManager>();
		tm.Add(DecrementSecondsToNextRequest);
		tm.Add(DecrementSecondsToNextDonationsInterval);
		tm.Add(DecrementSecondsToNextMessageAll);
		tm.Add(DecrementSecondsToNextGiftPointsInterval);

		InvokeRepeating("HeartBeat", 0.0f, (float)heartBeatPeriodInSeconds);
		ActiveMembers = 1;
	}

	/// <summary>Heart beat is meant to keep track of active guild members. 
	/// The heart beat keeps the players server jobs alive by simulating their activity to the server.
	/// </summary>
	void HeartBeat()
	{
		// Sent only while a FrontEnd or a Game instance exists. The reply is read as a
		// string-to-int map, and the active count is clamped to at least 1, so a reported 0
		// becomes 1.
		if(Singleton<FrontEnd>.Instance != null ||  Game.Instance != null)
		{
			HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri("v1/player/heartbeat")), HTTPMethods.Post,
				(HTTPRequest req, HTTPResponse response) =>
				{
					var ret = JsonConvert.DeserializeObject<Dictionary<string, int>>(response.DataAsText);
					ActiveMembers = Mathf.Max(ret["active_guild_members"], 1); //must have at least one.
				});

			request.AddField("player", Singleton<Session>.Instance.PlayerId);
			request.AddField("sessionKey", Singleton<Session>.Instance.SessionKey);
			Singleton<HTTPRequestManager>.Instance.AddRequest(request);
		}
	}

	/// <summary>
	/// Counts down from any value of zero or more, and sends a Pull once it reaches zero or below;
	/// that Pull resets the counter from seconds_to_next_donations_interval. A value of exactly 0
	/// still takes one more tick, pulling again and going negative, and after that the counter
	/// stays idle.
	/// </summary>
	void DecrementSecondsToNextDonationsInterval(int seconds)
	{
		if(SecondsToNextBoosterDonationsInterval >= 0) //if -1, it has reached its max
		{
			SecondsToNextBoosterDonationsInterval-=seconds;

			//if the interval restriction is done, pull for changes.
			//this will update the booster donations left.
			if(SecondsToNextBoosterDonationsInterval <= 0)
			{
				Pull(null);
			}
		}
	}

	/// <summary>
	/// Only positive values count down, so zero or below means idle. For example, 2 with a 5-second
	/// tick becomes -3 and sends exactly one Pull.
	/// </summary>
	void DecrementSecondsToNextRequest(int seconds)
	{
		if(SecondsToNextRequest > 0)
		{
			SecondsToNextRequest -= seconds;

			//if you can now request booster cards, pull for changes.
			if(SecondsToNextRequest <= 0)
			{
				Pull(null);
			}
		}
	}

	/// <summary>
	/// Same pattern as the request cooldown: only a positive value counts down, and reaching zero
	/// sends one Pull.
	/// </summary>
	void DecrementSecondsToNextMessageAll(int seconds)
	{
		if(SecondsToNextMessageAll > 0)
		{
			SecondsToNextMessageAll -= seconds;

			//if you can now send another message, pull for changes.
			if(SecondsToNextMessageAll <= 0)
			{
				Pull(null);
			}
		}
	}

	void DecrementSecondsToNextGiftPointsInterval(int seconds)
	{
		if(SecondsToNextGiftPointsInterval >= 0) //it will always be generated after the intervalLength ends, so we can start with -1
		{
			SecondsToNextGiftPointsInterval -= seconds;
			if(SecondsToNextGiftPointsInterval <= 0)
			{
				Pull(null);
			}
		}
	}

	/// <summary>
	/// Checks the fame unlock and then the cheater flag, each showing a message box and stopping.
	/// The fame message is formatted with fameLevelRequired + 1.
	/// </summary>
	public void ShowUI()
	{
		if(!IsUnlocked())
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("GUILD_FAME_LOCK".Localise(), fameLevelRequired + 1),
						true,
						new List<MessageBox.ButtonData>(new []{ new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)}));
			return;
		}

		if(Singleton<Session>.Instance.Player.Cheater)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("SERVER_CHEATER_GUILD_LOCKED".Localise()),
					true,
					new List<MessageBox.ButtonData>(new []{ new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }));
			return;
		}

		//this function is the main guild window. we only want to populate it once.
		if(Singleton<GuildUI>.Instance)
		{
			// With a callback, Pull shows the connecting overlay, and show_ui true lets it handle
			// a kick even while the UI is closed. Afterwards the callback joins the guild chat
			// when the player is in a guild, reports "OpenGuild" to onboarding and activates
			// GuildUI.
			Pull(() =>
			{
				if(PlayerGuild != null)
				{
					Chat.JoinGuildChat(PlayerGuild.id);
				}
				Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenGuild");
				Singleton<GuildUI>.Instance.SM.SendEvent("Activate");
			}, true);
		}
	}

	/// <summary>
	/// Returns without doing anything, callback included, when guilds are disabled or no FrontEnd
	/// exists. A non-null on_pulled pushes the ConnectingUI overlay, which is popped just before
	/// on_pulled runs. Only background pulls, those with a null callback, forward guild messages to
	/// MailBoxUI.
	/// </summary>
	public void Pull(System.Action on_pulled, bool show_ui = false)
	{
		if(disableGuilds) { return; }
		if(Singleton<FrontEnd>.Instance == null) { return; }

		if(on_pulled != null)
		{
			Singleton<ConnectingUI>.Instance.Push();
		}

		string uri = $"v1/guild/get?player={Singleton<Session>.Instance.PlayerId}&sessionKey={Singleton<Session>.Instance.SessionKey}";
		HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(uri)), HTTPMethods.Get,
				(HTTPRequest req, HTTPResponse response) =>
				{
					APPDebug.Log(APPDebug.Category.Network, response.DataAsText);
					var ret = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
					// The presence of playerGuild means the player is in a guild. booster_requests
					// and the five cooldown keys below are then read with the indexer, so each of
					// them must be present.
					if(ret.ContainsKey("playerGuild"))
					{
						string json = ret["playerGuild"].ToString();
						Guild guild = JsonConvert.DeserializeObject<Guild>(json);
						// The separately sent booster requests replace whatever list came inside
						// the guild JSON.
						guild.boosterCardRequests = JsonConvert.DeserializeObject<List<GuildBoosterCardRequest>>(ret["booster_requests"].ToString());

						if(ret.ContainsKey("members"))
						{
							List<GuildMember> members = JsonConvert.DeserializeObject<List<GuildMember>>(ret["members"].ToString());
							guild.SetMembers(members);
						}

						if(ret.ContainsKey("arenaScore"))
						{
							guild.arenaScore = Convert.ToInt32(ret["arenaScore"]);
						}

						if(ret.ContainsKey("active_guild_members"))
						{
							int active_guild_members = Mathf.Max(Convert.ToInt32(ret["active_guild_members"]), 1);
							ActiveMembers = active_guild_members;
							ActiveMembers = active_guild_members;
						}
							
						// Assigning PlayerGuild rebuilds or refreshes the chat items and the
						// member list before the cooldown counters below are updated.
						PlayerGuild = guild;							
						if(PlayerGuild != null)
						{
							Singleton<QuestManager>.Instance.OnJoinGuild();
						}
						// Read as a long and then narrowed to int.
						SecondsToNextRequest = (int)JsonConvert.DeserializeObject<long>(ret["seconds_to_next_booster_card_request"].ToString());
						SecondsToNextBoosterDonationsInterval = JsonConvert.DeserializeObject<int>(ret["seconds_to_next_donations_interval"].ToString());
						BoosterDonationsLeft = JsonConvert.DeserializeObject<int>(ret["remaining_donations"].ToString());
						SecondsToNextMessageAll = JsonConvert.DeserializeObject<int>(ret["seconds_to_next_message_all"].ToString());
						SecondsToNextGiftPointsInterval = JsonConvert.DeserializeObject<int>(ret["seconds_to_next_gift_points_interval"].ToString());

						if(on_pulled == null && Singleton<MailBoxUI>.Instance)
						{
							Singleton<MailBoxUI>.Instance.AddGuildMessages(PlayerGuild.messages);
						}

						if(ret.ContainsKey("gift_collections"))
						{
							GiftCollections = Convert.ToInt32(ret["gift_collections"]);
						}
						
					}
					else
					{
						// A kick is handled only when show_ui is set or GuildUI is open. It clears
						// PlayerGuild, pops the overlay, quits the UI, queues a guild_reset
						// command, shows the kicker's name and returns without calling on_pulled.
						// If neither holds, control falls through to PlayerGuild = null below, and
						// on_pulled still runs.
						if(ret.ContainsKey("kicked")) //check if the player was kicked out
						{
							if(show_ui || (Singleton<GuildUI>.Instance != null && Singleton<GuildUI>.Instance.SM.CurrentState != "Inactive"))
							{
								PlayerGuild = null;
								if(on_pulled != null)
								{
									Singleton<ConnectingUI>.Instance.Pop();
								}

								string kicker_name = Convert.ToString(ret["kicked"]);
								if(Singleton<GuildUI>.Instance != null)
								{
									Singleton<GuildUI>.Instance.SM.SendEvent("Quit");
								}

								CommandManager.Command com = new CommandManager.Command{ cmd = "guild_reset" };
								CommandManager.Packet packet = new CommandManager.Packet();
								packet.commands.Add(com);
								Singleton<CommandManager>.Instance.AddPacket(packet);
								Singleton<MessageBoxManager>.Instance.Enqueue( string.Format("GUILD_PLAYER_KICKED_OUT".Localise(), kicker_name),
									false,
									new List<MessageBox.ButtonData>(new []{ new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }));

								return;
							}
						}
						else
						{
							// A guildless player who was not kicked gets invitations, joinable
							// guilds and pending join requests replaced wholesale; each is empty
							// when its key is missing.
							GuildInvitations = new List<Guild>();
							if(ret.ContainsKey("guildInvitations"))
							{
								GuildInvitations = JsonConvert.DeserializeObject<List<Guild>>(ret["guildInvitations"].ToString());
							}

							GuildsToJoin = new List<Guild>();
							if (ret.ContainsKey("guildsToJoin"))
							{
								GuildsToJoin = JsonConvert.DeserializeObject<List<Guild>>(ret["guildsToJoin"].ToString());
							}

							PlayerJoinRequests.Clear();
							if(ret.ContainsKey("joinRequests"))
							{
								PlayerJoinRequests = JsonConvert.DeserializeObject<HashSet<string>>(ret["joinRequests"].ToString());
							}
						}

						PlayerGuild = null;
					}

					if(on_pulled != null)
					{
						Singleton<ConnectingUI>.Instance.Pop();
						on_pulled();
					}
				});

		Singleton<HTTPRequestManager>.Instance.AddRequest(request);
	}

	/// <summary>
	/// Does nothing for a null guild. The fetched members are merged into the guild passed in,
	/// which need not be PlayerGuild, and the overlay is popped after on_pulled has run.
	/// </summary>
	public void PullGuildMembers(Guild guild, System.Action on_pulled)
	{
		if(guild != null)
		{
			Singleton<ConnectingUI>.Instance.Push();
			string uri = $"v1/guild/getmembers?player={Singleton<Session>.Instance.PlayerId}&sessionKey={Singleton<Session>.Instance.SessionKey}&guild={guild.id}";
			HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(uri)), HTTPMethods.Get,
				(HTTPRequest req, HTTPResponse response) =>
				{
					APPDebug.Log(APPDebug.Category.Network, response.DataAsText);
					List<GuildMember> members = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GuildMember>>(response.DataAsText);
					if(guild != null)
					{
						guild.SetMembers(members);
						if(on_pulled != null)
						{
							on_pulled();
						}
					}
					Singleton<ConnectingUI>.Instance.Pop();
				});

			Singleton<HTTPRequestManager>.Instance.AddRequest(request);
		}
	}

	/// <summary> Callback called when a guild invitation is rejected.
	/// </summary>
	public void DenyInvite(Guild guild)
	{
		GuildInvitations.Remove(guild);

		CommandManager.Command com = new CommandManager.Command();
		com.cmd = "guild_invite_decline";
		com.args.Add("player", Singleton<Session>.Instance.PlayerId);
		com.args.Add("guildId", guild.id);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(com);
		packet.validate = (object response) =>
		{
			APPDebug.Log(APPDebug.Category.Network, response);
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	/// <summary>
	/// This method's overlay is popped when the command reply arrives, while the follow-up Pull
	/// pushes and pops its own. On success the Pull callback joins the chat, posts a joined notice
	/// with "pull" data, so receivers in the guild run Pull, refreshes guild war data and calls
	/// on_success. On failure on_success never runs.
	/// </summary>
	public void JoinGuild(Guild guild, System.Action on_success)
	{
		Singleton<ConnectingUI>.Instance.Push();
		CommandManager.Command com = new CommandManager.Command();
		com.cmd = "guild_join";
		com.args.Add("player", Singleton<Session>.Instance.PlayerId);
		com.args.Add("guildId", guild.id);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(com);
        packet.validate = (object response) =>
        {
            APPDebug.Log(APPDebug.Category.Network, response);
			JArray array = response as JArray;
			// The reply must be a JSON array whose first element holds the command result under
			// "resp", with a boolean "success".
			JObject command = array[0]["resp"] as JObject;
			bool success = (bool)command["success"];
			if(success)
			{
				Pull(() =>
				{
					if(PlayerGuild != null)
					{
						List<string> unlocal_string = new List<string> {"GUILD_SOCIAL_MESSAGES_JOINED_GUILD", Singleton<Session>.Instance.Player.PlayerName};
						Chat.JoinGuildChat(PlayerGuild.id);
						Chat.PublishMessageWithData(unlocal_string, "pull");
						Singleton<GuildWarController>.Instance.PullEventData();
					}

					if(on_success != null)
					{
						on_success();
					}
				});
			}
			Singleton<ConnectingUI>.Instance.Pop();
			return true;
        };
		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	/// <summary>
	/// Adds the guild id to PlayerJoinRequests right away, without waiting for the reply.
	/// chat_timestamp is server time in milliseconds.
	/// </summary>
	public void RequestToJoinGuild(Guild guild)
	{
		if(guild != null)
		{
			Singleton<ConnectingUI>.Instance.Push();
			CommandManager.Command com = new CommandManager.Command
			{
				cmd = "guild_request_join",
				args =
				{
					{"guildId", guild.id},
					{"chat_timestamp", Singleton<Shop>.Instance.ServerTimeSeconds * 1000}
				}
			};

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.validate = (object response) =>
			{
				Singleton<ConnectingUI>.Instance.Pop();
				JArray array = response as JArray;
				JObject command = array[0]["resp"] as JObject;
				bool success = (bool)command["success"];
				if(success)
				{
						Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_SOCIAL_REQUEST_TO_JOIN_SENT".Localise(),
							true,
							new List<MessageBox.ButtonData>(new []{ new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)}));
				}
				return true;
			};
			packet.commands.Add(com);
			Singleton<CommandManager>.Instance.AddPacket(packet);
			PlayerJoinRequests.Add(guild.id);
		}
	}

	/// <summary>
	/// Runs only if the current player may invite in that guild, meaning a rank above Member. On
	/// success the accepted notice carries "pull" data, so receivers fetch the guild again.
	/// </summary>
	public void AcceptJoinRequest(Guild guild, GuildJoinRequest request, System.Action on_success)
	{
		if(guild != null && guild.CanInvite(Singleton<Session>.Instance.PlayerId))
		{
			Singleton<ConnectingUI>.Instance.Push();
			CommandManager.Command com = new CommandManager.Command
			{
				cmd = "guild_accept_join_request",
				args =
				{
					{"guildId", guild.id},
					{"requesting_player_id", request.playerId}
				}
			};

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.validate = (object response) =>
			{
				Singleton<ConnectingUI>.Instance.Pop();
				JArray array = response as JArray;
				JObject command = array[0]["resp"] as JObject;
				bool success = (bool)command["success"];
				if(success)
				{
					List<string> unlocal_string = new List<string> {"GUILD_SOCIAL_MESSAGES_ACCEPTED_INTO_GUILD", request.playerName, Singleton<Session>.Instance.Player.PlayerName};
					Chat.PublishMessageWithData(unlocal_string, "pull");
					if(on_success != null)
					{
						on_success();
					}
				}
				return true;
			};
			packet.commands.Add(com);
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}

	/// <summary>
	/// Same checks as accepting, but the notice carries "info" data, so OnMessageReceived does not
	/// start a Pull for it.
	/// </summary>
	public void DenyJoinRequest(Guild guild, GuildJoinRequest request, System.Action on_success)
	{
		if(guild != null && guild.CanInvite(Singleton<Session>.Instance.PlayerId))
		{
			Singleton<ConnectingUI>.Instance.Push();
			CommandManager.Command com = new CommandManager.Command
			{
				cmd = "guild_deny_join_request",
				args =
				{
					{"guildId", guild.id},
					{"requesting_player_id", request.playerId}
				}
			};

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.validate = (object response) =>
			{
				Singleton<ConnectingUI>.Instance.Pop();
				JArray array = response as JArray;
				JObject command = array[0]["resp"] as JObject;
				bool success = (bool)command["success"];
				if(success)
				{
					List<string> unlocal_string = new List<string> {"GUILD_SOCIAL_MESSAGES_DENIED_INTO_GUILD", request.playerName, Singleton<Session>.Instance.Player.PlayerName};
					Chat.PublishMessageWithData(unlocal_string, "info");
					if(on_success != null)
					{
						on_success();
					}
				}
				return true;
			};
			packet.commands.Add(com);
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}


	//Call this locally after successful cmd response.
	public void DeleteJoinRequest(GuildJoinRequest request)
	{
		// Removes chat items by reference to the request object.
		JoinRequestChatItems.RemoveAll(x => x.Request == request);
	}

	public void SearchForGuild(string str, bool joinable_only, string language, int min_fame_level, int max_fame_level, System.Action<List<Guild>> on_complete)
	{
		// Only the name is escaped, with null turned into an empty string. joinable_only is
		// printed by bool.ToString as True or False.
		string uri = $"v1/guild/getguilds?player={Singleton<Session>.Instance.PlayerId}&sessionKey={Singleton<Session>.Instance.SessionKey}&name={Uri.EscapeDataString(str ?? string.Empty)}&joinableonly={joinable_only}&language={language}&minfamelevel={min_fame_level}&maxfamelevel={max_fame_level}";
		HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(uri)), HTTPMethods.Get,
				(HTTPRequest req, HTTPResponse response) =>
				{
					APPDebug.Log(APPDebug.Category.Network, response.DataAsText);
					List<Guild> guilds = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Guild>>(response.DataAsText);
					if(on_complete != null)
					{
						on_complete(guilds);
					}
				});

		Singleton<HTTPRequestManager>.Instance.AddRequest(request);
	}

	/// <summary>
	/// The create command is built and sent only from SpendGold's callback, for createGuildCost.
	/// </summary>
	public void CreateGuild(Guild guild, System.Action on_success)
	{
		Singleton<Session>.Instance.Player.SpendGold(createGuildCost,
				()=>
				{
					Singleton<ConnectingUI>.Instance.Push();
					
					CommandManager.Command com = new CommandManager.Command();
					com.cmd = "guild_create";
					com.args.Add("player", Singleton<Session>.Instance.PlayerId);
					com.args.Add("name", guild.name);
					com.args.Add("motto", guild.motto);
					com.args.Add("crestBG", guild.crestBG.ToString());
					com.args.Add("crestIcon", guild.crestIcon.ToString());
					com.args.Add("crestBGColor", guild.crestBGColor.ToString());
		    		com.args.Add("language", guild.language);
		    		com.args.Add("minFameLevel", guild.minFameLevel.ToString());
		    		com.args.Add("accessType", guild.accessType.ToString());


					CommandManager.Packet packet = new CommandManager.Packet();
					packet.commands.Add(com);
					packet.validate = (object response) =>
					{
						APPDebug.Log(APPDebug.Category.Network, response);
						JArray array = response as JArray;
						JObject command = array[0]["resp"] as JObject;
						// The returned guild becomes PlayerGuild, and its id is copied into the
						// guild shown in guildInfo, only when on_success is non-null. OnJoinGuild
						// and the overlay pop run either way.
						if(on_success != null)
						{
							Guild g = JsonConvert.DeserializeObject<Guild>(command["playerGuild"].ToString());
							if(g != null)
							{
								PlayerGuild = g;
								if(Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo.Guild != null)
								{
									Singleton<GuildUI>.Instance.guildInfo.Guild.id = g.id;
								}

								Chat.JoinGuildChat(PlayerGuild.id);
							}
							on_success();
						}

						Singleton<QuestManager>.Instance.OnJoinGuild();
						Singleton<ConnectingUI>.Instance.Pop();
						return true;
					};
					Singleton<CommandManager>.Instance.AddPacket(packet);
				});
	}

	/// <summary>
	/// PlayerGuild is cleared at once, before the reply arrives. On success the handler posts a
	/// leave notice, leaves the chat, refreshes guild war data and sends "Quit" to GuildUI.
	/// </summary>
	public void LeaveGuild()
	{
		if(PlayerGuild != null)
		{
			Singleton<ConnectingUI>.Instance.Push();
			CommandManager.Command com = new CommandManager.Command();
			com.cmd = "guild_leave";
			com.args.Add("player", Singleton<Session>.Instance.PlayerId);
			com.args.Add("guildId", PlayerGuild.id);

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(com);
			packet.validate = (object response) =>
	        {
	        	Singleton<ConnectingUI>.Instance.Pop();
				JArray array = response as JArray;
				JObject command = array[0]["resp"] as JObject;
				bool success = (bool)command["success"];
				if(success)
				{
					List<string> unlocal_string = new List<string> {"GUILD_SOCIAL_MESSAGES_PLAYER_LEFT_GUILD", Singleton<Session>.Instance.Player.PlayerName};
					Chat.PublishMessageWithData(unlocal_string, "pull");
					Chat.LeaveGuildChat();
					Singleton<GuildWarController>.Instance.PullEventData();
					Singleton<GuildUI>.Instance.SM.SendEvent("Quit");
				}
                APPDebug.Log(APPDebug.Category.Network, response);
                return true;
	        };
			Singleton<CommandManager>.Instance.AddPacket(packet);
			PlayerGuild = null;
		}
	}

	public void SearchForPlayers(string search, string language, int min_fame_level, System.Action<List<PlayerInfo>> on_receive_players)
	{
		// The search text is escaped, with null turned into an empty string; the fame level and
		// language go in as given.
		string uri = $"v1/guild/getinvitableplayers?player={Singleton<Session>.Instance.PlayerId}&sessionKey={Singleton<Session>.Instance.SessionKey}&name={Uri.EscapeDataString(search ?? string.Empty)}&famelevel={min_fame_level}&language={language}";
		HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(uri)), HTTPMethods.Get,
				(HTTPRequest req, HTTPResponse response) =>
				{
					APPDebug.Log(APPDebug.Category.Network, response.DataAsText);
					List<PlayerInfo> infos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PlayerInfo>>(response.DataAsText);
					if(on_receive_players != null)
					{
						on_receive_players(infos);
					}
				});

		Singleton<HTTPRequestManager>.Instance.AddRequest(request);
	}

	/// <summary>
	/// Works optimistically and needs PlayerGuild to be set. The request joins PlayerGuild and the
	/// chat list, and it is shown at once if the chat view is open, all before the server replies.
	/// Its id stays null until the reply fills it, and the cooldown restarts locally straight away.
	/// </summary>
	public void RequestBoosters(Card.ECardElement element)
	{
		GuildBoosterCardRequest request = new GuildBoosterCardRequest();
		request.chatTimeStamp = Singleton<Shop>.Instance.ServerTimeSeconds * 1000;
		request.element = element;
		request.playerId = Singleton<Session>.Instance.PlayerId;

		PlayerGuild.boosterCardRequests.Add(request);
		ChatItemBoosterRequest brq = new ChatItemBoosterRequest(request);
		BoosterRequestChatItems.Add(brq);
		if(Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
		{
			Singleton<GuildUI>.Instance.guildInfo.AddChatBoosterRequest(brq);
		}

		CommandManager.Command com = new CommandManager.Command();
		com.cmd = "guild_request_booster_card";
		com.args.Add("guildId", PlayerGuild.id);
		com.args.Add("element", element.ToString());
		com.args.Add("chat_time_stamp", request.chatTimeStamp);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(com);
        packet.validate = (object response) =>
        {
            APPDebug.Log(APPDebug.Category.Network, response);

            JArray array = response as JArray;
            JObject command = array[0]["resp"] as JObject;
			// The server-assigned id is needed later, because DonateBooster sends it as
			// request_id.
			string id = (string)command["id"];
			request.id = id;

            Chat.PublishMessageWithData(new List<string>(), "pull");

            Singleton<QuestManager>.Instance.OnRequestBoostersGuild(element);

            return true;
        };
		Singleton<CommandManager>.Instance.AddPacket(packet);

		SecondsToNextRequest = secondsBetweenBoosterCardRequests;
	}

	/// <summary>
	/// Also optimistic: it records the donation and gives the donor
	/// giftPointsPerRarity[(int)card.rarity] points, so a rarity whose entry is 10 adds 10. It then
	/// removes the feeder card and lowers BoosterDonationsLeft, all before sending the command.
	/// </summary>
	public void DonateBooster(GuildBoosterCardRequest request, FeederCard card)
	{
		request.donations.Add(new GuildBoosterCardDonation(Singleton<Session>.Instance.PlayerId, card.Id));
		if(PlayerGuild != null)
		{
			PlayerGuild.AddGiftPoints(Singleton<Session>.Instance.PlayerId, giftPointsPerRarity[(int)card.rarity]);
		}
		Singleton<Session>.Instance.Player.RemoveFeederCard(card);

		BoosterDonationsLeft--;

		CommandManager.Command com = new CommandManager.Command();
		com.cmd = "guild_donate_booster_card";
		com.args.Add("guildId", PlayerGuild.id);
		com.args.Add("request_id", request.id);
		com.args.Add("booster_id", card.Id);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(com);
		packet.validate = (object response) =>
		{
			APPDebug.Log(APPDebug.Category.Network, response);
			Chat.PublishMessageWithData(new List<string>(), "pull");
			Singleton<QuestManager>.Instance.OnDonateBoostersGuild();
			Analytics.OnDonateBoosterCard(card);
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	/// <summary>
	/// Removes matching chat items by reference, and destroys matching rows only while the
	/// guildInfo chat view is open. PlayerGuild.boosterCardRequests is left unchanged.
	/// </summary>
	public void DeleteBoosterRequest(GuildBoosterCardRequest request)
	{
		BoosterRequestChatItems.RemoveAll(x => x.Request == request);

		if(Singleton<GuildUI>.Instance != null
			&& Singleton<GuildUI>.Instance.guildInfo != null
			&& Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
		{
			var rqs = Singleton<GuildUI>.Instance.guildInfo.GetComponentsInChildren<GuildBoosterRequestMessageUI>();
			foreach(var r in rqs)
			{
				if(r.BoosterRequest.Request == request)
				{
					GameObject.Destroy(r.gameObject);
				}
			}
		}
	}

	/// <summary>
	/// Subtracts giftPointsRequiredForReward from the player's points unconditionally, so 130
	/// points with a requirement of 100 leaves 30, and the caller decides when enough points exist.
	/// Every Reward component on this object is granted under the "guild" key, and its Id is sent
	/// to the server.
	/// </summary>
	public void CollectBonusGift() //client side. similar to Collectable::Collect
	{
		if(PlayerGuild != null)
		{
			PlayerGuild.SetGiftPoints(Singleton<Session>.Instance.PlayerId, PlayerGuild.GetGiftPoints(Singleton<Session>.Instance.PlayerId) - Singleton<GuildController>.Instance.giftPointsRequiredForReward);
			Singleton<ReceivedRewardsManager>.Instance.Clear("guild");
			Reward[] rewards = GetComponents<Reward>();
			foreach(Reward reward in rewards)
			{
				reward.GiveReward("guild", false);
			}

			if(Singleton<GuildUI>.Instance)
			{
				Singleton<GuildUI>.Instance.GiveRewards("guild");
			}

			CommandManager.Command com = new CommandManager.Command();
			com.cmd = "guild_collect_bonus_gift";

			List<string> reward_ids = new List<string>();
			rewards.ToList().ForEach(x=>{reward_ids.Add(x.Id);});

			com.args.Add("rewards", reward_ids);
			com.args.Add("guildId", PlayerGuild.id);

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(com);
			packet.validate = (object response) =>
			{
				APPDebug.Log(APPDebug.Category.Network, response);
				Singleton<QuestManager>.Instance.OnCollectGiftBoxGuild();
				Analytics.OnCollectGiftBoxGuild();
				return true;
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}

	/// <summary>
	/// Messages are ignored while the player has no guild. "pull" data starts a background Pull,
	/// and any message text other than empty or "[]" becomes a chat item.
	/// </summary>
	public void OnMessageReceived(Chat.Message message)
	{
		if(PlayerGuild != null)
		{
			if(message.data == "pull")
			{
				Pull(null);
			}

			if(message.message != string.Empty && message.message != @"[]")
			{
				ChatItemMessage msg = new ChatItemMessage(message);
                MessageChatItems.Add(msg);
                // Caps the list at maxMessagesToShow by destroying the rows of the oldest entries
                // and removing them. For example, a cap of 50 with 52 items destroys and drops the
                // first 2.
                if (MessageChatItems.Count > maxMessagesToShow)
                {
                    for (int i = 0; i < MessageChatItems.Count - maxMessagesToShow; i++)
                    {
                        Destroy(MessageChatItems[i].ui);
                    }
                    MessageChatItems.RemoveRange(0, MessageChatItems.Count - maxMessagesToShow);
                }

				if(Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
				{
					Singleton<GuildUI>.Instance.guildInfo.AddChatItem(msg);
				}
			}
		}
	}

	/// <summary>
	/// Checks PlayerGuild and invite rights, and uses PlayerGuild's id. The confirmation box
	/// appears for any reply.
	/// </summary>
	public void SendInvite(Guild inviting_guild, PlayerInfo invited_player)
	{
		if(PlayerGuild != null && PlayerGuild.CanInvite(Singleton<Session>.Instance.PlayerId))
		{
			Singleton<ConnectingUI>.Instance.Push();

			CommandManager.Command com = new CommandManager.Command();
			com.cmd = "guild_invite";
			com.args.Add("player", Singleton<Session>.Instance.PlayerId);
			com.args.Add("invitedPlayer", invited_player.playerId);
			com.args.Add("guildId", PlayerGuild.id);

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(com);
			packet.validate = (object response) =>
			{
				APPDebug.Log(APPDebug.Category.Network, response);
				Singleton<ConnectingUI>.Instance.Pop();
				Singleton<MessageBoxManager>.Instance.Enqueue(
					"GUILD_INVITE_SENT".Localise(),
							true,
					new List<MessageBox.ButtonData>(new []{ new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)}));
				return true;
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}

	/// <summary>
	/// Unlocked once the fame level reaches fameLevelRequired; for example, a requirement of 5
	/// unlocks at level 5.
	/// </summary>
	public bool IsUnlocked()
	{
		return fameLevelRequired <= Singleton<Session>.Instance.Player.FameLevel;
	}

	/// <summary>
	/// Shows the alert while onboarding "OpenGuild" is incomplete, while the player is guildless
	/// with pending invitations, or while in a guild with the booster cooldown over.
	/// </summary>
	public bool ShouldShowMapAlert()
	{
		if(!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("OpenGuild"))
		{
			return true;
		}

		if(PlayerGuild == null)
		{
			if (HasInvites())
			{
				return true;
			}
		}
		else
		{
			if (CanMakeRequest())
			{
				return true;
			}
		}

		return false;
	}

   

    public bool CanMakeRequest()
	{
		return SecondsToNextRequest <= 0;
	}

	public bool HasInvites()
	{
		return GuildInvitations != null && GuildInvitations.Count > 0;
	}

	/// <summary>
	/// Whitespace-only text sends nothing; message must be non-null, and PlayerGuild must be set.
	/// On success it posts a pull notice, restarts the cooldown, shows a confirmation and sends
	/// push notifications.
	/// </summary>
	public void MessageAll(string message)
	{
		if(message.Trim() != string.Empty)
		{
			Singleton<ConnectingUI>.Instance.Push();
			CommandManager.Packet packet = new CommandManager.Packet();
			CommandManager.Command com = new CommandManager.Command
			{
				cmd = "guild_message_all",
				args =
				{
					{
						"message",
						message
					},
					{
						"guildId",
						PlayerGuild.id
					}
				}
			};
			packet.commands.Add(com);
			packet.validate = (object response) =>
			{
				Singleton<ConnectingUI>.Instance.Pop();
				JArray array = response as JArray;
				JObject command = array[0]["resp"] as JObject;
				bool success = (bool)command["success"];
				if(success)
				{
					Chat.PublishMessageWithData(new List<string>(), "pull");
					SecondsToNextMessageAll = secondsBetweenMessageAll;

					Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_MESSAGE_ALL_SENT_CONFIRMATION".Localise(),
							true,
							new List<MessageBox.ButtonData>(new []{ new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)}));

					SendPushNotificationToMembers();
				}
				return true;
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}

	/// <summary>
	/// Builds parallel lists of recipient ids and texts and skips the sender. It switches the
	/// active localisation language to each member's language to localise the text and restores the
	/// original afterwards, so messages[i] is in the language of member_ids[i].
	/// </summary>
	void SendPushNotificationToMembers()
	{
		var member_ids = new List<string>();
		var messages = new List<string>();
		var lang = Singleton<LocalisationManager>.Instance.ActiveLanguage;
		foreach(GuildMember member in PlayerGuild.members)
		{
			if(member.playerId != Singleton<Session>.Instance.PlayerId)
			{
				member_ids.Add(member.playerId);
				string unlocal_string = "NOTIFICATION_MESSAGE_FROM_GUILD";
				Singleton<LocalisationManager>.Instance.SetLanguage(member.language);
				messages.Add(unlocal_string.Localise());
			}
		}
		var post_data = new Dictionary<string, object>();
		post_data.Add("player", Singleton<Session>.Instance.PlayerId);
		post_data.Add("sessionKey", Singleton<Session>.Instance.SessionKey);
		post_data.Add("player_ids", member_ids);
		post_data.Add("messages", messages);
		Singleton<LocalisationManager>.Instance.SetLanguage(lang);
		HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri("v1/player/pushnotifications")), HTTPMethods.Post,
				(HTTPRequest req, HTTPResponse response) =>
				{
					var ret = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
					bool success = (bool)ret["success"];
					int num_recipients = Convert.ToInt32(ret["num_recipients"]);
					if(success) {APPDebug.Log(APPDebug.Category.Network, "Push notifications successfully sent to " + num_recipients + " guild members");}
				});

		request.RawData = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(post_data));
		request.AddHeader("Content-Type", "application/json");
		Singleton<HTTPRequestManager>.Instance.AddRequest(request);
	}

	/// <summary>
	/// Sends the current PlayerGuild settings with no validate callback; the name is not part of
	/// the command.
	/// </summary>
	public void SendEditCommand()
	{
		if(PlayerGuild != null)
		{
			CommandManager.Command com = new CommandManager.Command
			{
				cmd = "guild_edit",
				args =
				{
					{"guildId", PlayerGuild.id},
					{"crest_bg", PlayerGuild.crestBG},
					{"crest_bg_color", PlayerGuild.crestBGColor},
					{"crest_icon", PlayerGuild.crestIcon},
					{"min_fame_level", PlayerGuild.minFameLevel},
					{"access_type", PlayerGuild.accessType.ToString()},
					{"motto", PlayerGuild.motto},
					{"language", PlayerGuild.language}
				}
			};

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(com);
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}

	/// <summary>
	/// The member is looked up before sending, so their name is still available for the notice
	/// after the server removes them. kicked_id must belong to a member, and PlayerGuild must be
	/// set.
	/// </summary>
	public void KickMember(string kicked_id, System.Action on_success)
	{
		Singleton<ConnectingUI>.Instance.Push();

		GuildMember member = PlayerGuild.GetMember(kicked_id);
		CommandManager.Command com = new CommandManager.Command
		{
			cmd = "guild_kick",
			args =
			{
				{"guildId", PlayerGuild.id},
				{"kicked_id", kicked_id}
			}
		};

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.validate = (object response) =>
		{
			Singleton<ConnectingUI>.Instance.Pop();
			JArray array = response as JArray;
			JObject command = array[0]["resp"] as JObject;
			bool success = (bool)command["success"];
			if(success)
			{
				List<string> unlocal_string = new List<string> {"GUILD_SOCIAL_MESSAGES_PLAYER_KICKED", member.name, Singleton<Session>.Instance.Player.PlayerName};
				Chat.PublishMessageWithData(unlocal_string, "pull");
				
				if(on_success != null)
				{
					on_success();
				}
			}
			return true;
		};
		packet.commands.Add(com);
		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	public void ChangeMemberPosition(EGuildPosition new_position, string target_player_id, System.Action on_success)
	{
		Singleton<ConnectingUI>.Instance.Push();
		GuildMember member = PlayerGuild.GetMember(target_player_id);
		// Captured before the command, so the notice can compare the two positions. Because a
		// lower value is a higher rank, old less than new is a demotion: Elder (2) to Member (3)
		// is a demotion, and Elder (2) to CoLeader (1) is a promotion. Becoming Leader has its own
		// notice.
		EGuildPosition old_position = member.position;
		CommandManager.Command com = new CommandManager.Command
		{
			cmd = "guild_change_member_position",
			args =
			{
				{"guildId", PlayerGuild.id},
				{"position", new_position.ToString()},
				{"target_player_id", target_player_id}
			}
		};
		
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.validate = (object response) =>
		{
			Singleton<ConnectingUI>.Instance.Pop();
			JArray array = response as JArray;
			JObject command = array[0]["resp"] as JObject;
			bool success = (bool)command["success"];
			if(success)
			{

				if(new_position == EGuildPosition.Leader)
				{
					List<string> unlocal_string = new List<string> {"GUILD_SOCIAL_MESSAGE_NEW_LEADER", member.name};
					Chat.PublishMessageWithData(unlocal_string, "pull");
				}
				else
				{
					if(old_position < new_position)
					{
						List<string> unlocal_string = new List<string> {"GUILD_SOCIAL_MESSAGES_PLAYER_DEMOTED", member.name, Singleton<Session>.Instance.Player.PlayerName};
						Chat.PublishMessageWithData(unlocal_string, "pull");
					}
					else
					{
						List<string> unlocal_string = new List<string> {"GUILD_SOCIAL_MESSAGES_PLAYER_PROMOTED", member.name, Singleton<Session>.Instance.Player.PlayerName};
						Chat.PublishMessageWithData(unlocal_string, "pull");
					}
				}
				


				if(on_success != null)
				{
					on_success();
				}
			}
			return true;
		};
		packet.commands.Add(com);
		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	/// <summary>
	/// Clears all three lists, messages included, then recreates the booster and join items. Join
	/// requests from players already in the guild are skipped. joinRequests must be non-null
	/// whenever a guild is set.
	/// </summary>
	public void RebuildChatItems()
	{
		BoosterRequestChatItems.Clear();
		JoinRequestChatItems.Clear();
		MessageChatItems.Clear();
		if(PlayerGuild != null)
		{
			foreach(GuildBoosterCardRequest r in PlayerGuild.boosterCardRequests)
			{
				ChatItemBoosterRequest item = new ChatItemBoosterRequest(r);
				BoosterRequestChatItems.Add(item);
			}

			foreach(GuildJoinRequest request in PlayerGuild.joinRequests)
			{
				if(!PlayerGuild.IsGuildMember(request.playerId))
				{
					ChatItemJoinRequest item = new ChatItemJoinRequest(request);
					JoinRequestChatItems.Add(item);
				}
			}
		}
	}

	/// <summary>
	/// Keeps the existing message items and rebuilds the other two lists. If the chat view is open,
	/// it also refreshes the history and awards donations there. The setter calls it only with a
	/// non-null PlayerGuild.
	/// </summary>
	public void RefreshChatItems()
	{
		BoosterRequestChatItems.Clear();
		JoinRequestChatItems.Clear();

		foreach(GuildBoosterCardRequest r in PlayerGuild.boosterCardRequests)
		{
			ChatItemBoosterRequest item = new ChatItemBoosterRequest(r);
			BoosterRequestChatItems.Add(item);
		}

		foreach(GuildJoinRequest request in PlayerGuild.joinRequests)
		{
			if(!PlayerGuild.IsGuildMember(request.playerId))
			{
				ChatItemJoinRequest item = new ChatItemJoinRequest(request);
				JoinRequestChatItems.Add(item);
			}
		}

		if(Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.guildInfo && Singleton<GuildUI>.Instance.guildInfo.SM.CurrentState == "Chat")
		{
			Singleton<GuildUI>.Instance.guildInfo.RefreshChatHistory();
			Singleton<GuildUI>.Instance.guildInfo.AwardBoosterDonations();
		}
	}

	/// <summary>
	/// Player.BlockInvites changes only once the reply arrives. A Pull then follows, and its
	/// callback refills the GuildUI list with the invitations.
	/// </summary>
	public void SetBlockInvites(bool block)
	{
		Singleton<ConnectingUI>.Instance.Push();
		CommandManager.Command com = new CommandManager.Command
		{
			cmd = "set_block_invites",
			args =
			{
				{"block", block}
			}
		};

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(com);
		packet.validate = (object response) =>
		{
			APPDebug.Log(APPDebug.Category.Network, response);
			Singleton<Session>.Instance.Player.BlockInvites = block;
			Singleton<ConnectingUI>.Instance.Pop();
			Pull(()=>
			{
				Singleton<GuildUI>.Instance.AddGuildsToList(Singleton<GuildController>.Instance.GuildInvitations, true);
			});
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	/// <summary>
	/// Checks that the UI for the chosen mode exists before any network work; other modes skip
	/// those checks. It then fetches the opponent's player info, and a null response only pops the
	/// overlay.
	/// </summary>
	public void OpenDuelTeamSelection(GuildMember member, DungeonFlow.EGameMode gameMode = DungeonFlow.EGameMode.GuildDuel)
	{
		if(gameMode == DungeonFlow.EGameMode.GuildDuel)
		{
			if(Singleton<GuildUI>.Instance == null || Singleton<GuildUI>.Instance.guildInfo == null || Singleton<GuildUI>.Instance.guildInfo.guildDuel == null)
			{
				APPDebug.LogError("Guild UI not completely loaded");
				return;
			}
		}
		else if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
		{
			if(Singleton<GuildWarUI>.Instance == null || Singleton<GuildWarUI>.Instance.battleUI == null)
			{
				APPDebug.LogError("Guild War UI not completely loaded");
				return;
			}
		}

		Singleton<ConnectingUI>.Instance.Push();
		string uri = $"v1/player/getplayerinfo?player={Singleton<Session>.Instance.PlayerId}&sessionKey={Singleton<Session>.Instance.SessionKey}&id_requested_player={member.playerId}";
		HTTPRequest request = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(uri)), HTTPMethods.Get,
				(HTTPRequest req, HTTPResponse response) =>
				{
					if(response != null)
					{
						APPDebug.Log(APPDebug.Category.Guild, response.DataAsText);
						StartCoroutine(OnOpponentInfoPull(response, member.playerId, gameMode));
					}
					else
					{
						Singleton<ConnectingUI>.Instance.Pop();
					}
				});

		Singleton<HTTPRequestManager>.Instance.AddRequest(request);
	}
	

	/// <summary>
	/// Creates a Player under this object and deserializes the fetched JSON into it after a parse
	/// and re-serialise round trip. It stores the result as opponentPlayer and then opens team
	/// selection for the mode. ClearDuelPlayers later destroys these children.
	/// </summary>
	IEnumerator OnOpponentInfoPull(HTTPResponse response, string playerId, DungeonFlow.EGameMode gameMode)
	{
		Matchmaking.Opponent opponent = new Matchmaking.Opponent();
		opponent.playerId = playerId;
		var go = Instantiate(Singleton<Matchmaking>.Instance.playerPrefab.gameObject);
		go.transform.SetParent(transform);
		yield return StartCoroutine(go.GetComponent<Player>().Deserialize(JsonConvert.SerializeObject(JsonConvert.DeserializeObject(response.DataAsText))));
		opponent.player = go.GetComponent<Player>();
		opponentPlayer = opponent;
		Singleton<ConnectingUI>.Instance.Pop();
		if(gameMode == DungeonFlow.EGameMode.GuildDuel)
		{
			Singleton<GuildUI>.Instance.guildInfo.guildDuel.ChooseTeam();
		}
		else if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
		{
			Singleton<GuildWarUI>.Instance.battleUI.ChooseTeam();
		}
	}

	/// <summary>
	/// Runs action first, then posts a notice naming opponentPlayer, which OnOpponentInfoPull must
	/// already have set.
	/// </summary>
	public void OnWin(System.Action action)
	{
		action();
		List<string> unlocal_string1 = new List<string> {"GUILD_SOCIAL_MESSAGE_DUEL_SUCCESS", Singleton<Session>.Instance.Player.PlayerName, opponentPlayer.player.PlayerName};
		Chat.PublishMessageWithData(unlocal_string1, "pull");
	}

	public void OnLose(System.Action action)
	{
		action();
		List<string> unlocal_string2 = new List<string> {"GUILD_SOCIAL_MESSAGE_DUEL_FAIL", Singleton<Session>.Instance.Player.PlayerName, opponentPlayer.player.PlayerName};
		Chat.PublishMessageWithData(unlocal_string2, "pull");
	}

	public void ClearDuelPlayers()
	{
		// Destroys every Player found in this object's hierarchy, including the opponents added by
		// OnOpponentInfoPull.
		var players = GetComponentsInChildren<Player>();
		foreach(var p in players)
		{
			GameObject.Destroy(p.gameObject);
		}
	}

	public Matchmaking.Opponent opponentPlayer
	{
		get; set;
	}

	public Archetype opponentArchetype1
	{
		get; set;
	}

	public Archetype opponentArchetype2
	{
		get; set;
	}

	/// <summary>
	/// Appends the first element of each archetype that is set; Unity's bool conversion also treats
	/// a destroyed archetype as unset. The list must be non-null.
	/// </summary>
	public void GetOpponentElements(ref List<Card.ECardElement> opponent_elements)
	{
		if(opponentArchetype1)
		{
			opponent_elements.Add(opponentArchetype1.elements[0]);
		}

		if(opponentArchetype2)
		{
			opponent_elements.Add(opponentArchetype2.elements[0]);
		}
	}
}
