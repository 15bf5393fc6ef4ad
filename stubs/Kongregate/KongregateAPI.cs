// Stand-in for the Kongregate SDK (KongregateAPI, its Analytics, Services, Mobile and Stats, and the Kongregate event
// names): the player is a guest who is not signed in; analytics events and stats are kept in lists, no resources exist.
// Its events go to the listener object by SendMessage on the frames after they happen, as the native side would send them.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public static class Kongregate
{
	public const string API_READY = "KONGREGATE_EVENT_READY";
	public const string USER_CHANGED = "KONGREGATE_EVENT_USER_CHANGED";
	public const string GAME_AUTH_TOKEN_CHANGED = "KONGREGATE_EVENT_GAME_AUTH_CHANGED";
	public const string OPENING_KONGREGATE = "KONGREGATE_EVENT_OPENING";
	public const string CLOSED_KONGREGATE = "KONGREGATE_EVENT_CLOSED";
	public const string USER_INVENTORY = "KONGREGATE_EVENT_USER_INVENTORY";
	public const string SERVICE_UNAVAILABLE = "KONGREGATE_EVENT_SERVICE_UNAVAILABLE";
	public const string RECEIPT_VERIFICATION_COMPLETED = "KONGREGATE_EVENT_RECEIPT_VERIFICATION_COMPLETE";
	public const string SWRVE_RESOURCES_UPDATED = "KONGREGATE_EVENT_SWRVE_RESOURCES_UPDATED";
}

public class KongregateAPI
{
	public static class Settings
	{
		public static bool WebEnabled;
		public static bool ButtonCalcScreenCoordinates;
		public static bool Debug;
		public static long SwrveAppId;
		public static string SwrveApiKey;
		public static Dictionary<string, object> SwrveConfig;
		public static string AdjustEnvironment;
		public static string AdjustAppToken;
		public static Dictionary<string, object> AdjustEventTokenMap;
	}

	static KongregateAPI api;

	public long GameId { get; private set; }
	public string ApiKey { get; private set; }
	public bool Paused { get; private set; }

	public KongregateAnalytics Analytics { get; private set; }
	public KongregateServices Services { get; private set; }
	public KongregateMobile Mobile { get; private set; }
	public KongregateStats Stats { get; private set; }

	readonly Queue<string> pending = new Queue<string>();
	string listenerObject;
	string listenerMethod;
	KongregateEventPump pump;

	KongregateAPI(long gameId, string apiKey)
	{
		GameId = gameId;
		ApiKey = apiKey;
		Analytics = new KongregateAnalytics();
		Services = new KongregateServices();
		Mobile = new KongregateMobile(this);
		Stats = new KongregateStats();
		// Once started the API is ready, finds a guest and has its (empty) analytics resources.
		Raise(Kongregate.API_READY);
		Raise(Kongregate.USER_CHANGED);
		Raise(Kongregate.SWRVE_RESOURCES_UPDATED);
	}

	/// <summary>Starts the API once per run (an engine reset, a new run, drops its event pump); later calls return the same one.</summary>
	public static KongregateAPI Initialize(long gameId, string apiKey)
	{
		if (api == null || api.pump == null)
			api = new KongregateAPI(gameId, apiKey);
		return api;
	}

	/// <summary>Null until Initialize.</summary>
	public static KongregateAPI GetAPI() { return api; }

	/// <summary>Events go to the method of the GameObject of that name.</summary>
	public void SetEventListener(string gameObjectName, string methodName)
	{
		listenerObject = gameObjectName;
		listenerMethod = methodName;
	}

	public void OnPause() { Paused = true; }
	public void OnResume() { Paused = false; }
	public void MessageReceived(string eventName) { }

	internal void Raise(string eventName)
	{
		pending.Enqueue(eventName);
		if (pump == null)
		{
			var go = new GameObject("KongregateAPI events");
			UnityEngine.Object.DontDestroyOnLoad(go);
			pump = go.AddComponent<KongregateEventPump>();
			pump.api = this;
		}
	}

	/// <summary>Sends the events raised so far; events with nobody listening are dropped.</summary>
	internal void Deliver()
	{
		while (pending.Count > 0)
		{
			string eventName = pending.Dequeue();
			GameObject listener = listenerObject != null ? GameObject.Find(listenerObject) : null;
			if (listener != null)
				listener.SendMessage(listenerMethod, eventName, SendMessageOptions.DontRequireReceiver);
		}
	}
}

/// <summary>Delivers the API's events from the frame loop.</summary>
public class KongregateEventPump : MonoBehaviour
{
	internal KongregateAPI api;

	void Update()
	{
		if (api != null)
			api.Deliver();
	}
}

public class KongregateAnalytics
{
	public class Event
	{
		public string Name;
		public Dictionary<string, object> Properties;
	}

	/// <summary>Every event added, with the common properties of the moment merged in.</summary>
	public readonly List<Event> Events = new List<Event>();

	readonly Dictionary<string, object> autoProperties = new Dictionary<string, object>();
	Func<Dictionary<string, object>> commonProps;

	public void SetCommonPropsCallback(Func<Dictionary<string, object>> callback)
	{
		commonProps = callback;
	}

	public void AddEvent(string name, Dictionary<string, object> properties)
	{
		var merged = new Dictionary<string, object>();
		if (commonProps != null)
		{
			Dictionary<string, object> common = commonProps();
			if (common != null)
				foreach (KeyValuePair<string, object> p in common)
					merged[p.Key] = p.Value;
		}
		if (properties != null)
			foreach (KeyValuePair<string, object> p in properties)
				merged[p.Key] = p.Value;
		Events.Add(new Event { Name = name, Properties = merged });
	}

	public void StartPurchase(string productId, int quantity, Dictionary<string, object> properties)
	{
		var p = new Dictionary<string, object>(properties ?? new Dictionary<string, object>());
		p["product_id"] = productId;
		p["quantity"] = quantity;
		AddEvent("start_purchase", p);
	}

	public void FinishPurchase(string resultCode, string data, Dictionary<string, object> properties)
	{
		FinishPurchase(resultCode, data, properties, null);
	}

	public void FinishPurchase(string resultCode, string data, Dictionary<string, object> properties, string signature)
	{
		var p = new Dictionary<string, object>(properties ?? new Dictionary<string, object>());
		p["result"] = resultCode;
		p["data"] = data;
		p["signature"] = signature;
		AddEvent("finish_purchase", p);
	}

	public string GetAutoPropertiesJSON() { return JsonConvert.SerializeObject(autoProperties); }

	/// <summary>Null for a property the API has not set (it sets none).</summary>
	public string GetAutoStringProperty(string name)
	{
		object value;
		return autoProperties.TryGetValue(name, out value) ? value as string : null;
	}

	/// <summary>The analytics resources, as a JSON array of names: there are none.</summary>
	public string GetResourceNames() { return "[]"; }

	public string GetResourceAsString(string resource, string attribute, string defaultValue) { return defaultValue; }
}

public class KongregateServices
{
	public bool IsGuest() { return true; }
	public long GetUserId() { return 0; }
	public string GetGameAuthToken() { return string.Empty; }
}

public class KongregateMobile
{
	readonly KongregateAPI api;

	internal KongregateMobile(KongregateAPI api) { this.api = api; }

	public bool NativeRendering { get; private set; }

	public void ButtonSetNativeRendering(bool enabled) { NativeRendering = enabled; }

	/// <summary>The window opens and closes again with the player still a guest.</summary>
	public void OpenKongregateWindow()
	{
		api.Raise(Kongregate.OPENING_KONGREGATE);
		api.Raise(Kongregate.CLOSED_KONGREGATE);
	}
}

public class KongregateStats
{
	/// <summary>Every stat submitted, in order.</summary>
	public readonly List<KeyValuePair<string, long>> Submitted = new List<KeyValuePair<string, long>>();

	public void Submit(string statName, long value)
	{
		Submitted.Add(new KeyValuePair<string, long>(statName, value));
	}
}
