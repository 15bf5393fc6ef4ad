// Stands in for the game's server state: devices, players and what the client sends, kept in memory, with the endpoint and command handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	/// <summary>One player account: the player JSON (what Player.Deserialize reads) and the per-mode state kept beside it.</summary>
	public class PlayerRecord
	{
		public string Id;
		public string DeviceId;
		public string SessionKey;
		public long Sessions;
		public JObject Data;
		public JObject Pit;
		public JObject Catacombs;
		public JArray Inbox = new JArray();
		public string GuildId;
		public int GoldTransactions;
		public JObject Bounties;                                  // v1/player/bounties, begun in World.Bounties
		public JObject GachaBoxes = new JObject();                // { boxId: GachaBoxData } of the shop's active boxes, with its "expires" time
		public JObject ActivatedOffers = new JObject();           // { specialOfferId: time activated } (World.Shop.cs)
		public List<string> Invites = new List<string>();         // guild ids that invited this player
		public List<string> JoinRequests = new List<string>();    // guild ids this player asked to join
		public string KickedBy;                                   // name of who kicked this player, until guild_reset
		public long GuildDay;                                     // the day (World.Day) that these guild counts are of:
		public int GiftPoints, GiftCollections, Donations;        // gift points from donations, gift boxes collected, boosters given
		public long NextBoosterRequest, NextMessageAll;           // when the guild cooldowns end (unix seconds)
		public string Subscription;                               // gem subscription offer id, if bought
		public bool SubscriptionCollect;
		public long SubscriptionEnd;
		public long SubscriptionNextCollection;                   // when its next gems can be collected (unix seconds)
	}

	public partial class World
	{
		public readonly Dictionary<string, string> Devices = new Dictionary<string, string>();        // device id -> player id
		public readonly Dictionary<string, PlayerRecord> Players = new Dictionary<string, PlayerRecord>();
		public readonly Dictionary<string, string> SocialAccounts = new Dictionary<string, string>(); // Kongregate user id -> device id
		public readonly Dictionary<string, JObject> Guilds = new Dictionary<string, JObject>();
		public readonly Dictionary<string, JArray> GuildChat = new Dictionary<string, JArray>();
		/// <summary>What v1/config/patch serves: { configResourceId: [ JSON-Patch op, ... ] }.</summary>
		public JObject ConfigPatches = new JObject();
		/// <summary>Every packet command received, in order: { cmd, args }.</summary>
		public readonly List<JObject> Commands = new List<JObject>();
		/// <summary>The server's gem pack catalogue: { offerId: gems granted }; a paid buy_gem_offer adds them.</summary>
		public JObject GemOffers = new JObject();
		/// <summary>The bundles the content host holds: { bundle name: size in bytes } (its bundle_sizes.json).</summary>
		public JObject Bundles = new JObject();

		static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
		static long Day { get { return (long)(DateTime.UtcNow.Date - DateTime.UnixEpoch).TotalDays; } } // days since 1970 (UTC)
		static int SecondsToMidnight { get { return (int)(DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow).TotalSeconds; } }
		static string NewId() { return Guid.NewGuid().ToString("N"); } // word characters only: the client swaps keys with "sessionKey=(\w+)?"

		public Reply Handle(Request r)
		{
			switch (r.Path)
			{
				case "ping": return new Reply(new JObject { ["pong"] = Now });
				case "v1/config/patch": return new Reply(ConfigPatches);
				case "v1/check/version": return string.IsNullOrEmpty(r.Get("version")) ? new Reply("", 406) : new Reply(new JObject());
				case "v1/auth/deviceexists": return DeviceExists(r.Get("deviceId"));
				case "v1/auth/new": return NewPlayer(r.Get("deviceId"), r.Get("name"));
				case "v1/auth/devicelogin": return DeviceLogin(r);
				case "v1/auth/devicedelete": Devices.Remove(r.Get("deviceId") ?? ""); return new Reply(new JObject());
				case "v1/auth/socialaccountexists": return SocialAccountExists(r.Get("userId"));
				case "v1/auth/socialaccountassoc": SocialAccounts[r.Get("userId")] = r.Get("deviceId"); return new Reply(new JObject());
				case "v1/ranking/getrange": return Ranking(r); // sent without player or sessionKey
			}

			Reply fail;
			PlayerRecord p = Auth(r, out fail);
			if (p == null) return fail;
			JObject d = p.Data;
			switch (r.Path)
			{
				case "v1/player/regeneratesession":
				case "v1/player/kongplayerid":
				case "v1/player/configpatch":
					return new Reply(new JObject { ["success"] = true });
				case "v1/inbox/markasread": // the mail stays read for the next inbox/get
					var read = p.Inbox.FirstOrDefault(m => (string)m["id"] == r.Get("message"));
					if (read == null) return new Reply("", 404);
					read["read"] = true;
					return new Reply(new JObject { ["success"] = true });
				case "v1/player/heartbeat": return new Reply(new JObject { ["active_guild_members"] = p.GuildId == null ? 0 : Members(p.GuildId).Count() });
				case "v1/player/get": DailyLoginToday(d); return new Reply(PlayerData(d));
				case "v1/player/getplayerinfo": return Other(r.Get("id_requested_player"));
				case "v1/player/stamina": return new Reply(new JObject { ["stamina"] = d["stamina"], ["secondsToMoreStamina"] = d["secondsToMoreStamina"] });
				case "v1/player/missions": return Missions(d);
				case "v1/player/rategame":
					if (r.Method == "POST") { d["showRatingPrompt"] = false; d["rateGameStatus"] = r.Get("status"); }
					return new Reply(new JObject { ["showRatingPrompt"] = d["showRatingPrompt"] });
				case "v1/player/shop": return Shop(p);
				case "v1/player/pit":
					p.Pit["currentEvent"] = PitEvent;
					p.Pit["secondsToCurrentEventEnd"] = PitEvent == null ? 0 : SecondsToMidnight;
					return new Reply(p.Pit);
				case "v1/player/catacombs": // the keys come back with the day
					p.Catacombs["secondsToMoreAttempts"] = SecondsToMidnight;
					return new Reply(p.Catacombs);
				case "v1/player/challenges":
					var running = new JObject { ["seconds_left"] = SecondsToMidnight };
					if (Challenge != null) running["active_challenge"] = Challenge;
					return new Reply(running);
				case "v1/player/goldconversion": return new Reply(new JObject { ["transactions"] = p.GoldTransactions, ["seconds_to_refresh"] = SecondsToMidnight });
				case "v1/player/bounties":
					var bounties = (JObject)Bounties(p).DeepClone();
					bounties["serverTimeSeconds"] = Now; bounties["timeUntilNewBounties"] = (long)SecondsToMidnight;
					return new Reply(bounties);
				case "v1/player/pushnotifications": return new Reply(new JObject { ["success"] = true, ["num_recipients"] = r.Json?["player_ids"]?.Count() ?? 0 });
				case "v1/inbox/get": return new Reply(p.Inbox);
				case "v1/inbox/collect":
					var mail = p.Inbox.FirstOrDefault(m => (string)m["id"] == r.Get("message"));
					if (mail == null) return new Reply("", 404);
					foreach (var reward in (mail["rewards"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) // gold and gems, as the client gives them
						if (reward.Name == "gold" || reward.Name == "gems") Add(d, reward.Name, (int)reward.Value);
					mail.Remove();
					return new Reply(new JObject { ["success"] = true });
				case "v1/matchmaking/getmatches": return Matches(p);
				case "v1/guild/get": return GuildOf(p);
				case "v1/guild/getmembers": return new Reply(new JArray(Members(r.Get("guild")).Select(m => Member(m))));
				case "v1/guild/getguilds": return new Reply(new JArray(Guilds.Values.Where(g => Found(g, r)).Select(Summary)));
				case "v1/guild/getinvitableplayers": return new Reply(new JArray(Players.Values.Where(o => o.GuildId == null && o != p && !(bool)o.Data["blockInvites"]
					&& ((string)o.Data["name"] ?? "").IndexOf(r.Get("name") ?? "", StringComparison.OrdinalIgnoreCase) >= 0 && (int)o.Data["fameLevel"] >= int.Parse(r.Get("famelevel") ?? "0")
					&& (string.IsNullOrEmpty(r.Get("language")) || (string)o.Data["language"] == r.Get("language"))).Select(o => Member(o, false))));
				case "v1/guild/getmessagesguild": return new Reply(p.GuildId != null && GuildChat.ContainsKey(p.GuildId) ? GuildChat[p.GuildId] : new JArray());
				case "v1/guildwars/get":
				case "v1/guildwars/geteventdata": return new Reply(WarData(p));
				case "v1/guildwars/getmyguildmembersrange":
				case "v1/guildwars/getguildmembersrange": return new Reply(MemberStandings(p, r.Get("guildId") ?? p.GuildId));
				case "v1/guildwars/getrange": return new Reply(GuildStandings(p));
				case "v1/guildwars/getwinners": return new Reply(FromWar(new JObject { ["rank"] = -1, ["eventWinners"] = new JArray(), ["rankWithinGuild"] = -1, ["ranks"] = new JArray() }));
				case "v1/packet/execute": return Execute(p, r.Json);
			}
			Server.Log("no handler for " + r.Method + " " + r.Path);
			return new Reply("", 404);
		}

		/// <summary>The player named by "player"; a wrong sessionKey is refused with 403, as the client expects of a stale session.</summary>
		PlayerRecord Auth(Request r, out Reply fail)
		{
			PlayerRecord p;
			fail = null;
			if (r.Get("player") == null || !Players.TryGetValue(r.Get("player"), out p)) { fail = new Reply("", 404); return null; }
			if (r.Fields.ContainsKey("sessionKey") && r.Get("sessionKey") != p.SessionKey) { fail = new Reply("", 403); return null; }
			return p;
		}

		Reply DeviceExists(string deviceId)
		{
			string id;
			bool exists = deviceId != null && Devices.TryGetValue(deviceId, out id);
			var data = new JObject { ["players"] = exists ? new JArray(Devices[deviceId]) : new JArray() };
			return new Reply(new JObject { ["exists"] = exists, ["data"] = data });
		}

		Reply NewPlayer(string deviceId, string name)
		{
			if (string.IsNullOrEmpty(deviceId)) return new Reply("", 400);
			var p = new PlayerRecord { Id = NewId(), DeviceId = deviceId };
			p.Data = new JObject
			{
				["id"] = p.Id, ["name"] = name ?? "", ["language"] = "English",
				["gems"] = 0, ["gold"] = 0, ["fragments"] = 0, ["raidKeys"] = 0, ["battleKeys"] = 0, ["guildPointsBalance"] = 0,
				["fame"] = 0, ["fameLevel"] = 0, ["stamina"] = 10, ["maxStamina"] = 10, ["secondsToMoreStamina"] = 0, ["stats"] = new JObject(),
				["premiumTimeEnd"] = 0L, ["premiumTimeRemaining"] = 0L,
				["guildId"] = null, ["guildForWarEvent"] = null, ["blockInvites"] = false, ["cheater"] = false, ["showRatingPrompt"] = false,
				["archetypes"] = new JArray(), ["cards"] = new JArray(), ["teamOrders"] = new JObject(),
				["feederCards"] = new JObject(), ["wildcards"] = new JObject(), ["craftingMaterials"] = new JObject(),
				["dungeonStars"] = new JObject(), ["completedDungeons"] = new JArray(), ["introducedLocations"] = new JArray(), ["visitedLocations"] = new JArray(),
				["completedOnboardingSteps"] = new JArray(), ["purchasedOffers"] = new JArray(), ["completedSpecialOffers"] = new JArray(),
				["storedIds"] = new JArray(), ["missions"] = new JArray(), ["quests"] = new JObject(), ["completedQuests"] = new JArray(),
				["dailyLogin"] = new JObject { ["loginPreviousReward"] = 0L, ["currentMonth"] = 0, ["currentDay"] = 0, ["dailyRewards"] = new JArray(Enumerable.Repeat(false, DailyRewardDays)), ["claimedSRCards"] = new JArray(), ["claimedDailyRewards"] = new JArray(), ["canCollectReward"] = false, ["secondsToNextDailyBonus"] = (long)SecondsToMidnight },
			};
			p.Pit = new JObject
			{
				["stamina"] = 5, ["secondsToMoreStamina"] = 0, ["purchasedStamina"] = 0, ["playerEvent"] = null, ["currentEvent"] = null, ["nextEvent"] = null,
				["score"] = 0, ["winStreak"] = 0, ["secondsToNextEventStart"] = 0, ["secondsToCurrentEventEnd"] = 0, ["archetypeCooldowns"] = new JObject(),
				["secondsToWinStreakEnd"] = 0, ["totalPitBattles"] = 0, ["totalPitWins"] = 0, ["playerEventRank"] = 0, ["currentEventRank"] = 0,
			};
			p.Catacombs = new JObject
			{
				["attemptsLeft"] = 3, ["currentAttempt"] = null, ["secondsToMoreAttempts"] = 0, ["maxScores"] = new JObject(), ["completedLevels"] = new JArray(),
				["secondsToCooldown"] = 0, ["totalCatacombsDungeonsEntered"] = 0, ["totalCatacombsDungeonsWon"] = 0,
			};
			Players[p.Id] = p;
			Devices[deviceId] = p.Id;
			return new Reply(new JObject { ["playerId"] = p.Id });
		}

		Reply DeviceLogin(Request r)
		{
			PlayerRecord p;
			string owner;
			if (r.Get("playerId") == null || !Players.TryGetValue(r.Get("playerId"), out p)) return new Reply("", 404);
			if (r.Get("deviceId") == null || !Devices.TryGetValue(r.Get("deviceId"), out owner) || owner != p.Id) return new Reply("", 401);
			p.SessionKey = NewId();
			p.Sessions++;
			if (p.Subscription != null && Now >= p.SubscriptionNextCollection && Now < p.SubscriptionEnd) p.SubscriptionCollect = true;
			return new Reply(new JObject
			{
				["sessionKey"] = p.SessionKey, ["numSessions"] = p.Sessions,
				["subscription"] = p.Subscription, ["collect"] = p.SubscriptionCollect, ["secondsToSubscriptionEnd"] = Math.Max(0L, p.SubscriptionEnd - Now), ["secondsToNextCollection"] = Math.Max(0L, p.SubscriptionNextCollection - Now),
			});
		}

		Reply SocialAccountExists(string userId)
		{
			string device;
			if (userId == null || !SocialAccounts.TryGetValue(userId, out device) || !Devices.ContainsKey(device))
				return new Reply(new JObject { ["exists"] = false });
			var p = Players[Devices[device]];
			var players = new JArray(new JObject { ["name"] = p.Data["name"], ["fameLevel"] = p.Data["fameLevel"] });
			return new Reply(new JObject { ["exists"] = true, ["data"] = new JObject { ["deviceId"] = device, ["players"] = players } });
		}

		Reply Other(string id)
		{
			PlayerRecord o;
			return id != null && Players.TryGetValue(id, out o) ? new Reply(o.Data) : new Reply("", 404);
		}

		/// <summary>Arena opponents: the other players with at least two heroes, keyed Easy/Normal/Hard by score.</summary>
		Reply Matches(PlayerRecord p)
		{
			string[] difficulty = { "Easy", "Normal", "Hard" };
			var others = Players.Values.Where(o => o != p && o.Data["archetypes"].Count() >= 2).OrderBy(o => (int)o.Pit["score"]).Take(3).ToList();
			return new Reply(new JArray(others.Select((o, i) => new JObject { [difficulty[i]] = new JObject { [o.Id] = o.Data } })));
		}

		Reply Ranking(Request r)
		{
			var ranked = Players.Values.OrderByDescending(o => (int)o.Pit["score"]).ToList(); // ranks are zero-based: the client shows rank + 1
			int start = int.Parse(r.Get("start") ?? "0"), count = int.Parse(r.Get("count") ?? "10");
			int root = ranked.FindIndex(o => o.Id == r.Get("rootPlayer"));
			start = Math.Max(0, root >= 0 ? root + start : start); // with rootPlayer, start is relative to that player's place
			var entries = ranked.Skip(start).Take(count).Select((o, i) => new JObject
			{
				["score"] = o.Pit["score"], ["rank"] = start + i, ["fameLevel"] = o.Data["fameLevel"], ["name"] = o.Data["name"], ["id"] = o.Id, ["premiumTime"] = (long)o.Data["premiumTimeRemaining"] > 0,
			});
			return new Reply(new JObject
			{
				["totalPlayers"] = ranked.Count, ["rootPlayerRank"] = root, ["rootPlayerScore"] = root >= 0 ? ranked[root].Pit["score"] : 0, ["players"] = new JArray(entries),
			});
		}

		IEnumerable<PlayerRecord> Members(string guildId) { return Players.Values.Where(o => o.GuildId != null && o.GuildId == guildId); }

		JObject Member(PlayerRecord o, bool withPosition = true)
		{
			var m = new JObject { ["playerId"] = o.Id, ["name"] = o.Data["name"], ["fameLevel"] = o.Data["fameLevel"], ["arenaScore"] = o.Pit["score"], ["language"] = o.Data["language"], ["giftPoints"] = Today(o).GiftPoints };
			if (withPosition) m["position"] = o.Data["guildPosition"] ?? "Member";
			return m;
		}

		JObject Summary(JObject g)
		{
			var s = (JObject)g.DeepClone();
			s["membersCount"] = Members((string)g["id"]).Count();
			return s;
		}

		/// <summary>The player's guild counts of today: a new day (at the intervals' end, midnight) starts them at 0.</summary>
		static PlayerRecord Today(PlayerRecord p)
		{
			if (p.GuildDay != Day) { p.GuildDay = Day; p.GiftPoints = p.GiftCollections = p.Donations = 0; }
			return p;
		}

		Reply GuildOf(PlayerRecord p)
		{
			if (p.GuildId == null || !Guilds.ContainsKey(p.GuildId))
				return new Reply(p.KickedBy != null ? new JObject { ["kicked"] = p.KickedBy } : new JObject
				{
					["guildInvitations"] = new JArray(p.Invites.Where(Guilds.ContainsKey).Select(i => Summary(Guilds[i]))), ["guildsToJoin"] = new JArray(Guilds.Values.Select(Summary)), ["joinRequests"] = new JArray(p.JoinRequests),
				});
			var members = new JArray(Members(p.GuildId).Select(m => Member(m)));
			return new Reply(new JObject
			{
				["playerGuild"] = Summary(Guilds[p.GuildId]), ["booster_requests"] = Guilds[p.GuildId]["boosterCardRequests"] ?? new JArray(), ["members"] = members, ["arenaScore"] = members.Sum(m => (int)m["arenaScore"]),
				["active_guild_members"] = members.Count, ["seconds_to_next_booster_card_request"] = Math.Max(0, p.NextBoosterRequest - Now), ["seconds_to_next_donations_interval"] = SecondsToMidnight,
				["remaining_donations"] = Math.Max(0, Price("guild_donate_booster_card", "donations", null, "donations") - Today(p).Donations), ["seconds_to_next_message_all"] = Math.Max(0, p.NextMessageAll - Now),
				["seconds_to_next_gift_points_interval"] = SecondsToMidnight, ["gift_collections"] = Today(p).GiftCollections,
			});
		}

		/// <summary>v1/packet/execute: { packetId: [ { cmd, resp }, ... ] }, one entry per command, in order.</summary>
		Reply Execute(PlayerRecord p, JObject payload)
		{
			var answer = new JObject();
			foreach (JObject packet in payload["packets"] ?? new JArray())
			{
				var results = new JArray();
				foreach (JObject command in packet["commands"] ?? new JArray())
				{
					string cmd = (string)command["cmd"];
					Commands.Add(command);
					JObject resp = Command(p, cmd, command["args"] as JObject ?? new JObject());
					results.Add(new JObject { ["cmd"] = cmd, ["resp"] = resp });
				}
				answer[(string)packet["id"]] = results;
			}
			return new Reply(answer);
		}

		static void Add(JObject counts, string key, int amount) { if (key != null) counts[key] = (int)(counts[key] ?? 0) + amount; }
		static JObject Quest(JObject d, string id) { return (JObject)(d["quests"][id] ?? (d["quests"][id] = new JObject { ["configId"] = id, ["Seen"] = false, ["objectives"] = new JObject() })); }
		static void AddOnce(JToken list, JToken value) { if (value != null && !((JArray)list).Any(v => JToken.DeepEquals(v, value))) ((JArray)list).Add(value); }

		/// <summary>Applies one command to the player and builds the "resp" its validate reads. Prices live in the client's config, which this stand-in does not have.</summary>
		JObject Command(PlayerRecord p, string cmd, JObject a)
		{
			JObject d = p.Data;
			var resp = new JObject { ["success"] = true, ["retry"] = false };
			switch (cmd)
			{
				case "name_update": d["name"] = a["name"]; break;
				case "set_language": d["language"] = a["language"]; break;
				case "set_block_invites": d["blockInvites"] = a["block"]; break;
				case "complete_onboarding_step":
					AddOnce(d["completedOnboardingSteps"], a["onboarding_step"]);
					resp["completeonboardingrewardcontainers"] = a["reward_containers"] ?? new JArray();
					resp["addedcards"] = NewCards(d, Contents, resp["completeonboardingrewardcontainers"].Select(x => (string)x).ToArray()); // Contents: the cards a step's reward containers give
					Grant(d, (a["rewards"] ?? new JArray()).Children().Concat(resp["completeonboardingrewardcontainers"].Children()).ToArray());
					break;
				case "add_archetype":
				case "hire_archetype":
					// Player.AddArchetype sends the hero's persistence (id, experience, level, deck, abilityLevels) and its deck's cards.
					var added = (JObject)a["archetype"];
					if (d["archetypes"].Any(x => (string)x["id"] == (string)added["id"])) break;
					if (cmd == "hire_archetype") Add(d, "gold", -Price(cmd, "cost", null, d["archetypes"].Count().ToString())); // Costs: gold by the number of heroes owned
					((JArray)d["archetypes"]).Add(added);
					foreach (var c in a["cards"] ?? new JArray()) ((JArray)d["cards"]).Add(c);
					break;
				case "set_deck":
					var owner = d["archetypes"].FirstOrDefault(x => (string)x["id"] == (string)a["archetype"]);
					if (owner != null) owner["deck"] = a["deck"];
					break;
				case "set_team_order": d["teamOrders"][(string)a["mode"]] = a["archetypes"]; break;
				case "add_card": ((JArray)d["cards"]).Add(a["card"]); break;
				case "add_feeder_cards": Add((JObject)d["feederCards"], (string)a["feeder_card"], (int)(a["quantity"] ?? 1)); break;
				case "add_wildcards": Add((JObject)d["wildcards"], (string)a["wildcard"], (int)(a["quantity"] ?? 1)); break;
				case "give_rewards": // the reward ids' contents are in the client's config (Grants holds those the start gives); the wildcards of a special offer are plain
					foreach (var w in a["wildcards"] ?? new JArray()) Add((JObject)d["wildcards"], (string)w, 1);
					Grant(d, (a["rewards"] ?? new JArray()).Children().ToArray());
					break;
				case "set_dungeon_stars":
					d["dungeonStars"][(string)a["dungeon"]] = a["stars"];
					if (d["rateGameStatus"] == null) d["showRatingPrompt"] = true; // a player who won a dungeon and never answered is asked to rate
					break;
				case "complete_dungeon": AddOnce(d["completedDungeons"], a["dungeon"]); break;
				case "introduce_location": AddOnce(d["introducedLocations"], a["location"]); break;
				case "visit_location": AddOnce(d["visitedLocations"], a["location"]); break;
				case "store_id": AddOnce(d["storedIds"], a["id"]); break;
				case "save_savegame": d["savegame"] = a["savegame"]; break;
				case "admin_gimme_stuff": // as Player.GimmeStuff gives on the client
					foreach (var pair in new[] { ("gems", 10000), ("gold", 100000), ("fragments", 10000), ("raidKeys", 100) }) d[pair.Item1] = (int)d[pair.Item1] + pair.Item2;
					d["stamina"] = d["maxStamina"];
					foreach (var m in ((JObject)d["craftingMaterials"]).Properties()) m.Value = (int)m.Value + 100;
					break;
				case "train_archetype":
					var hero = d["archetypes"].FirstOrDefault(x => (string)x["id"] == (string)a["archetype"]);
					Add(d, "gold", -Price(cmd, "cost", null, (string)a["archetype"] + ":" + hero?["level"], (string)a["archetype"])); // Costs: gold by "archetype:level" or archetype
					if (hero != null) { hero["level"] = (int)hero["level"] + 1; hero["experience"] = 0; }
					break;
				case "set_card_as_viewed":
					var card = d["cards"].FirstOrDefault(x => (string)x["id"] == (string)a["card"]?["id"]);
					if (card != null) card["isNew"] = false;
					break;
				case "add_crafting_materials": Add((JObject)d["craftingMaterials"], (string)a["material"], (int)(a["quantity"] ?? 0)); break;
				case "add_mission_progress":
					var mission = d["missions"].FirstOrDefault(x => (string)x["configId"] == (string)a["mission"]);
					if (mission == null) ((JArray)d["missions"]).Add(mission = new JObject { ["configId"] = a["mission"], ["progress"] = 0 });
					mission["progress"] = (int)mission["progress"] + (int)(a["progress"] ?? 0);
					break;
				case "collect_mission_rewards":
					((JArray)d["missions"]).Where(x => (string)x["configId"] == (string)a["mission"]).ToList().ForEach(x => x.Remove());
					AddOnce(d["collectedMissions"] ?? (d["collectedMissions"] = new JArray()), a["mission"]);
					Grant(d, a["mission"]);
					break;
				case "activate_quest": Quest(d, (string)a["quest"]); break;
				case "see_quest": Quest(d, (string)a["quest"])["Seen"] = true; break;
				case "add_quest_progress":
					var objectives = (JObject)Quest(d, (string)a["quest"])["objectives"];
					var objective = objectives[(string)a["objective"]] ?? (objectives[(string)a["objective"]] = new JObject { ["configId"] = a["objective"], ["progress"] = 0 });
					objective["progress"] = (int)objective["progress"] + (int)(a["progress"] ?? 0);
					break;
				case "complete_quest":
					((JObject)d["quests"]).Remove((string)a["quest"] ?? "");
					AddOnce(d["completedQuests"], a["quest"]);
					Pick(resp, cmd, new JObject { ["activatedQuests"] = new JArray(), ["dailyQuestRewards"] = new JArray(), ["randomRewardIds"] = new JArray() }, (string)a["quest"]); // Rewards["complete_quest"][questId]
					foreach (var q in resp["activatedQuests"]) Quest(d, (string)q);
					Grant(d, new[] { a["quest"] }.Concat(resp["dailyQuestRewards"].Children()).ToArray());
					break;
				case "start_daily_login": // today's reward is collectable until claimed
					DailyLoginToday(d);
					resp["can_collect"] = d["dailyLogin"]["canCollectReward"];
					break;
				case "daily_quests_start":
					StartDailyQuests(d, resp);
					break;
				case "activate_special_offer":
					if (p.ActivatedOffers[(string)a["offer"] ?? ""] == null) p.ActivatedOffers[(string)a["offer"] ?? ""] = Now;
					resp["timeActivatedSeconds"] = p.ActivatedOffers[(string)a["offer"] ?? ""];
					resp["serverTimeSeconds"] = Now;
					break;
				case "catacombs_enter":
					p.Catacombs["attemptsLeft"] = Math.Max(0, (int)p.Catacombs["attemptsLeft"] - 1);
					p.Catacombs["totalCatacombsDungeonsEntered"] = (int)p.Catacombs["totalCatacombsDungeonsEntered"] + 1;
					p.Catacombs["currentAttempt"] = a["attempt_data"];
					resp["time_stamp"] = Now;
					break;
				case "catacombs_update": p.Catacombs["currentAttempt"] = a["attempt_data"]; break;
				case "catacombs_win": // the floor's last dungeon won: the attempt held is won, one dungeon more, kept until catacombs_reset
					p.Catacombs["totalCatacombsDungeonsWon"] = (int)p.Catacombs["totalCatacombsDungeonsWon"] + 1;
					if (!(p.Catacombs["currentAttempt"] is JObject won)) break;
					won["state"] = "Won";
					won["score"] = (int)won["score"] + 1;
					string floor = (string)won["level"];
					p.Catacombs["maxScores"][floor] = Math.Max((int)(p.Catacombs["maxScores"][floor] ?? 0), (int)won["score"]);
					AddOnce(p.Catacombs["completedLevels"], won["level"]);
					break;
				case "catacombs_lose":
				case "catacombs_reset": p.Catacombs["currentAttempt"] = null; break;
				case "pit_win":
				case "pit_lose":
					bool win = cmd == "pit_win";
					p.Pit["totalPitBattles"] = (int)p.Pit["totalPitBattles"] + 1;
					if (win) p.Pit["totalPitWins"] = (int)p.Pit["totalPitWins"] + 1;
					p.Pit["winStreak"] = win ? (int)p.Pit["winStreak"] + 1 : 0;
					PlayerRecord opponent;
					Players.TryGetValue((string)a["opponent"] ?? "", out opponent);
					resp["points"] = Price(cmd, "points", null, (string)a["difficulty"]); // Costs: arena points by opponent difficulty
					Add(p.Pit, "score", (int)resp["points"]);
					resp["win_streak"] = p.Pit["winStreak"];
					resp["rank"] = Players.Values.Count(o => (int)o.Pit["score"] > (int)p.Pit["score"]) + 1;
					resp["opponent_score"] = opponent == null ? 0 : (int)opponent.Pit["score"];
					resp["opponent_rank"] = opponent == null ? 0 : Players.Values.Count(o => (int)o.Pit["score"] > (int)opponent.Pit["score"]) + 1;
					break;
				case "guild_create":
					var guild = new JObject
					{
						["id"] = NewId(), ["name"] = a["name"], ["motto"] = a["motto"], ["crestBG"] = int.Parse((string)a["crestBG"] ?? "0"), ["crestIcon"] = int.Parse((string)a["crestIcon"] ?? "0"),
						["crestBGColor"] = int.Parse((string)a["crestBGColor"] ?? "0"), ["language"] = a["language"] ?? "English", ["minFameLevel"] = int.Parse((string)a["minFameLevel"] ?? "0"),
						["accessType"] = a["accessType"] ?? "Open", ["arenaScore"] = 0, ["members"] = new JArray(), ["messages"] = new JArray(), ["joinRequests"] = new JArray(), ["lateDeclarer"] = false,
					};
					Guilds[(string)guild["id"]] = guild;
					Add(d, "gold", -Price(cmd, "gold", null)); // Costs: the gold a guild costs
					p.GuildId = (string)guild["id"];
					d["guildId"] = p.GuildId;
					d["guildPosition"] = "Leader";
					resp["playerGuild"] = Summary(guild);
					resp["playerGuild"]["members"] = new JArray(Member(p)); // its leader
					break;
				case "guild_join":
					resp["success"] = a["guildId"] != null && Guilds.ContainsKey((string)a["guildId"]) && MayJoin(p, Guilds[(string)a["guildId"]]);
					if ((bool)resp["success"]) { p.GuildId = (string)a["guildId"]; d["guildId"] = p.GuildId; d["guildPosition"] = "Member"; }
					break;
				case "guild_leave":
				case "guild_reset": p.GuildId = null; d["guildId"] = null; d["guildPosition"] = null; p.KickedBy = null; break;
				case "guild_send_chat_message":
					if (p.GuildId == null) break;
					if (!GuildChat.ContainsKey(p.GuildId)) GuildChat[p.GuildId] = new JArray();
					GuildChat[p.GuildId].Add(new JObject { ["id"] = NewId(), ["timestamp"] = Now * 1000, ["guildId"] = p.GuildId, ["message"] = a["message"], ["data"] = a["data"], ["playerName"] = d["name"], ["playerId"] = p.Id });
					break;
				case "guild_request_booster_card":
					if (!(bool)(resp["success"] = p.NextBoosterRequest <= Now)) break; // refused within the cooldown
					resp["id"] = NewId();
					p.NextBoosterRequest = Now + Price(cmd, "seconds", null); // Costs: the seconds between requests
					if (p.GuildId != null && Guilds.ContainsKey(p.GuildId))
						List(Guilds[p.GuildId], "boosterCardRequests").Add(new JObject { ["id"] = resp["id"], ["chatTimeStamp"] = a["chat_time_stamp"], ["timeStamp"] = Now, ["element"] = a["element"], ["playerId"] = p.Id, ["donations"] = new JArray() });
					break;
				case "buy_gem_offer":
					resp["gems"] = GemOffers[(string)a["offer"] ?? ""] ?? 0;
					Add(d, "gems", (int)resp["gems"]);
					AddOnce(d["purchasedOffers"], a["offer"]);
					resp["premiumTimeEnd"] = d["premiumTimeEnd"]; resp["premiumTimeRemaining"] = d["premiumTimeRemaining"];
					break;
				case "convert_gems_to_gold":
					p.GoldTransactions++;
					resp["gold"] = Price(cmd, "gold", null, (string)a["mode"]); resp["gems"] = Price(cmd, "gems", null, (string)a["mode"]); // Costs: { gems, gold } by mode
					resp["executions"] = (int)resp["gold"] > 0 ? new JArray(new JObject { ["gold"] = resp["gold"], ["mult"] = 1 }) : new JArray();
					Add(d, "gems", -(int)resp["gems"]); Add(d, "gold", (int)resp["gold"]);
					break;
				default:
					if (!MoreCommand(p, cmd, a, resp)) Server.Log("command without its own handling: " + cmd);
					break;
			}
			return resp;
		}
	}
}
