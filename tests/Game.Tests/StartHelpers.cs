using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>The tests' one way through the start: the server stand-in, a boot of a new device through Example.Setup and
/// Example.Run to the front end, frames run until a condition holds, and what the server was sent.</summary>
public static class StartHelpers
{
	/// <summary>A PlayerPrefs file of its own for one test of that class.</summary>
	public static string NewPrefs(string owner)
	{
		return Path.Combine(Path.GetTempPath(), owner + "-" + Guid.NewGuid().ToString("N") + ".json");
	}

	/// <summary>Starts the server stand-in, waiting while another run on this machine holds its port.</summary>
	public static void StartServer()
	{
		for (int i = 0; ; i++)
			try { Server.Start(); return; }
			catch (System.Net.HttpListenerException) when (i < 120) { Server.Stop(); System.Threading.Thread.Sleep(500); }
	}

	/// <summary>A fresh engine and the first scene, not yet run.</summary>
	public static void Setup(string prefs)
	{
		Engine.Reset();
		Example.Setup(prefs);
	}

	/// <summary>Runs the boot until GameFlow is in FrontEnd, then lets the front end settle (its first pulls and popups).</summary>
	public static void ToFrontEnd()
	{
		Until(() => Example.Log.Contains("GameFlow: FrontEnd"));
		var clock = Stopwatch.StartNew();
		int frames = 0;
		Example.Run(0, () => ++frames > 45 && clock.Elapsed.TotalSeconds > 1);
	}

	/// <summary>Boots a new device to the front end: the server, the first scene, configure() on its managers, the boot.</summary>
	public static void Boot(string prefs, Action configure = null)
	{
		StartServer();
		Setup(prefs);
		if (configure != null) configure();
		ToFrontEnd();
	}

	/// <summary>Ends a test's run: the engine, the server and the PlayerPrefs file.</summary>
	public static void Stop(string prefs)
	{
		Engine.Reset();
		Server.Stop();
		File.Delete(prefs);
	}

	/// <summary>Boots (configure() first, as in Boot), runs the job, and stops.</summary>
	public static void Play(string owner, Action job, Action configure = null)
	{
		string prefs = NewPrefs(owner);
		try
		{
			Boot(prefs, configure);
			job();
		}
		finally
		{
			Stop(prefs);
		}
	}

	/// <summary>Runs frames until done() holds, for at most that many real seconds; fails if it never does.</summary>
	public static void Until(Func<bool> done, double seconds = 20)
	{
		var clock = Stopwatch.StartNew();
		Example.Run(0, () => done() || clock.Elapsed.TotalSeconds > seconds);
		Assert.True(done(), "timed out after " + string.Join(", ", Example.Log.Skip(Example.Log.Count - 8)));
	}

	/// <summary>Runs frames for that many real seconds.</summary>
	public static void Run(double seconds)
	{
		var clock = Stopwatch.StartNew();
		Example.Run(0, () => clock.Elapsed.TotalSeconds > seconds);
	}

	/// <summary>The args of the last command of that name the server ran (waiting for it to be sent).</summary>
	public static JObject Sent(string cmd)
	{
		Func<JObject> last = () => { lock (Server.World) return Server.World.Commands.LastOrDefault(c => (string)c["cmd"] == cmd); };
		Until(() => last() != null);
		return (JObject)last()["args"];
	}

	/// <summary>The last request to that path the server got, or null.</summary>
	public static Request Requested(string path)
	{
		return Server.Requests.LastOrDefault(r => r.Path == path);
	}

	/// <summary>The states the machine of that name entered, in order.</summary>
	public static string[] States(string machine)
	{
		return Example.Log.Where(x => x.StartsWith(machine + ": ")).Select(x => x.Substring(machine.Length + 2)).ToArray();
	}

	/// <summary>Types into the keyboard the start's wrapper opened, closes it with done, and runs a frame.</summary>
	public static void Type(string text)
	{
		var keyboard = (TouchScreenKeyboard)typeof(TouchScreenKeyboardWrapper).GetField("keyboard", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TouchScreenKeyboardWrapper.Instance);
		keyboard.text = text;
		keyboard.active = false;
		keyboard.done = true;
		Example.Run(1);
	}

	/// <summary>A tap on the object's button: a click event, which a hidden, disabled or greyed button ignores.</summary>
	public static void Tap(Component c)
	{
		UnityEngine.EventSystems.ExecuteEvents.Execute(c.gameObject, new UnityEngine.EventSystems.PointerEventData(null), UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
	}

	/// <summary>The first sequence's map pin tapped, then that dungeon's node on its screen: the team window opens, its battle button shown.</summary>
	public static DungeonsUI OpenDungeon(string dungeon = "first_dungeon")
	{
		WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp");
		Example.Run(2); // the screen opens and lists its nodes
		return TapNode(dungeon);
	}

	/// <summary>The tavern's building tapped on the map, then that place of the tavern (the hero hire or the bounty board).</summary>
	public static void OpenTavernPlace(FrontEnd.MapLocation place)
	{
		WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Tavern).SendMessage("OnMouseUp");
		Until(() => WorldMap.Instance.Tavern && !WorldMap.Instance.TouchCamera.Zooming);
		WorldMap.Instance.tavernSubLocations.Single(l => l.location == place).SendMessage("OnMouseUp");
	}

	/// <summary>The one player on the server (the booted device's).</summary>
	public static PlayerRecord Record()
	{
		lock (Server.World) return Server.World.Players.Values.Single();
	}

	/// <summary>A finger dragged in steps from one screen point to another through the start's EventSystem, as its input module does:
	/// the drag handler above the topmost graphic under the finger begins the drag and follows it; at the end the drop handler above
	/// the topmost graphic then under it gets the drop, and the drag ends.</summary>
	public static void Drag(Vector2 from, Vector2 to, int steps = 5)
	{
		var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = from };
		data.pointerDrag = Under<UnityEngine.EventSystems.IBeginDragHandler>(data);
		Assert.NotNull(data.pointerDrag);
		foreach (var h in data.pointerDrag.GetComponents<UnityEngine.EventSystems.IBeginDragHandler>()) h.OnBeginDrag(data);
		for (int i = 0; i < steps; i++)
		{
			data.delta = (to - from) / steps;
			data.position += data.delta;
			foreach (var h in data.pointerDrag.GetComponents<UnityEngine.EventSystems.IDragHandler>()) h.OnDrag(data);
			Example.Run(1);
		}
		GameObject drop = Under<UnityEngine.EventSystems.IDropHandler>(data);
		if (drop) foreach (var h in drop.GetComponents<UnityEngine.EventSystems.IDropHandler>()) h.OnDrop(data);
		foreach (var h in data.pointerDrag.GetComponents<UnityEngine.EventSystems.IEndDragHandler>()) h.OnEndDrag(data);
		Example.Run(1);
	}

	/// <summary>A tap at a screen point through the start's EventSystem, as its input module does: the click handler at or above the
	/// topmost graphic under the finger gets it.</summary>
	public static void TapAt(Vector2 position)
	{
		var data = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = position };
		GameObject tapped = Under<UnityEngine.EventSystems.IPointerClickHandler>(data);
		Assert.NotNull(tapped);
		UnityEngine.EventSystems.ExecuteEvents.Execute(tapped, data, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
		Example.Run(1);
	}

	// The nearest object at or above the topmost graphic under the pointer that handles T.
	static GameObject Under<T>(UnityEngine.EventSystems.PointerEventData data)
	{
		var hits = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
		UnityEngine.EventSystems.EventSystem.current.RaycastAll(data, hits);
		for (Transform t = hits.Count > 0 ? hits[0].gameObject.transform : null; t != null; t = t.parent)
			if (t.GetComponent<T>() != null) return t.gameObject;
		return null;
	}

	/// <summary>Closes the popups the new player's map shows on the front end (the location intros), each by a tap on its close button.</summary>
	public static void DismissPopups()
	{
		Until(() =>
		{
			GameObject popup = ProgressEvents.Instance.CurrentEventUI;
			if (popup) Tap(popup.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == "Close"));
			return !ProgressEvents.Instance.IsShowing();
		});
	}

	/// <summary>A hero the player holds, as the server's record keeps one (Player.AddArchetype's persistence, its deck's cards among
	/// the cards): given on the record, loaded by the next start.</summary>
	public static void GiveHero(JObject data, string hero, params string[] deck)
	{
		var cards = deck.Select((c, i) => new JObject { ["configId"] = c, ["id"] = hero + "-" + c + "-" + i, ["level"] = 0, ["experience"] = 0, ["evolutionLevel"] = 0, ["evolutionResults"] = new JObject() }).ToList();
		((JArray)data["archetypes"]).Add(new JObject { ["id"] = hero, ["experience"] = 0, ["level"] = 0, ["deck"] = new JArray(cards.Select(c => c["id"])), ["abilityLevels"] = new JObject() });
		foreach (JObject c in cards) ((JArray)data["cards"]).Add(c);
	}

	/// <summary>That dungeon's node tapped on the open dungeon screen: the team window opens, its battle button shown.</summary>
	public static DungeonsUI TapNode(string dungeon)
	{
		DungeonsUI screen = FrontEnd.Instance.dungeonsUI;
		Func<CampaignNodeUI> node = () => screen.dungeonList.GetComponentsInChildren<CampaignNodeUI>().FirstOrDefault(n => n.Dungeon.Id == dungeon);
		Until(() => node() != null);
		Tap(node());
		Until(() => screen.battleButton.gameObject.activeInHierarchy);
		return screen;
	}

	/// <summary>The hero's item tapped in the open team window's collection list: a hero in the team is taken out, another put in.</summary>
	public static void TapHero(Archetype hero)
	{
		TeamOrderWindow team = FrontEnd.Instance.teamOrderWindow;
		Func<HeroCollectionItem> item = () => team.CollectionList.GetComponentsInChildren<HeroCollectionItem>().FirstOrDefault(h => h.Archetype == hero);
		Until(() => item() != null);
		Tap(item());
	}
}
