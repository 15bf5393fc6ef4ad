// Stands in for the game's server: the packet commands beyond the boot's, each answered with the keys its validate reads, from the state in World.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class World
	{
		/// <summary>
		/// The prices and amounts that live in the client's game config, which this stand-in doesn't have; a test or the start fills it in.
		/// Shape: { command: number (any item) | { itemId: number | { key: number } } } — e.g. { "open_gacha_box": { "box1": 50 },
		/// "buy_shop_pack": { "pack1": { "gems": 10, "fragments": 200 } }, "unlock_ability": { "fireball": { "gold_cost": 100, "material_cost": 2 } } }.
		/// Where nothing is set, the cost the client sent in its args is echoed, else 0. Each handler names its item ids and keys below.
		/// </summary>
		public JObject Costs = new JObject();
		/// <summary>What the server's config would pick as a reward: { command: { itemId: { responseKey: value } } }, merged over the handler's defaults.</summary>
		public JObject Rewards = new JObject();
		/// <summary>The cards a reward container, box, pack or store item gives, which the server creates: { id: [ card configId, ... ] }.</summary>
		public JObject Contents = new JObject();
		/// <summary>The bounty ids the server offers (from its config); a player's available bounties start as these.</summary>
		public JArray BountyIds = new JArray();
		/// <summary>The guild war event the server runs, as v1/guildwars/get sends it (activeGuildWarEvent, secondsToEventEnd, currentWar,
		/// guilds, members, scores, rank, leaderboardEntries, ...); a test or the start fills it. Sent with every war answer.</summary>
		public JObject War = new JObject();
		/// <summary>The challenge the server runs today (a Challenge's config id; v1/player/challenges names it until midnight), or null.</summary>
		public string Challenge;
		/// <summary>The arena event the server runs today (a PitEvent's config id; v1/player/pit names it until midnight), or null.</summary>
		public string PitEvent;
		/// <summary>The daily rewards of a login month (the config's numDaysPerMonth less the SR card day): a new player's unclaimed days.</summary>
		public int DailyRewardDays = 29;

		static readonly string[] currencies = { "gold", "gems", "fragments" }; // Globals.ECurrency, sent as its number

		/// <summary>A number from Costs (see there) for the first of the ids found; an object entry is read at key; missing: sent, else 0.</summary>
		int Price(string cmd, string key, JToken sent, params string[] ids)
		{
			JToken t = Costs[cmd];
			if (t is JObject items) t = ids.Select(i => items[i ?? ""]).FirstOrDefault(x => x != null);
			if (t is JObject keys) t = keys[key];
			if (t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)) return (int)t;
			return sent != null && (sent.Type == JTokenType.Integer || sent.Type == JTokenType.Float) ? (int)sent : 0;
		}

		/// <summary>Sets the defaults into resp, then what Rewards holds for the command and the first of the ids found.</summary>
		void Pick(JObject resp, string cmd, JObject defaults, params string[] ids)
		{
			foreach (var d in defaults.Properties()) resp[d.Name] = d.Value;
			var items = Rewards[cmd] as JObject;
			var pick = items == null ? null : ids.Select(i => items[i ?? ""] as JObject).FirstOrDefault(x => x != null);
			if (pick != null) foreach (var v in pick.Properties()) resp[v.Name] = v.Value.DeepClone();
		}

		/// <summary>Creates the cards that Contents lists for the ids in the player's collection and returns their persistence (Card.CardPersistence).</summary>
		static JArray NewCards(JObject d, JObject contents, params string[] ids)
		{
			var added = new JArray();
			foreach (string configId in ids.Where(i => i != null && contents[i] is JArray).SelectMany(i => contents[i]).Select(c => (string)c))
			{
				var card = new JObject { ["configId"] = configId, ["level"] = 0, ["experience"] = 0, ["id"] = Guid.NewGuid().ToString(), ["evolutionLevel"] = 0, ["evolutionResults"] = new JObject(), ["addedTime"] = Now, ["isNew"] = true };
				((JArray)d["cards"]).Add(card);
				added.Add(card.DeepClone());
			}
			return added;
		}

		/// <summary>One of the items left in the player's box, each left one as likely; null when none is left.</summary>
		static string Draw(PlayerRecord p, string box)
		{
			var left = (((p.GachaBoxes[box ?? ""] as JObject)?["items"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
				.SelectMany(kind => ((JObject)kind.Value).Properties()).SelectMany(i => Enumerable.Repeat(i.Name, Math.Max(0, (int)i.Value))).ToList();
			return left.Count == 0 ? null : left[random.Next(left.Count)];
		}

		static readonly Random random = new Random();

		static void RemoveCards(JObject d, IEnumerable<string> ids)
		{
			var gone = new HashSet<string>(ids.Where(i => i != null));
			foreach (var c in d["cards"].Where(c => gone.Contains((string)c["id"])).ToList()) c.Remove();
		}

		static string Currency(JToken t) { return t == null ? "gems" : t.Type == JTokenType.Integer ? currencies[(int)t] : ((string)t).ToLowerInvariant(); }
		static JToken Hero(JObject d, JToken id) { return d["archetypes"].FirstOrDefault(x => (string)x["id"] == (string)id); }
		JObject GuildById(PlayerRecord p, JToken id) { JObject g; return Guilds.TryGetValue((string)id ?? p.GuildId ?? "", out g) ? g : null; }
		static JArray List(JObject o, string key) { return (JArray)(o[key] as JArray ?? (o[key] = new JArray())); }

		/// <summary>The player's bounties (v1/player/bounties), begun with the offered ids.</summary>
		JObject Bounties(PlayerRecord p)
		{
			return p.Bounties ?? (p.Bounties = new JObject { ["availableBounties"] = BountyIds.DeepClone(), ["activeBounties"] = new JArray(), ["bountyArchetypeCooldowns"] = new JArray(), ["bountyIdsWithBonusVideoWatched"] = new JArray() });
		}

		/// <summary>v1/guildwars/get and geteventdata: the keys and sign-up, with the guild's hero loan requests.</summary>
		JObject WarData(PlayerRecord p)
		{
			var g = GuildById(p, null);
			var data = (JObject)War.DeepClone();
			data["battleKeys"] = p.Data["battleKeys"]; data["signedUp"] = g != null && (bool)(g["signedUp"] ?? false);
			data["archetype_requests"] = g == null ? new JArray() : List(g, "archetypeRequests"); data["seconds_to_archetype_request"] = 0;
			// The player's filled loan, not yet used in a battle: the donor, holding only the lent hero.
			var loan = g == null ? null : List(g, "archetypeRequests").FirstOrDefault(r => (string)r["requesterId"] == p.Id && !string.IsNullOrEmpty((string)r["archetypeId"]) && !(bool)(r["used"] ?? false));
			PlayerRecord donor;
			if (loan != null && Players.TryGetValue((string)loan["donorId"] ?? "", out donor))
			{
				var lent = (JObject)donor.Data.DeepClone();
				lent["archetypes"] = new JArray(lent["archetypes"].Where(x => (string)x["id"] == (string)loan["archetypeId"]).ToList());
				data["donor"] = lent; data["donor_id"] = donor.Id;
			}
			if (data["currentWar"] is JObject war) // the warring guilds and their members as the server keeps them
			{
				var ids = war["participants"].Select(x => (string)x["guildId"]).Where(Guilds.ContainsKey).ToList();
				data["guilds"] = new JArray(ids.Select(i => Summary(Guilds[i])));
				data["members"] = new JObject(ids.Select(i => new JProperty(i, new JArray(Members(i).Select(m => Member(m))))));
				data["scores"] = data["scores"] ?? new JObject();
			}
			return data;
		}

		/// <summary>The war's rankings (v1/guildwars/get*range, getwinners): these keys, from War where it holds them.</summary>
		JObject FromWar(JObject defaults)
		{
			foreach (var d in defaults.Properties()) if (War[d.Name] != null) d.Value = War[d.Name].DeepClone();
			return defaults;
		}

		/// <summary>v1/guild/getguilds: by name (any case), language (none: any), the guild's minimum fame within the bounds, and, joinable only, not closed.</summary>
		static bool Found(JObject g, Request r)
		{
			int fame = (int)g["minFameLevel"];
			return ((string)g["name"] ?? "").IndexOf(r.Get("name") ?? "", StringComparison.OrdinalIgnoreCase) >= 0
				&& (string.IsNullOrEmpty(r.Get("language")) || (string)g["language"] == r.Get("language"))
				&& fame >= int.Parse(r.Get("minfamelevel") ?? "0") && fame <= int.Parse(r.Get("maxfamelevel") ?? int.MaxValue.ToString())
				&& ((r.Get("joinableonly") ?? "").ToLowerInvariant() != "true" || (string)g["accessType"] != "Closed");
		}

		/// <summary>guild_join: an open guild, or one that invited the player, of a fame the player has.</summary>
		static bool MayJoin(PlayerRecord p, JObject g)
		{
			return ((string)g["accessType"] == "Open" || p.Invites.Contains((string)g["id"])) && (int)(p.Data["fameLevel"] ?? 0) >= (int)g["minFameLevel"];
		}

		/// <summary>A member's rank (EGuildPosition): 0 the leader ... 3 a member.</summary>
		static int Rank(PlayerRecord o) { return Array.IndexOf(new[] { "Leader", "CoLeader", "Elder", "Member" }, (string)o.Data["guildPosition"] ?? "Member"); }

		/// <summary>A member's standing in the running war (War["scores"][guildId][playerId]), as battles moved it.</summary>
		JObject Standing(string guildId, string playerId, bool keep = false)
		{
			var scores = War["scores"] as JObject ?? new JObject();
			if (keep) War["scores"] = scores;
			var guild = scores[guildId ?? ""] as JObject ?? new JObject();
			if (keep) scores[guildId] = guild;
			var s = guild[playerId] as JObject ?? new JObject { ["playerId"] = playerId, ["score"] = 0, ["wins"] = 0, ["losses"] = 0 };
			if (keep) guild[playerId] = s;
			return s;
		}

		/// <summary>v1/guildwars/get(my)guildmembersrange: the guild's members ranked by their war score.</summary>
		JObject MemberStandings(PlayerRecord p, string guildId)
		{
			var ranks = Members(guildId).Select(m => new { m, s = Standing(guildId, m.Id) }).OrderByDescending(x => (int)x.s["score"]).Select((x, i) => new JObject
			{
				["id"] = x.m.Id, ["rank"] = i, ["name"] = x.m.Data["name"], ["fameLevel"] = x.m.Data["fameLevel"], ["position"] = x.m.Data["guildPosition"] ?? "Member",
				["score"] = x.s["score"], ["wins"] = x.s["wins"], ["losses"] = x.s["losses"],
			}).ToList();
			return new JObject { ["rankWithinGuild"] = ranks.FindIndex(e => (string)e["id"] == p.Id), ["ranks"] = new JArray(ranks) };
		}

		/// <summary>v1/guildwars/getrange: the warring guilds ranked by their war score, with their members' wins and losses.</summary>
		JObject GuildStandings(PlayerRecord p)
		{
			var sides = ((War["currentWar"] as JObject)?["participants"] ?? new JArray()).Where(x => Guilds.ContainsKey((string)x["guildId"]));
			var rows = sides.OrderByDescending(x => (int)x["score"]).Select((x, i) =>
			{
				var g = Guilds[(string)x["guildId"]];
				var members = ((War["scores"] as JObject)?[(string)g["id"]] as JObject)?.Properties().Select(m => m.Value).ToList() ?? new List<JToken>();
				return new JObject { ["id"] = g["id"], ["name"] = g["name"], ["rank"] = i, ["score"] = x["score"], ["wins"] = members.Sum(m => (int)m["wins"]),
					["losses"] = members.Sum(m => (int)m["losses"]), ["crest_bg"] = g["crestBG"], ["crest_icon"] = g["crestIcon"] };
			}).ToList();
			return new JObject { ["rank"] = rows.FindIndex(e => (string)e["id"] == p.GuildId), ["leaderboardEntries"] = new JArray(rows) };
		}

		/// <summary>The commands added after the boot's: true when cmd is one of them.</summary>
		bool MoreCommand(PlayerRecord p, string cmd, JObject a, JObject resp)
		{
			JObject d = p.Data, g;
			switch (cmd)
			{
				// Dungeons. Stamina cost: Costs["enter_dungeon_sequence"] by "dungeon:difficulty", dungeon, "sequence:difficulty" or sequence;
				// a served config patch of the sequence's cost of that difficulty (ConfigPatches) is charged instead
				// (leaving reports the same cost, as the client checks both against one rule, and spends nothing more).
				case "enter_dungeon_sequence":
				case "leave_dungeon_sequence":
					string seq = (string)a["dungeon_sequence"], dun = (string)a["dungeon"], diff = (string)a["difficulty"];
					string field = "/" + new[] { "staminaCost", "eliteStaminaCost", "epicStaminaCost" }[Math.Min(2, int.Parse(diff ?? "0"))];
					var patched = (ConfigPatches[seq ?? ""] as JArray)?.LastOrDefault(op => (string)op["op"] == "replace" && (string)op["path"] == field);
					resp["cost"] = patched != null ? (int)patched["value"] : Price("enter_dungeon_sequence", "cost", a["cost"], dun + ":" + diff, dun, seq + ":" + diff, seq);
					if (cmd == "enter_dungeon_sequence") d["stamina"] = Math.Max(0, (int)d["stamina"] - (int)resp["cost"]);
					resp["stamina"] = d["stamina"];
					resp["secondsToMoreStamina"] = d["secondsToMoreStamina"];
					break;
				case "raid_dungeon": // one raid key per raid, if the player has one
					resp["raidkeys"] = Math.Min(1, (int)d["raidKeys"]);
					Add(d, "raidKeys", -(int)resp["raidkeys"]);
					break;
				case "give_dungeon_key_reward": Add(d, "stamina", Price(cmd, "amount", null, (string)a["reward"])); break; // Costs: stamina given by reward id
				case "give_pit_key_reward": Add(p.Pit, "stamina", Price(cmd, "amount", null, (string)a["reward"])); break;
				case "give_milestone_rewards": // Grants: what each reward gives
					foreach (var w in a["wildcards"] ?? new JArray()) Add((JObject)d["wildcards"], (string)w, 1);
					Grant(d, (a["rewards"] ?? new JArray()).Children().ToArray());
					break;
				case "collect_mission_rewards": foreach (var m in d["missions"].Where(m => (string)m["configId"] == (string)a["mission"]).ToList()) m.Remove(); break;

				// Bounties. Rewards["complete_bounty"][bountyId] picks the containers; Costs["refresh_bounties"] is the gem price.
				case "begin_bounty":
					var begin = (JObject)a["begin_bounty_data"];
					List(Bounties(p), "availableBounties").Where(x => (string)x == (string)begin["bountyId"]).ToList().ForEach(x => x.Remove());
					List(Bounties(p), "activeBounties").Add(new JObject { ["bountyId"] = begin["bountyId"], ["startTime"] = Now, ["archetypeIds"] = begin["archetypeIds"], ["bonusLootPercentage"] = 0 });
					break;
				case "complete_bounty":
					List(Bounties(p), "activeBounties").Where(x => (string)x["bountyId"] == (string)a["bountyId"]).ToList().ForEach(x => x.Remove());
					Pick(resp, cmd, new JObject { ["guaranteedRewardContainerId"] = null, ["bonusRewardContainerId"] = null, ["isBonusRandom"] = false, ["bonusRandomRewardId"] = null }, (string)a["bountyId"]);
					resp["cardsGiven"] = NewCards(d, Contents, (string)resp["guaranteedRewardContainerId"], (string)resp["bonusRewardContainerId"]);
					Grant(d, resp["guaranteedRewardContainerId"], resp["bonusRewardContainerId"]); // Grants: what the containers give
					break;
				case "refresh_bounties":
					resp["gemsDeducted"] = Price(cmd, "cost", null, "");
					if (!(bool)(resp["success"] = (int)d["gems"] >= (int)resp["gemsDeducted"])) break;
					Add(d, "gems", -(int)resp["gemsDeducted"]);
					var active = List(Bounties(p), "activeBounties").Select(x => (string)x["bountyId"]).ToList();
					Bounties(p)["availableBounties"] = new JArray(BountyIds.Where(x => !active.Contains((string)x)));
					break;
				case "watch_incentivised_video": // a bounty's bonus video; the drop-rate video changes nothing kept here
					if (a["bountyId"] != null) AddOnce(List(Bounties(p), "bountyIdsWithBonusVideoWatched"), a["bountyId"]);
					break;

				// Cards, heroes and crafting. Costs: upgrade_card "cost" (gold) per fed card's configId or feeder id; craft_wildcard { gold, gems } by wildcard id;
				// sell_card { gems, fragments } per sold card's configId; unlock_ability/upgrade_ability { gold_cost, material_cost, material }
				// by "ability:level" or ability; train_archetype gold by "archetype:level" or archetype.
				case "upgrade_card":
					var upgraded = (JObject)a["card"];
					resp["cost"] = (a["input_cards"] ?? new JArray()).Select(c => (string)c["configId"]).Concat((a["feeder_cards"] ?? new JArray()).Select(f => (string)f)).Sum(i => Price(cmd, "cost", null, i));
					Add(d, "gold", -(int)resp["cost"]);
					RemoveCards(d, (a["input_cards"] ?? new JArray()).Select(c => (string)c["id"]));
					foreach (var f in a["feeder_cards"] ?? new JArray()) Add((JObject)d["feederCards"], (string)f, -1);
					var stored = d["cards"].FirstOrDefault(c => (string)c["id"] == (string)upgraded["id"]);
					if (stored != null) stored.Replace(upgraded); // the client sends the card as its preview left it
					break;
				case "merge_legendary_card": // the legendary takes the evolution one below the super rare's, from level 0
					var legendary = d["cards"].FirstOrDefault(c => (string)c["id"] == (string)a["legendary_id"]);
					var sr = d["cards"].FirstOrDefault(c => (string)c["id"] == (string)a["sr_id"]);
					resp["success"] = legendary != null && sr != null;
					if (!(bool)resp["success"]) break;
					legendary["evolutionLevel"] = Math.Max((int)legendary["evolutionLevel"], (int)sr["evolutionLevel"] - 1);
					legendary["level"] = legendary["experience"] = 0;
					RemoveCards(d, new[] { (string)a["sr_id"] });
					break;
				case "craft_wildcard":
					RemoveCards(d, (a["used_cards"] ?? new JArray()).Select(c => (string)c["id"]));
					foreach (var w in a["used_wc"] ?? new JArray()) Add((JObject)d["wildcards"], (string)w, -1);
					Add((JObject)d["wildcards"], (string)a["wildcard_id"], 1);
					foreach (string c in currencies) Add(d, c, -Price(cmd, c, null, (string)a["wildcard_id"]));
					break;
				case "sell_card":
					var sold = (a["cards"] ?? new JArray()).ToList();
					RemoveCards(d, sold.Select(c => (string)c["id"]));
					resp["gems"] = sold.Sum(c => Price(cmd, "gems", null, (string)c["configId"]));
					resp["fragments"] = sold.Sum(c => Price(cmd, "fragments", null, (string)c["configId"]));
					resp["added_cards"] = new JArray();
					Add(d, "gold", (int)(a["gold"] ?? 0));
					Add(d, "gems", (int)resp["gems"]);
					Add(d, "fragments", (int)resp["fragments"]);
					break;
				case "unlock_ability":
				case "upgrade_ability":
					var hero = Hero(d, a["archetype"]);
					var levels = hero == null ? new JObject() : (JObject)(hero["abilityLevels"] as JObject ?? (hero["abilityLevels"] = new JObject()));
					string ability = (string)a["ability"], level = (string)levels[ability ?? ""] ?? "-1";
					resp["gold_cost"] = Price(cmd, "gold_cost", null, ability + ":" + level, ability);
					resp["material_cost"] = Price(cmd, "material_cost", null, ability + ":" + level, ability);
					var material = ((Costs[cmd] as JObject)?[ability ?? ""] as JObject)?["material"];
					Add(d, "gold", -(int)resp["gold_cost"]);
					if (material != null) Add((JObject)d["craftingMaterials"], (string)material, -(int)resp["material_cost"]);
					if (hero != null) levels[ability] = cmd == "unlock_ability" ? 0 : int.Parse(level) + 1;
					break;

				// Shop. Costs: open_gacha_box gems by box id; buy_shop_pack { gems, fragments } (or one number) by pack id; gem_purchase gems by
				// purchase id or store item id; buy_premium_time { cost, currency (name, default gems), seconds } by item id; Contents give the cards.
				case "open_gacha_box": // refused (no price, nothing drawn) without the gems; draws one of the box's items left, by chance (Contents give its cards)
					resp["gems"] = Price(cmd, "gems", a["cost"], (string)a["box"]);
					string drawn = (int)resp["gems"] <= (int)d["gems"] ? Draw(p, (string)a["box"]) : null;
					if (drawn == null) resp["gems"] = 0;
					Add(d, "gems", -(int)resp["gems"]);
					resp["added_cards"] = NewCards(d, Contents, drawn);
					resp["items"] = drawn == null ? new JArray() : new JArray(drawn);
					Pulled(p, (string)a["box"], resp["items"]);
					resp["activeGachaBoxes"] = p.GachaBoxes.DeepClone();
					break;
				case "buy_shop_pack":
					string currency = Currency(a["currency"]);
					resp["cost"] = Price(cmd, currency, a["cost"], (string)a["pack"]);
					Add(d, currency, -(int)resp["cost"]);
					Pick(resp, cmd, new JObject { ["extra_rewards"] = new JObject() }, (string)a["pack"]);
					resp["premiumTimeEnd"] = d["premiumTimeEnd"]; resp["premiumTimeRemaining"] = d["premiumTimeRemaining"];
					break;
				case "gem_purchase":
					resp["gems"] = Price(cmd, "gems", a["cost"], (string)a["purchase_id"], (string)a["store_item_id"]);
					Add(d, "gems", -(int)resp["gems"]);
					resp["added_cards"] = NewCards(d, Contents, (string)a["store_item_id"]);
					break;
				case "buy_premium_time":
					string item = (string)a["premiumTimeItem"];
					resp["cost"] = Price(cmd, "cost", a["cost"], item);
					var paidIn = ((Costs[cmd] as JObject)?[item ?? ""] as JObject)?["currency"];
					Add(d, paidIn == null ? "gems" : ((string)paidIn).ToLowerInvariant(), -(int)resp["cost"]);
					d["premiumTimeEnd"] = Math.Max(Now, (long)d["premiumTimeEnd"]) + Price(cmd, "seconds", null, item);
					d["premiumTimeRemaining"] = (long)d["premiumTimeEnd"] - Now;
					resp["premiumTimeEnd"] = d["premiumTimeEnd"]; resp["premiumTimeRemaining"] = d["premiumTimeRemaining"];
					break;
				case "buy_iap_offer": // Contents give the offer's cards
					AddOnce(d["purchasedOffers"], a["offer"]);
					NewCards(d, Contents, (string)a["offer"]);
					break;
				case "buy_subscription_offer": // GemOffers[offer] is the gems of each collection; Costs["buy_subscription_offer"] its "seconds" and "interval" by offer id
					AddOnce(d["purchasedOffers"], a["offer"]);
					p.Subscription = (string)a["offer"];
					p.SubscriptionCollect = true;
					p.SubscriptionEnd = Now + Price(cmd, "seconds", null, p.Subscription);
					break;
				case "collect_subscription":
					resp["gems"] = p.SubscriptionCollect && p.Subscription != null ? (int)(GemOffers[p.Subscription] ?? 0) : 0;
					Add(d, "gems", (int)resp["gems"]);
					if (p.SubscriptionCollect) p.SubscriptionNextCollection = Now + Price("buy_subscription_offer", "interval", null, p.Subscription);
					p.SubscriptionCollect = false;
					break;
				case "admin_reset_gacha": p.GachaBoxes = new JObject(); break;

				// Daily login. Rewards["claim_daily_reward"][day] picks { reward_container_id, is_gems_reward, is_wildcard_reward }, which gives its Gives;
				// Rewards["claim_srcard"][month] picks { card_id }.
				case "claim_daily_reward":
					var login = (JObject)d["dailyLogin"];
					int day = (int)login["currentDay"];
					Pick(resp, cmd, new JObject { ["reward_container_id"] = null, ["is_gems_reward"] = false, ["is_wildcard_reward"] = false }, day.ToString());
					resp["added_cards"] = NewCards(d, Contents, (string)resp["reward_container_id"]);
					Grant(d, resp["reward_container_id"]);
					var days = List(login, "dailyRewards");
					while (days.Count <= day) days.Add(false);
					days[day] = true;
					List(login, "claimedDailyRewards").Add(resp["reward_container_id"]);
					login["currentDay"] = day + 1;
					login["loginPreviousReward"] = Now;
					login["canCollectReward"] = false;
					login["secondsToNextDailyBonus"] = (long)SecondsToMidnight;
					resp["seconds_to_next_daily_bonus"] = (long)SecondsToMidnight;
					break;
				case "claim_srcard":
					var month = (int)d["dailyLogin"]["currentMonth"];
					Pick(resp, cmd, new JObject { ["card_id"] = null }, month.ToString());
					resp["added_cards"] = new JArray();
					if (resp["card_id"].Type != JTokenType.Null) resp["added_cards"] = NewCards(d, new JObject { ["sr"] = new JArray(resp["card_id"]) }, "sr");
					List((JObject)d["dailyLogin"], "claimedSRCards").Add(month);
					d["dailyLogin"]["canCollectReward"] = false;
					resp["seconds_to_next_daily_bonus"] = (long)SecondsToMidnight;
					break;

				// Arena and gauntlet. Costs: pit_buy_attempt gems by the number of refills bought before; catacombs_buy_attempt gems by level.
				case "pit_enter": // the player takes part in the running event
					p.Pit["stamina"] = Math.Max(0, (int)p.Pit["stamina"] - 1);
					p.Pit["playerEvent"] = p.Pit["currentEvent"];
					break;
				case "pit_buy_attempt":
					Add(d, "gems", -Price(cmd, "cost", null, (string)p.Pit["purchasedStamina"]));
					p.Pit["stamina"] = Math.Max((int)p.Pit["stamina"], 5); // the full count NewPlayer starts with
					Add(p.Pit, "purchasedStamina", 1);
					break;
				case "pit_quit":
					Add(p.Pit, "totalPitBattles", 1);
					p.Pit["winStreak"] = 0;
					break;
				case "pit_reset": p.Pit["playerEvent"] = null; break;
				case "catacombs_buy_attempt":
					Add(d, "gems", -Price(cmd, "cost", null, (string)a["level"]));
					Add(p.Catacombs, "attemptsLeft", 1);
					break;
				case "admin_populate_pit": // the Local server's debug fill: three opponents copied from this player's heroes and cards
					for (int i = 1; i <= 3; i++)
					{
						var bot = new PlayerRecord { Id = NewId(), Data = (JObject)d.DeepClone(), Pit = (JObject)p.Pit.DeepClone(), Catacombs = (JObject)p.Catacombs?.DeepClone() };
						bot.Data["id"] = bot.Id; bot.Data["name"] = "Bot " + i; bot.Data["guildId"] = null; bot.Pit["score"] = 10 * i;
						Players[bot.Id] = bot;
					}
					break;

				// Guilds.
				case "guild_invite_decline": p.Invites.Remove((string)a["guildId"]); break;
				case "guild_invite":
					PlayerRecord invited = null;
					resp["success"] = Players.TryGetValue((string)a["invitedPlayer"] ?? "", out invited) && GuildById(p, a["guildId"]) != null;
					if ((bool)resp["success"] && !invited.Invites.Contains((string)a["guildId"])) invited.Invites.Add((string)a["guildId"]);
					break;
				case "guild_request_join":
					resp["success"] = (g = GuildById(p, a["guildId"])) != null && (string)g["accessType"] != "Closed";
					if (!(bool)resp["success"]) break;
					List(g, "joinRequests").Add(new JObject { ["playerId"] = p.Id, ["playerName"] = d["name"], ["chatTimeStamp"] = a["chat_timestamp"] });
					if (!p.JoinRequests.Contains((string)g["id"])) p.JoinRequests.Add((string)g["id"]);
					break;
				case "guild_accept_join_request":
				case "guild_deny_join_request":
					PlayerRecord asker = null;
					resp["success"] = (g = GuildById(p, a["guildId"])) != null && Players.TryGetValue((string)a["requesting_player_id"] ?? "", out asker);
					if (!(bool)resp["success"]) break;
					List(g, "joinRequests").Where(r => (string)r["playerId"] == asker.Id).ToList().ForEach(r => r.Remove());
					asker.JoinRequests.Remove((string)g["id"]);
					if (cmd == "guild_accept_join_request" && asker.GuildId == null) { asker.GuildId = (string)g["id"]; asker.Data["guildId"] = asker.GuildId; asker.Data["guildPosition"] = "Member"; }
					break;
				case "guild_message_all": // Costs: the seconds between two messages to all
					resp["success"] = (g = GuildById(p, a["guildId"])) != null && p.NextMessageAll <= Now;
					if (!(bool)resp["success"]) break;
					List(g, "messages").Add(new JObject { ["timeStamp"] = Now, ["content"] = a["message"], ["id"] = NewId(), ["playerId"] = p.Id });
					p.NextMessageAll = Now + Price(cmd, "seconds", null);
					break;
				case "guild_edit":
					if ((g = GuildById(p, a["guildId"])) == null) break;
					foreach (var pair in new[] { ("crest_bg", "crestBG"), ("crest_bg_color", "crestBGColor"), ("crest_icon", "crestIcon"), ("min_fame_level", "minFameLevel"), ("access_type", "accessType"), ("motto", "motto"), ("language", "language") })
						if (a[pair.Item1] != null) g[pair.Item2] = a[pair.Item1];
					break;
				case "guild_kick":
				case "guild_change_member_position":
					PlayerRecord target = null;
					resp["success"] = Players.TryGetValue((string)(a["kicked_id"] ?? a["target_player_id"]) ?? "", out target) && target.GuildId != null && target.GuildId == (string)a["guildId"]
						&& p.GuildId == target.GuildId && Rank(p) <= 1 && Rank(p) < Rank(target); // a leader or co-leader, over a lower rank
					if (!(bool)resp["success"]) break;
					if (cmd == "guild_change_member_position") { target.Data["guildPosition"] = a["position"]; break; }
					target.GuildId = null; target.Data["guildId"] = null; target.Data["guildPosition"] = null; target.KickedBy = (string)d["name"];
					break;
				case "guild_donate_booster_card":
					var request = (GuildById(p, a["guildId"])?["boosterCardRequests"] as JArray)?.FirstOrDefault(r => (string)r["id"] == (string)a["request_id"]);
					resp["success"] = request != null && Today(p).Donations < Price(cmd, "donations", null, "donations"); // the boosters a member gives a day
					if (!(bool)resp["success"]) break;
					List((JObject)request, "donations").Add(new JObject { ["boosterId"] = a["booster_id"], ["playerId"] = p.Id, ["collected"] = false });
					Add((JObject)d["feederCards"], (string)a["booster_id"], -1);
					Today(p).Donations++;
					p.GiftPoints += Price(cmd, "points", null, (string)a["booster_id"]); // Costs: { boosterId: gift points, "donations": boosters a day }
					break;
				case "guild_collect_bonus_gift": // Costs: the gift points a box needs; Grants: what its rewards give
					if (!(bool)(resp["success"] = Today(p).GiftPoints >= Price(cmd, "points", null) * (p.GiftCollections + 1))) break;
					p.GiftCollections++;
					Grant(d, (a["rewards"] ?? new JArray()).Children().ToArray());
					break;
				case "guild_collect_booster_card_donation": // the donations to this player's requests become its boosters
					foreach (var r in (GuildById(p, a["guildId"])?["boosterCardRequests"] as JArray ?? new JArray()).Where(x => (string)x["playerId"] == p.Id))
						foreach (var given in r["donations"] ?? new JArray())
							if (!(bool)given["collected"]) { given["collected"] = true; Add((JObject)d["feederCards"], (string)given["boosterId"], 1); }
					break;

				// Guild wars. Costs: purchase_battle_keys gems per key; guild_war_battle_end "score" by "win" or "lose".
				case "purchase_battle_keys":
					int count = (int)(a["count"] ?? 1);
					resp["cost"] = Price(cmd, "cost", null, "") * count;
					Add(d, "gems", -(int)resp["cost"]);
					Add(d, "battleKeys", count);
					Add(d, "battleKeysPurchasedDuringCurrentWar", count);
					break;
				case "guild_war_event_sign_up":
					resp["success"] = (g = GuildById(p, a["guildId"])) != null;
					if (g != null) g["signedUp"] = true;
					break;
				case "guild_war_battle_end":
				case "guid_war_battle_quit": // sic: the client's spelling
					var loan = (GuildById(p, null)?["archetypeRequests"] as JArray)?.FirstOrDefault(r => (string)r["requesterId"] == p.Id && (string)r["archetypeId"] == (string)a["donated_archetype"]);
					if (loan != null) loan["used"] = true;
					if (cmd == "guid_war_battle_quit") break;
					d["battleKeys"] = Math.Max(0, (int)d["battleKeys"] - 1);
					bool won = (bool)(a["win"] ?? false);
					resp["score"] = Price(cmd, "score", null, won ? "win" : "lose");
					var side = (War["currentWar"] as JObject)?["participants"]?.FirstOrDefault(x => (string)x["guildId"] == p.GuildId);
					if (side != null) // the battle moves its guild's and player's standing in the running war
					{
						side["score"] = (int)side["score"] + (int)resp["score"];
						var standing = Standing(p.GuildId, p.Id, true);
						standing["score"] = (int)standing["score"] + (int)resp["score"];
						Add(standing, won ? "wins" : "losses", 1);
					}
					resp["battleKeys"] = d["battleKeys"];
					resp["guildPointsBalance"] = d["guildPointsBalance"];
					if (a["bragId"] != null) resp["totalAwarded"] = d["battleKeysAwarded"] ?? 0;
					break;
				case "guild_war_request_archetype":
					resp["success"] = (g = GuildById(p, null)) != null;
					if (g == null) break;
					resp["request"] = new JObject { ["timeStamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["requesterId"] = p.Id, ["guildId"] = g["id"], ["donorId"] = null, ["archetypeId"] = null, ["used"] = false };
					List(g, "archetypeRequests").Add(resp["request"].DeepClone());
					break;
				case "guild_war_donate_archetype":
					var ask = (GuildById(p, null)?["archetypeRequests"] as JArray)?.FirstOrDefault(r => (string)r["requesterId"] == (string)a["requester"] && string.IsNullOrEmpty((string)r["donorId"]));
					resp["success"] = ask != null;
					if (ask == null) break;
					ask["donorId"] = p.Id; ask["archetypeId"] = a["archetype"];
					resp["request_timestamp"] = ask["timeStamp"];
					break;
				case "guild_war_event_spin_wheel":
					// The player's spins left (War's playerScore): one fewer a spin; none left, no spin.
					var spins = War["playerScore"] as JObject;
					if (spins != null && !(bool)(resp["success"] = (int)spins["numSpinsRemaining"] > 0)) break;
					if (spins != null) spins["numSpinsRemaining"] = (int)spins["numSpinsRemaining"] - 1;
					var prizes = Rewards[cmd]?[""]?["prizes"] as JArray ?? new JArray(); // Rewards["guild_war_event_spin_wheel"][""] { prizes: [reward container ids] }: one drawn by chance
					resp["reward_container_id"] = prizes.Count == 0 ? null : prizes[random.Next(prizes.Count)];
					resp["added_cards"] = NewCards(d, Contents, (string)resp["reward_container_id"]);
					Grant(d, resp["reward_container_id"]);
					break;
				case "kill_enemy": Grant(d, (a["rewards"] ?? new JArray()).Children().ToArray()); break; // Grants: what the monster's loot gives
				case "report_cheat":             // kept in Commands only
					break;
				default: return false;
			}
			return true;
		}
	}
}
