// Stands in for the game's server: the quest, daily quest, mission and tutorial tables of its config, and how it hands them to a player.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class World
	{
		/// <summary>The daily quest pools of the server's config and how many of each a day: { "easy": [questId, ...], "hard": [...],
		/// "easyPerDay": n, "hardPerDay": n }; a day's set is taken in turn from each pool, starting one further each day.</summary>
		public JObject DailyQuests = new JObject { ["easy"] = new JArray(), ["hard"] = new JArray(), ["easyPerDay"] = 0, ["hardPerDay"] = 0 };
		/// <summary>The missions of the server's config (mission config ids), handed out in this order, at most MissionsPerPlayer at a time,
		/// a collected one not again that day.</summary>
		public JArray MissionIds = new JArray();
		public int MissionsPerPlayer;

		/// <summary>What the config's rewards give, by the id a command names (a reward, quest, mission or reward container):
		/// { id: { "gold": n, "gems": n, "fame": n } }; the command adds it to the player's record.</summary>
		public JObject Grants = new JObject();
		/// <summary>The fame each fame level needs to reach the next, from level 0 (the client's fame levels, up to its cap).</summary>
		public JArray FameLevels = new JArray();

		/// <summary>Adds what Grants holds for each id to the player, fame raising the fame level as the client's does.</summary>
		void Grant(JObject d, params JToken[] ids)
		{
			foreach (var g in ids.Where(i => i != null && i.Type == JTokenType.String).Select(i => Grants[(string)i] as JObject).Where(g => g != null))
				foreach (var amount in g.Properties()) Add(d, amount.Name, (int)amount.Value);
			for (int level; (level = (int)d["fameLevel"]) < FameLevels.Count && (int)d["fame"] >= (int)FameLevels[level]; d["fameLevel"] = level + 1)
				d["fame"] = (int)d["fame"] - (int)FameLevels[level];
		}

		static JArray TodaysPick(JArray pool, int count)
		{
			return new JArray(Enumerable.Range(0, Math.Min(count, pool.Count)).Select(i => pool[(int)((Day + i) % pool.Count)].DeepClone()));
		}

		/// <summary>daily_quests_start: today's set from the pools, kept with the day it was picked (v1/player/get sends it back).</summary>
		void StartDailyQuests(JObject d, JObject resp)
		{
			d["todayEasyQuests"] = TodaysPick((JArray)DailyQuests["easy"], (int)DailyQuests["easyPerDay"]);
			d["todayHardQuests"] = TodaysPick((JArray)DailyQuests["hard"], (int)DailyQuests["hardPerDay"]);
			d["dailyQuestsDay"] = Day;
			foreach (var q in d["todayEasyQuests"]) Quest(d, (string)q);
			resp["todayEasyQuests"] = d["todayEasyQuests"].DeepClone();
			resp["todayHardQuests"] = d["todayHardQuests"].DeepClone();
			resp["secondsToNextDailyQuests"] = SecondsToMidnight;
		}

		/// <summary>v1/player/get: the countdown to the next daily set (none left once the day of the kept set is over).</summary>
		JObject PlayerData(JObject d)
		{
			d["secondsToNextDailyQuests"] = d["dailyQuestsDay"] != null && (long)d["dailyQuestsDay"] == Day ? SecondsToMidnight : 0;
			return d;
		}

		/// <summary>v1/player/missions: the player's missions, topped up from MissionIds (leaving out those it has or collected today).</summary>
		Reply Missions(JObject d)
		{
			if (d["missionsDay"] == null || (long)d["missionsDay"] != Day) { d["missionsDay"] = Day; d["collectedMissions"] = new JArray(); }
			var missions = (JArray)d["missions"];
			foreach (var id in MissionIds.Where(i => !missions.Any(m => (string)m["configId"] == (string)i) && !d["collectedMissions"].Any(c => (string)c == (string)i)).ToList())
				if (missions.Count < MissionsPerPlayer) missions.Add(new JObject { ["configId"] = id, ["progress"] = 0 });
			return new Reply(new JObject { ["missions"] = missions, ["secondsToMoreMissions"] = SecondsToMidnight });
		}
	}
}
