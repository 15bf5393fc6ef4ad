using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;
using static GuildJobTests;

// The guild jobs from the start's own buttons: making and managing a guild, its members, the live chat, message all,
// and the gift box.
[Collection("Engine")]
public class GuildStartTests
{
	static GuildController Guilds { get { return GuildController.Instance; } }
	static GuildUI UI { get { return GuildUI.Instance; } }
	static GuildInfoUI Info { get { return GuildUI.Instance.guildInfo; } }
	static World World { get { return Server.World; } }
	static string Me { get { return Session.Instance.PlayerId; } }

	// On the join screen the create tab opens a blank guild; create is refused without a name (a blank one typed too); with
	// one the guild is made on the server, its price spent there and here, and the new guild, its leader its one member, asks for
	// players to invite: it lists the guildless player the server finds, whose invite button invites them to it.
	[Fact]
	public void CreateAGuild()
	{
		Boot(() =>
		{
			OtherPlayer("p2", null);
			int cost = Guilds.createGuildCost;
			lock (World) World.Players[Me].Data["gold"] = cost + 100;
			Session.Instance.Player.Gold = cost + 100;
			OpenGuild("JoinGuild");
			Click(UI.joinGuildTabs, "CreateGuildTab");
			Until(() => Info.SM.CurrentState == "CreateGuild");
			Click(Info.editNameIcon);
			Type("   ");
			Click(Info.createGuildElements, "CreateButton");
			Assert.Equal("GUILD_GIVE_YOUR_GUILD_A_NAME".Localise(), Box());
			Click(Info.editNameIcon);
			Type("Wolves");
			Assert.Equal("Wolves", Info.title.text);
			Click(Info.createGuildElements, "CreateButton");
			Until(() => Info.SM.CurrentState == "InvitePlayers");
			Assert.Equal("OpenGuild", UI.SM.CurrentState);
			Assert.Equal(100, Session.Instance.Player.Gold);
			Assert.Equal(EGuildPosition.Leader, Guilds.PlayerGuild.GetMember(Me).position);
			Assert.True(Info.inviteButton.activeSelf); // the leader may invite
			lock (World)
			{
				Assert.Equal(1, World.Commands.Count(c => (string)c["cmd"] == "guild_create"));
				Assert.Equal(100, (int)World.Players[Me].Data["gold"]);
				Assert.Equal("Wolves", (string)World.Guilds[World.Players[Me].GuildId]["name"]);
				Assert.Equal("Leader", (string)World.Players[Me].Data["guildPosition"]);
			}
			Until(() => Info.searchResultsList.childCount == 1);
			GuildInviteButton invite = Info.searchResultsList.GetChild(0).GetComponent<GuildInviteButton>();
			Assert.Equal("Bree", invite.playerName.text);
			Click(invite.inviteButton.gameObject);
			JObject args = Sent("guild_invite");
			Assert.Equal("p2", (string)args["invitedPlayer"]);
			lock (World) Assert.Equal(World.Players[Me].GuildId, (string)args["guildId"]);
		});
	}

	// The leader's manage button, the motto pencil (typed), the access (round its three to the second) and minimum fame arrows, the
	// language pencil (French among the languages and their OK), then save: the server's guild has them, and the next opening shows them.
	[Fact]
	public void EditTheGuild()
	{
		Boot(() =>
		{
			Leader();
			OpenGuild("GuildHub");
			Click(Info.guildHubElements, "ManageButton");
			Until(() => Info.SM.CurrentState == "Manage");
			Click(Info.gameObject, "EditMotto");
			Type("Howl");
			foreach (int i in Enumerable.Range(0, 4)) Click(Info.gameObject, "NextAccessType"); // through Closed, round to Open and on
			Click(Info.gameObject, "NextMinFame");
			Click(Info.gameObject, "NextMinFame");
			Assert.Equal("3+", Info.minFameLevel.text);
			TapOn(Info.gameObject, "EditLanguage");
			TapOn(UI.languages, "French");
			TapOn(UI.languages, "OK");
			Assert.Equal("French", Info.language.text);
			Click(Info.saveButton);
			Until(() => Info.SM.CurrentState == "GuildHub");
			Assert.Equal("French", (string)Sent("guild_edit")["language"]);
			lock (World)
			{
				Assert.Equal("French", (string)World.Guilds["g1"]["language"]);
				Assert.Equal("Howl", (string)World.Guilds["g1"]["motto"]);
				Assert.Equal("Approval", (string)World.Guilds["g1"]["accessType"]);
				Assert.Equal(2, (int)World.Guilds["g1"]["minFameLevel"]);
			}
			Reopen("GuildHub");
			Assert.Equal("Howl", Info.motto.text);
			Assert.Equal(EGuildAccess.Approval, Guilds.PlayerGuild.accessType);
			Assert.Equal("French", Guilds.PlayerGuild.language);
		});
	}

	// In Manage, a member's row opens the member panel; its promote button makes them an elder, demote a member again, and
	// kick takes them out of the guild, on the server and in the list.
	[Fact]
	public void PromoteDemoteAndKickAMember()
	{
		Boot(() =>
		{
			Leader();
			OpenGuild("GuildHub");
			Click(Info.guildHubElements, "ManageButton");
			Until(() => Info.SM.CurrentState == "Manage");
			Click(Row("p2").button.gameObject);
			GuildMemberInfo panel = Info.memberInfo;
			Until(() => Info.memberInfoElements.activeSelf && panel.PromoteButton.gameObject.activeSelf);
			Assert.False(panel.demoteButton.gameObject.activeSelf);
			Click(panel.PromoteButton.gameObject);
			Until(() => Position("p2") == "Elder" && panel.demoteButton.gameObject.activeSelf);
			Click(panel.demoteButton.gameObject);
			Until(() => Position("p2") == "Member" && !panel.demoteButton.gameObject.activeSelf);
			Click(panel.kickButton.gameObject);
			Until(() => Info.guildMemberList.GetComponentsInChildren<GuildMemberButton>().Length == 1);
			lock (World) Assert.Null(World.Players["p2"].GuildId);
			Assert.False(Info.memberInfoElements.activeSelf);
		});
	}

	// The chat tab's say button, a line typed: it shows at once on the sayer's chat through the chat server; a second one too;
	// opened again, the chat's history holds both.
	[Fact]
	public void TwoChatLinesSaidAndSeen()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			OpenGuild("GuildHub");
			Click(Info.chatButton.gameObject);
			foreach (string line in new[] { "hello guild", "raid at nine" })
			{
				Click(Info.saySomethingButton.gameObject);
				Type(line);
				Until(() => Lines().Contains(line));
			}
			Assert.Equal(new[] { "hello guild", "raid at nine" }, Lines());
			Until(() => { lock (World) return World.GuildChat.ContainsKey("g1") && World.GuildChat["g1"].Count == 2; });
			Reopen("GuildHub");
			Click(Info.chatButton.gameObject);
			Until(() => Lines().Length == 2);
			Assert.Equal(new[] { "hello guild", "raid at nine" }, Lines());
		});
	}

	// The leader's message-all button, a message typed: the server keeps it and starts the cooldown; after the pull that the
	// chat's signal brings, a second tap is refused with the time left.
	[Fact]
	public void MessageAllThenRefusedWhileCoolingDown()
	{
		Boot(() =>
		{
			Leader();
			OpenGuild("GuildHub");
			Click(Info.messageAllButton);
			int pulls = Server.Requests.Count(r => r.Path == "v1/guild/get");
			Type("Raid at nine");
			Assert.Equal("Raid at nine", (string)Sent("guild_message_all")["message"]);
			Until(() => Server.Requests.Count(r => r.Path == "v1/guild/get") > pulls && !ConnectingUI.Instance.IsShowing());
			Example.Run(2);
			Assert.Equal("GUILD_MESSAGE_ALL_SENT_CONFIRMATION".Localise(), Box());
			Assert.True(Guilds.SecondsToNextMessageAll > 3000);
			Click(Info.messageAllButton);
			Assert.Equal("GUILD_MESSAGE_ALL_COOLDOWN".Localise(), Box()); // the start's text has no place for the time left
			lock (World)
			{
				Assert.Equal(1, World.Commands.Count(c => (string)c["cmd"] == "guild_message_all"));
				Assert.Equal("Raid at nine", (string)((JArray)World.Guilds["g1"]["messages"]).Single()["content"]);
				Assert.True(World.Players[Me].NextMessageAll > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3000);
			}
		});
	}

	// Opening the chat collects the two boosters given to the player's request (the donors named), and its rows' donate
	// buttons then give them to two guildmates; their gift points fill the gift box, which the next opening shows ready; a tap
	// gives its 100 gold.
	[Fact]
	public void GiftBoxCollectedOnceDonationsFillIt()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2", "p3");
			Func<string, JObject> given = id => new JObject { ["boosterId"] = "fire_booster", ["playerId"] = id, ["collected"] = false };
			var requests = new JArray(Request("r0", Me, given("p2"), given("p3")), Request("r2", "p2"), Request("r3", "p3"));
			lock (World) World.Guilds["g1"]["boosterCardRequests"] = requests;
			OpenGuild("GuildHub");
			int boosters = Session.Instance.Player.FeederCards.Count;
			Click(Info.chatButton.gameObject);
			Until(() => Session.Instance.Player.FeederCards.Count == boosters + 2);
			Assert.Equal(new[] { "Bree", "Bree" }, Info.boosterDonorList.GetComponentsInChildren<Text>(true).Select(t => t.text));
			Click(Info.donateBoostersWindow, "Close");
			Assert.False(Info.giftCollectButton.interactable);
			foreach (string asker in new[] { "p2", "p3" })
			{
				Until(() => Info.chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().Any(r => r.BoosterRequest.Request.playerId == asker && r.CanDonateTo()));
				Click(Info.chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().Single(r => r.BoosterRequest.Request.playerId == asker).donateButton.gameObject);
				Assert.False(MessageBoxManager.Instance.IsShowingMessage());
				Info.donateBoosterList.GetComponentInChildren<Button>().onClick.Invoke();
				Until(() => { lock (World) return World.Commands.Count(c => (string)c["cmd"] == "guild_donate_booster_card") == (asker == "p2" ? 1 : 2); });
			}
			lock (World) Assert.Equal(2, World.Players[Me].GiftPoints);
			Reopen("GuildHub");
			Click(Info.chatButton.gameObject);
			Until(() => Info.giftCollectButton.interactable);
			Assert.Equal(3, Guilds.BoosterDonationsLeft);
			int gold = Session.Instance.Player.Gold;
			Click(Info.giftCollectButton.gameObject);
			Assert.Equal(gold + 100, Session.Instance.Player.Gold);
			Assert.NotNull(UI.ui.GetComponentInChildren<RewardsReceivedUI>());
			Assert.Equal("guild_gift_gold", (string)Sent("guild_collect_bonus_gift")["rewards"].Single());
			Until(() => { lock (World) return (int)World.Players[Me].Data["gold"] == gold + 100; }); // the server's gift gives its gold too
			Reopen("GuildHub");
			Click(Info.chatButton.gameObject);
			Example.Run(2);
			Assert.False(Info.giftCollectButton.interactable);
			Assert.Equal(1, Guilds.GiftCollections);
		});
	}

	// The join screen's search tab, the minimum fame raised once with its arrow, a name typed in the search field and the search
	// button: of Ravens (fame 1+), Ravenloft (fame 2+) and Wolves (fame 2+), only Ravenloft is listed.
	[Fact]
	public void SearchByNameWithAFameFilter()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens");
			OtherGuild("g2", "Ravenloft");
			OtherGuild("g3", "Wolves");
			lock (World) foreach (string g in new[] { "g2", "g3" }) World.Guilds[g]["minFameLevel"] = 1;
			OpenGuild("JoinGuild");
			Click(UI.joinGuildTabs, "SearchGuildTab");
			Until(() => UI.SM.CurrentState == "SearchGuild");
			Click(UI.searchGuild, "NextMinFame");
			Assert.Equal("2", UI.searchMinFameText.text);
			UI.searchInput.text = "rav"; // typed into the search field
			Click(UI.searchButton.gameObject);
			Until(() => UI.guildList.GetComponentsInChildren<GuildButton>().Length == 1 && UI.searchButton.gameObject.activeSelf);
			Assert.Equal("Ravenloft", UI.guildList.GetComponentInChildren<GuildButton>().title.text);
		});
	}

	// The search tab's language button, French among the languages and their OK, then the search button: of Ravens
	// (English) and Loups (French), only Loups is listed.
	[Fact]
	public void ASearchForFrenchGuildsListsOnlyThose()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens");
			OtherGuild("g2", "Loups");
			lock (World) World.Guilds["g2"]["language"] = "French";
			OpenGuild("JoinGuild");
			TapOn(UI.joinGuildTabs, "SearchGuildTab");
			Until(() => UI.SM.CurrentState == "SearchGuild");
			TapOn(UI.searchGuild, "ChooseLanguage");
			TapOn(UI.languages, "French");
			TapOn(UI.languages, "OK");
			Assert.Equal("French", UI.searchGuildLanguage.text);
			TapOn(UI.gameObject, "searchButton");
			Until(() => UI.guildList.GetComponentsInChildren<GuildButton>().Length > 0 && UI.searchButton.gameObject.activeSelf);
			Assert.Equal(new[] { "Loups" }, UI.guildList.GetComponentsInChildren<GuildButton>().Select(b => b.title.text));
		});
	}

	// A guild that takes approval: its row's join button opens its details, whose join button asks to join; the server keeps the
	// request, the box says it is sent, and the button goes.
	[Fact]
	public void AskToJoinAnApprovalGuild()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", "p2");
			lock (World) World.Guilds["g1"]["accessType"] = "Approval";
			OpenGuild("JoinGuild");
			Click(UI.guildList.GetComponentInChildren<GuildButton>().joinButton.gameObject);
			Until(() => Info.SM.CurrentState == "JoinGuild" && Info.joinButton.gameObject.activeSelf);
			Assert.Equal("GUILD_BUTTON_REQUEST_TO_JOIN".Localise(), Info.joinButtonText.text);
			Click(Info.joinButton.gameObject);
			Assert.Equal("GUILD_SOCIAL_REQUEST_TO_JOIN_SENT".Localise(), Box());
			lock (World)
			{
				Assert.Equal(Me, (string)((JArray)World.Guilds["g1"]["joinRequests"]).Single()["playerId"]);
				Assert.Null(World.Players[Me].GuildId);
			}
			Assert.False(Info.joinButton.gameObject.activeSelf);
		});
	}

	// A guild listed open that its leader has closed since: the row's join button is refused by the server; the player stays out.
	[Fact]
	public void AClosedGuildRefusesToBeJoined()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", "p2");
			OpenGuild("JoinGuild");
			lock (World) World.Guilds["g1"]["accessType"] = "Closed";
			Click(UI.guildList.GetComponentInChildren<GuildButton>().joinButton.gameObject);
			Assert.Equal("g1", (string)Sent("guild_join")["guildId"]);
			Until(() => !ConnectingUI.Instance.IsShowing());
			lock (World) Assert.Null(World.Players[Me].GuildId);
			Assert.Null(Guilds.PlayerGuild);
			Assert.Equal("JoinGuild", UI.SM.CurrentState);
		});
	}

	// The hub's leave button and the box's yes: the player is out of the guild here and on the server, and the screen closes.
	[Fact]
	public void LeaveTheGuild()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			OpenGuild("GuildHub");
			Click(Info.guildHubElements, "LeaveButton");
			Assert.Equal("GUILD_LEAVE_TEXT".Localise(), Box());
			Assert.Equal("g1", (string)Sent("guild_leave")["guildId"]);
			Until(() => UI.SM.CurrentState == "Inactive");
			Assert.Null(Guilds.PlayerGuild);
			lock (World) Assert.Null(World.Players[Me].GuildId);
		});
	}

	// In Manage, the crest pencil opens the crests; the red one tapped and saved: the server's guild has its colour, and the next
	// opening shows it.
	[Fact]
	public void TheCrestChangedAndKept()
	{
		Boot(() =>
		{
			Leader();
			OpenGuild("GuildHub");
			Click(Info.guildHubElements, "ManageButton");
			Until(() => Info.SM.CurrentState == "Manage");
			Click(Info.gameObject, "EditCrest");
			Assert.Equal(2, UI.crestList.childCount); // white and red
			Click(UI.crestList.GetChild(1).gameObject);
			Assert.Equal(Color.red, Info.crest.bg.color);
			Click(Info.saveButton);
			Until(() => Info.SM.CurrentState == "GuildHub");
			Sent("guild_edit");
			lock (World) Assert.Equal(1, (int)World.Guilds["g1"]["crestBGColor"]);
			Reopen("GuildHub");
			Assert.Equal(1, Guilds.PlayerGuild.crestBGColor);
			Assert.Equal(Color.red, Info.crest.bg.color);
		});
	}

	// The chat's request button opens the elements; the fire one asks the guild for boosters: the server keeps the request and starts
	// the cooldown, the chat shows it, and the button waits.
	[Fact]
	public void RequestBoostersFromTheGuildsDetails()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			OpenGuild("GuildHub");
			Click(Info.chatButton.gameObject);
			Click(Info.requestButton.gameObject);
			Assert.True(Info.requestBoostersWindow.activeSelf);
			Click(Info.requestBoosterList.GetComponentsInChildren<GuildBoosterButton>().Single(b => b.title.text == Card.GetElementString(Card.ECardElement.Fire)).gameObject);
			Assert.Equal("Fire", (string)Sent("guild_request_booster_card")["element"]);
			Until(() => Info.chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().Any(r => r.BoosterRequest.Request.playerId == Me));
			Assert.False(Info.requestButton.interactable);
			lock (World)
			{
				Assert.Equal("Fire", (string)World.Guilds["g1"]["boosterCardRequests"].Single()["element"]);
				Assert.True(World.Players[Me].NextBoosterRequest > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3000);
			}
		});
	}

	static JObject Request(string id, string asker, params JObject[] donations)
	{
		return new JObject { ["id"] = id, ["playerId"] = asker, ["element"] = "Fire", ["donations"] = new JArray(donations), ["timeStamp"] = 0, ["chatTimeStamp"] = 0 };
	}

	/// <summary>The device's player leads g1, with p2 a member.</summary>
	static void Leader()
	{
		OtherGuild("g1", "Ravens", Me, "p2");
		lock (World) World.Players[Me].Data["guildPosition"] = "Leader";
	}

	/// <summary>Taps the guild on the map and waits for that state of the guild screen (GuildUI's, else its GuildInfoUI's).</summary>
	static void OpenGuild(string state)
	{
		WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Guild).SendMessage("OnMouseUp");
		Until(() => (UI.SM.CurrentState == state || Info.SM.CurrentState == state) && !ConnectingUI.Instance.IsShowing());
		Example.Run(2);
	}

	/// <summary>Closes the guild screen with its back button and opens it again.</summary>
	static void Reopen(string state)
	{
		Click(UI.backButton.gameObject);
		Until(() => UI.SM.CurrentState == "Inactive");
		Example.Run(2);
		OpenGuild(state);
	}

	/// <summary>Taps the button on that part (or on its child of that name).</summary>
	static void Click(GameObject part, string child = null)
	{
		part.GetComponentsInChildren<Button>(true).Single(b => child == null ? b.gameObject == part : b.gameObject.name == child).onClick.Invoke();
		Example.Run(1);
	}

	/// <summary>A tap on the shown button or toggle of that name under the part, then a frame.</summary>
	static void TapOn(GameObject part, string name)
	{
		Tap(part.GetComponentsInChildren<Selectable>().Single(s => s.name == name));
		Example.Run(1);
	}

	/// <summary>The text of the message box shown (waiting for one), which is then closed with its button.</summary>
	static string Box()
	{
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Example.Run(1); // its buttons are made on its first frame
		MessageBox box = UnityEngine.Object.FindObjectOfType<MessageBox>();
		string text = box.BoxData.message();
		box.GetComponentsInChildren<Button>().Last().onClick.Invoke();
		Until(() => !MessageBoxManager.Instance.IsShowingMessage());
		return text;
	}

	static GuildMemberButton Row(string id)
	{
		return Info.guildMemberList.GetComponentsInChildren<GuildMemberButton>().Single(r => r.GuildMember.playerId == id);
	}

	static string Position(string id)
	{
		lock (World) return (string)World.Players[id].Data["guildPosition"];
	}

	/// <summary>The lines of the chat tab, in order.</summary>
	static string[] Lines()
	{
		return Info.chatHistoryItems.GetComponentsInChildren<GuildChatElement>().Select(e => e.message.text).ToArray();
	}

	static void Boot(Action job)
	{
		Play("GuildStartTests", job);
	}
}
