/*
 * Tracks the player's gem subscription and two countdowns: one to the subscription's end and one
 * to the next collection. Initialise loads this state from a server-provided dictionary and
 * schedules a local reminder. OnBuySubscription updates the state after a purchase. DoCollect
 * sends a collect command, and its response credits the gems and clears Collect. Start registers
 * both countdowns with a RealtimeManager so they shrink over time, and either one reaching zero
 * removes the "subscription" notification.
 */
using System.Collections.Generic;

public class SubscriptionsManager : Singleton<SubscriptionsManager>
{
	public GemSubscriptionOffer Subscription { get; private set; }
	public bool Collect { get; private set; }
	public long SecondsToSubscriptionEnd { get; private set; }
	public long SecondsToNextCollection { get; private set; }

	public void Initialise(Dictionary<string, object> values)
	{
		// Every key is cast directly, so each must be present with the matching type; a null id
		// leaves Subscription null and skips the reminder.
		string id = (string)values["subscription"];
		Subscription = id == null ? null : Singleton<ConfigResourceManager>.Instance.GetResource<GemSubscriptionOffer>(id);
		Collect = (bool)values["collect"];
		SecondsToSubscriptionEnd = (long)values["secondsToSubscriptionEnd"];
		SecondsToNextCollection = (long)values["secondsToNextCollection"];

		if (Subscription != null)
		{
			// The reminder fires SecondsToNextCollection seconds after the local clock's now, so
			// 3600 schedules it one hour ahead.
			Singleton<NotificationManager>.Instance.AddLocalNotification(
				"subscription",
				string.Format("GEM_SUBSCRIPTION_COLLECTION_NOTIFICATION".Localise(), Subscription.quantity),
				System.DateTime.Now.AddSeconds(SecondsToNextCollection));
		}
	}

	public void OnBuySubscription(GemSubscriptionOffer offer)
	{
		// Only the end countdown is reset here; SecondsToNextCollection keeps whatever value it
		// had.
		Collect = true;
		Subscription = offer;
		SecondsToSubscriptionEnd = offer.durationInSeconds;
	}

	public void DoCollect()
	{
		Singleton<ConnectingUI>.Instance.Push();

		var command = new CommandManager.Command()
		{
			cmd = "collect_subscription",
		};

		var packet = new CommandManager.Packet();
		packet.commands.Add(command);

		// Reads the gem count from the first response entry's "resp" object, adds it to both Gems
		// and TotalGemsBought, then pops the ConnectingUI pushed before sending.
		packet.validate = (response) =>
			{
				APPDebug.Log(APPDebug.Category.Logic, "Server  response: " + response);
				Newtonsoft.Json.Linq.JArray jArray = response as Newtonsoft.Json.Linq.JArray;
				Newtonsoft.Json.Linq.JObject o = jArray[0]["resp"] as Newtonsoft.Json.Linq.JObject;
				int gems = (int)o["gems"];
				Singleton<Session>.Instance.Player.Gems += gems;
				Singleton<Session>.Instance.Player.TotalGemsBought += gems;
				Collect = false;

                Analytics.OnCollectSubscription(Subscription);
                Singleton<ConnectingUI>.Instance.Pop();

				Singleton<SubscriptionUI>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
				return true;
			};

		Singleton<CommandManager>.Instance.AddPacket(packet);
	}

	string InfoString()
	{
		// The seconds are cast to int before building the span, so 3700 formats as 01:01:40.
		System.TimeSpan timeLeft = new System.TimeSpan(0, 0, (int)SecondsToSubscriptionEnd);
		return string.Format("SHOP_SUBSCRIPTION_ENDS_IN".Localise(), timeLeft);
	}

	public bool CanRenew()
	{
		// Needs a non-null Subscription; renewal is offered only when a discounted offer exists
		// and fewer seconds remain than that offer's display threshold.
		var renew = Subscription.discountedOffer != null
			&& SecondsToSubscriptionEnd < Subscription.secondsLeftToDisplayDiscountedOffer;
		return renew;
	}

	public void ShowSubscriptionIfNeeded()
	{
		if (Singleton<FrontEnd>.Instance != null
			&& Subscription != null
			&& Collect)
		{
			Singleton<SubscriptionUI>.Instance.ShowCollectionUI();
		}
	}

	void Start()
	{
		var m = gameObject.AddComponent<RealtimeManager>();
		m.Add(DecrementSecondsToSubscriptionEnd);
		m.Add(DecrementSecondsToNextCollection);
	}

	void DecrementSecondsToSubscriptionEnd(int seconds)
	{
		SecondsToSubscriptionEnd -= seconds;
		if (SecondsToSubscriptionEnd <= 0)
		{
			Singleton<NotificationManager>.Instance.RemoveLocalNotification("subscription");
		}
	}

	void DecrementSecondsToNextCollection(int seconds)
	{
		SecondsToNextCollection -= seconds;
		if (SecondsToNextCollection <= 0)
		{
			Singleton<NotificationManager>.Instance.RemoveLocalNotification("subscription");
		}
	}
}
