// Stands in for the game's server: the shop it runs (special offers, the well's boxes, store items) and what each player's shop keeps of them.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServer
{
	public partial class World
	{
		/// <summary>The special offers the server runs: { offerId: seconds it runs from its activation, 0 for no end }; each is activated for a player
		/// at its first shop pull and stays active until bought or its time is up.</summary>
		public JObject SpecialOffers = new JObject();
		/// <summary>The boxes the server runs: { boxId: { items: { kind: { boxItemId: count } }, seconds: lifetime } }; a player's box starts full at its first shop pull.</summary>
		public JObject Boxes = new JObject();
		/// <summary>The store items the server offers: [ storeItemId ], each shown until bought.</summary>
		public JArray StoreItems = new JArray();

		/// <summary>v1/player/shop: the player's activated and still active offers, its boxes with their expiry, and the store items not yet bought.</summary>
		Reply Shop(PlayerRecord p)
		{
			JObject d = p.Data;
			var bought = d["purchasedOffers"].Select(x => (string)x).ToList();
			foreach (string id in SpecialOffers.Properties().Select(o => o.Name).Where(i => p.ActivatedOffers[i] == null && !bought.Contains(i)))
				p.ActivatedOffers[id] = Now;
			foreach (var box in Boxes.Properties().Where(b => p.GachaBoxes[b.Name] == null))
				p.GachaBoxes[box.Name] = new JObject { ["inProgress"] = true, ["items"] = box.Value["items"].DeepClone(), ["expires"] = Now + (long)box.Value["seconds"] };
			foreach (var box in p.GachaBoxes.Properties().Select(b => (JObject)b.Value).Where(b => b["expires"] != null))
				box["secondsRemaining"] = System.Math.Max(0L, (long)box["expires"] - Now);
			var live = p.GachaBoxes.Properties().Where(b => (long)(b.Value["secondsRemaining"] ?? 0) > 0).ToList();
			var store = StoreItems.Select(x => (string)x).Where(i => !bought.Contains(i)).ToList();
			return new Reply(new JObject
			{
				["serverTimeSeconds"] = Now, ["activeGachaBoxes"] = p.GachaBoxes.DeepClone(), ["active_gacha_boxes"] = new JArray(live.Select(b => b.Name)),
				["expiration"] = new JObject(live.Select(b => new JProperty(b.Name, b.Value["secondsRemaining"]))),
				["activatedSpecialOffers"] = p.ActivatedOffers.DeepClone(),
				["activeSpecialOffers"] = new JObject(p.ActivatedOffers.Properties().Where(o => !bought.Contains(o.Name) && Running(o)).Select(o => new JProperty(o.Name, 0))),
				["store"] = new JArray(store), ["timestamps"] = new JObject(store.Select(i => new JProperty(i, Now))),
				["premiumTimeEnd"] = d["premiumTimeEnd"], ["premiumTimeRemaining"] = d["premiumTimeRemaining"],
			});
		}

		/// <summary>An activated offer runs until its seconds from its activation are up (none given: no end).</summary>
		bool Running(JProperty activated)
		{
			long seconds = (long)(SpecialOffers[activated.Name] ?? 0);
			return seconds == 0 || (long)activated.Value + seconds > Now;
		}

		/// <summary>Today's daily login reward is collectable when none was claimed since midnight (UTC).</summary>
		static void DailyLoginToday(JObject d)
		{
			d["dailyLogin"]["canCollectReward"] = (long)d["dailyLogin"]["loginPreviousReward"] < new System.DateTimeOffset(System.DateTime.UtcNow.Date).ToUnixTimeSeconds();
		}

		/// <summary>A pull from the player's box: one fewer of each pulled item, of whatever kind it is.</summary>
		static void Pulled(PlayerRecord p, string box, JToken items)
		{
			foreach (string item in items ?? new JArray())
				foreach (var kind in ((p.GachaBoxes[box ?? ""] as JObject)?["items"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
					if (kind.Value[item] != null) kind.Value[item] = System.Math.Max(0, (int)kind.Value[item] - 1);
		}
	}
}
