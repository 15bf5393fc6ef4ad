// The start: builds what the game's first scene held (the boot managers with their inspector values, the Session and
// GameFlow state graphs, blank placeholders for art and prefabs) and the scenes the boot loads, then runs the frame loop
// against the server stand-in. Usage: Example [frames] [PlayerPrefs file] [--no-server]; no frame count runs until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Example
{
	/// <summary>Every state entered by the Session and GameFlow machines ("Session: Login"), and every event they got ("Session got Failure").</summary>
	public static readonly List<string> Log = new List<string>();

	static Component authenticationStep;

	public static void Main(string[] args)
	{
		int frames = 0;
		string prefs = "PlayerPrefs.json";
		bool server = true;
		foreach (string a in args)
		{
			int n;
			if (a == "--no-server") server = false;
			else if (int.TryParse(a, out n)) frames = n;
			else prefs = a;
		}
		if (server) GameServer.Server.Start();
		Setup(prefs);
		Run(frames);
		GameServer.Server.Stop();
	}

	/// <summary>Runs frames of 1/30 s (with a short real sleep, so HTTP answers arrive) until the count is reached (none: forever), the game quits or until() holds.</summary>
	public static void Run(int frames, Func<bool> until = null)
	{
		for (int i = 0; (frames <= 0 || i < frames) && !Engine.QuitRequested && (until == null || !until()); i++)
		{
			Engine.Step(1f / 30f);
			Thread.Sleep(5);
		}
	}

	/// <summary>The first scene: the persistent managers, as Unity would load them, and the scenes the boot loads registered by name.</summary>
	public static void Setup(string playerPrefsPath)
	{
		Log.Clear();
		Engine.PlayerPrefsPath = playerPrefsPath;
		Engine.ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
		Engine.RegisterScene("startup", null);
		Engine.RegisterScene("empty", null);
		Engine.RegisterScene("eventsystem", EventSystemScene);
		EventSystemScene();
		Engine.RegisterScene("WorldMap_01", () => MapLocations(Build("WorldMap", Panel("WorldMap"), MapCamera, typeof(WorldMap))));
		Engine.RegisterScene("frontend", FrontEndScene);

		// Prefabs sit under an inactive root: they never wake, their copies do.
		GameObject prefabs = ContentRoot;
		Player player = Child(prefabs, "Player").AddComponent<Player>();
		Archetype archetype = Child(prefabs, "Archetype").AddComponent<Archetype>();
		SetConfigId(archetype, "initial_archetype");
		ConnectingWidget widget = Child(prefabs, "ConnectingWidget").AddComponent<ConnectingWidget>();
		widget.progress = Child(Child(widget.gameObject, "Bar"), "Progress").AddComponent<Image>();
		widget.text = Child(widget.gameObject, "Text").AddComponent<Text>();
		widget.sizeText = Child(widget.gameObject, "Size").AddComponent<Text>();
		GameObject messageBox = Child(prefabs, "MessageBox");
		MessageBox box = messageBox.AddComponent<MessageBox>();
		box.buttonPrefab = Child(prefabs, "MessageBoxButton"); // a button with its label, as MessageBox.Start fills it
		box.buttonPrefab.AddComponent<Button>();
		Child(box.buttonPrefab, "Label").AddComponent<TMPro.TextMeshProUGUI>();
		Blank(box, 0);
		messageBox.AddComponent<Button>();
		messageBox.AddComponent<CanvasGroup>();
		// The onboarding step a player finishes before sign-in is offered (FrontEnd.authenticationPrerequisiteStep): a blank one.
		authenticationStep = Child(prefabs, "AuthenticationStep").AddComponent<Onboarding.InstantCompleteStep>();
		SetConfigId(authenticationStep, "authentication_prerequisite");

		Build("ConfigPatchManager", null, null, typeof(ConfigPatchManager));
		Build("ConfigResourceManager", null, go => go.GetComponent<ConfigResourceManager>().resources.Add(archetype), typeof(ConfigResourceManager));
		Build("HTTPRequestManager", null, null, typeof(HTTPRequestManager));
		Build("CommandManager", null, null, typeof(CommandManager));
		Build("ContentDownloader", null, go =>
		{
			// The fighters' performers are a remote bundle (loaded with a battle, or all at once by the settings' Download All), which the
			// content host holds.
			SetConfigId(go.GetComponent<ContentDownloader>(), "content_downloader").remoteBundles.Add("performers");
			if (GameServer.Server.World != null) lock (GameServer.Server.World) GameServer.Server.World.Bundles["performers"] = 2400000;
		}, typeof(ContentDownloader));
		Build("LocalisationManager", null, null, typeof(LocalisationManager));
		Build("ConnectingUI", null, go => go.GetComponent<ConnectingUI>().uiPrefab = widget.gameObject, typeof(ConnectingUI));
		Build("MessageBoxManager", null, go => go.GetComponent<MessageBoxManager>().ui = messageBox, typeof(MessageBoxManager));
		Build("Kongregate", null, null, typeof(KongregateGameObject));
		Build("TouchScreenKeyboardWrapper", null, null, typeof(TouchScreenKeyboardWrapper));
		Build("SubscriptionsManager", null, null, typeof(SubscriptionsManager));
		Build("OnboardingManager", null, null, typeof(Onboarding.OnboardingManager));
		Build("ArchetypeManager", null, go =>
		{
			var m = go.GetComponent<ArchetypeManager>();
			m.initialArchetype = archetype;
			m.archetypes.Add(archetype);
		}, typeof(ArchetypeManager));
		// The game's data managers that the player load and the front end use.
		foreach (Type t in new[] { typeof(Globals), typeof(QuestManager), typeof(MissionManager), typeof(DailyLogin), typeof(DailyQuests),
			typeof(DungeonManager), typeof(DungeonFlow), typeof(Shop), typeof(Pit), typeof(Catacombs), typeof(Challenges), typeof(GoldConversion),
			typeof(BountyManager), typeof(GuildController), typeof(GuildWarController), typeof(ProgressEvents), typeof(NotificationManager),
			typeof(MailMan), typeof(BragManager), typeof(BountyLoot), typeof(PremiumTime), typeof(ReceivedRewardsManager) })
			Build(t.Name, Panel(t.Name), null, t);
		Build("Session", SessionGraph(), go => go.GetComponent<Session>().sessionObjectPrefabs.Add(player.gameObject), typeof(StateLog), typeof(Session));
		Build("GameFlow", GameFlowGraph(), null, typeof(StateLog), typeof(GameFlow));
		Build("AsyncLevelLoader", null, null, typeof(AsyncLevelLoader));
		BattleSetup(prefabs);
		MetaContent(prefabs, archetype);
		LimitBreak(prefabs, archetype);
		ShopContent();
		ProgressContent();
		QuestContent();
		GuildContent();
		MapContent();
		BootContent();
		GauntletParty(prefabs);
		ModeContent();
		HeroServerTables();
	}

	// The event system the UI's drags and raycasts go through: the first scene's, kept across loads (as the loader's own UI is).
	static void EventSystemScene()
	{
		if (!UnityEngine.EventSystems.EventSystem.current)
			Object.DontDestroyOnLoad(Build("EventSystem", null, null, typeof(UnityEngine.EventSystems.EventSystem)));
	}

	// The frontend scene: FrontEnd with its canvases and side buttons, and the screens it reaches without a check.
	static void FrontEndScene()
	{
		foreach (Type t in new[] { typeof(FrontEnd), typeof(MailBoxUI), typeof(CardManagement), typeof(TavernUI), typeof(CatacombsUI),
			typeof(BountiesUI), typeof(QuestUI), typeof(EvolutionUI) })
		{
			Component c = Build(t.Name, Panel(t.Name), null, t).GetComponent(t);
			FieldInfo step = t.GetField("authenticationPrerequisiteStep");
			if (step != null) step.SetValue(c, authenticationStep);
		}
		MetaScreens();
		ProgressScreens();
		QuestScreens();
		DungeonScreens();
		GuildScreens();
		VisualScreens();
		MapScreens();
		BootScreens();
		TeamScreens();
		ShopScreens();
		ModeScreens();
	}

	// The Session graph: the login chain, with failures, pause and reset from each state.
	static Fsm SessionGraph()
	{
		FsmTransition[] interrupts = { T("NetworkFailure", "RecoverableDisconnect"), T("Maintenance", "RecoverableDisconnect"),
			T("Failure", "KickedOut"), T("DownloadFailed", "KickedOut"), T("Banned", "KickedOut"), T("SpaceFailure", "KickedOut"),
			T("BadVersion", "ForceUpgrade"), T("Pause", "Paused"), T("Reset", "Resetting") };
		Func<string, FsmTransition[], FsmState> state = (name, own) => new FsmState(name, own.Concat(interrupts).ToArray());
		return new Fsm
		{
			Name = "Session",
			StartState = "CheckConnectivity",
			States = new[]
			{
				state("CheckConnectivity", new[] { T("Success", "CheckVersion") }),
				state("CheckVersion", new[] { T("Success", "CheckDeviceOnServer") }),
				state("CheckDeviceOnServer", new[] { T("Success", "Login"), T("NewDevice", "New") }),
				state("New", new[] { T("Success", "Login") }),
				state("Login", new[] { T("Success", "LoggedIn") }),
				state("LoggedIn", new FsmTransition[0]),
				state("Reconnect", new[] { T("Success", "LoggedIn") }),
				new FsmState("Paused", T("Resume", "Reconnect"), T("Reset", "Resetting")),
				new FsmState("RecoverableDisconnect", T("Resume", "CheckConnectivity"), T("Reset", "Resetting")),
				new FsmState("KickedOut", T("Reset", "Resetting")),
				new FsmState("ForceUpgrade", T("Reset", "Resetting")),
				new FsmState("Resetting", T("Reset", "CheckConnectivity")),
			},
		};
	}

	// GameFlow: a started session loads the player (from any state, as LoggedIn comes again after a reconnect), then the front end.
	static Fsm GameFlowGraph()
	{
		return new Fsm
		{
			Name = "GameFlow",
			StartState = "Boot",
			States = new[] { new FsmState("Boot"), new FsmState("LoadPlayer", T("PlayerLoaded", "FrontEnd")), new FsmState("FrontEnd") },
			GlobalTransitions = new[] { T("SessionStarted", "LoadPlayer") },
		};
	}

	// The graph of a screen's own machine: Inactive until Activate, back on Deactivate.
	public static Fsm Panel(string name)
	{
		return new Fsm
		{
			Name = name,
			StartState = "Inactive",
			States = new[] { new FsmState("Inactive"), new FsmState("Active") },
			GlobalTransitions = new[] { T("Activate", "Active"), T("Deactivate", "Inactive") },
		};
	}

	// The graph of a screen that Back (the back key) closes too.
	static Fsm BackPanel(string name)
	{
		return Graph(name, new[] { new FsmState("Inactive"), new FsmState("Active", T("Back", "Inactive")) }, T("Activate", "Active"), T("Deactivate", "Inactive"));
	}

	static FsmTransition T(string e, string to) { return new FsmTransition(e, to); }

	/// <summary>A scene object as Unity loads one: components added while inactive, fields set (blanks, then set), then awoken.</summary>
	public static GameObject Build(string name, Fsm graph, Action<GameObject> set, params Type[] types)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		if (graph != null)
			Machine(go, graph);
		foreach (Type t in types)
			Blank(go.AddComponent(t), 0);
		if (set != null) set(go);
		go.SetActive(true);
		return go;
	}

	static void Machine(GameObject go, Fsm graph)
	{
		var sm = go.GetComponent<StateMachine>() ?? go.AddComponent<StateMachine>();
		sm.FSM = go.GetComponent<PlayMakerFSM>();
		sm.FSM.Fsm = graph;
	}

	/// <summary>Gives every empty inspector reference to a GameObject or a plain component a blank child holding it (not singletons or config
	/// resources, which the start sets itself, nor a toggle's group); a state machine gets the Inactive/Active graph.</summary>
	static void Blank(Component c, int depth)
	{
		if (c == null || depth > 1) return;
		// A screen's art and texts, and its own parts, lie under its ui, the part that it shows, so a hidden screen catches no tap; its
		// buttons, lists and plain objects, which it may show on their own (the mail box's pip, the dungeon screen's battle button), lie beside it.
		FieldInfo ui = c.GetType().GetField("ui", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
		if (ui != null && ui.FieldType != typeof(GameObject)) ui = null;
		if (ui != null && ui.GetValue(c) as Object == null) ui.SetValue(c, Child(c.gameObject, ui.Name));
		GameObject parts = ui != null ? (GameObject)ui.GetValue(c) : c.gameObject;
		for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
			{
				Type ft = f.FieldType;
				if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsDefined(typeof(NonSerializedAttribute)) || f.GetValue(c) as Object != null)
					continue;
				if (ft == typeof(GameObject))
					f.SetValue(c, Child(c.gameObject, f.Name));
				else if (typeof(Component).IsAssignableFrom(ft) && !typeof(IConfigResource).IsAssignableFrom(ft) && !IsSingleton(ft) && ft != typeof(ToggleGroup))
				{
					bool game = ft.Assembly == typeof(Session).Assembly;
					if (ft.IsAbstract && !game) ft = ft.Assembly.GetTypes().FirstOrDefault(x => ft.IsAssignableFrom(x) && !x.IsAbstract); // e.g. a LayoutGroup
					if (ft == null || ft.IsAbstract) continue;
					GameObject holder = Child(typeof(Graphic).IsAssignableFrom(ft) || game && ft != typeof(StateMachine) ? parts : c.gameObject, f.Name);
					holder.AddComponent<RectTransform>(); // screen parts are UI: a canvas or a panel has a RectTransform
					if (ft == typeof(StateMachine)) Machine(holder, Panel(f.Name));
					Component placeholder = holder.GetComponent(ft) ?? holder.AddComponent(ft);
					// A game script standing in for a prefab or a part of the screen is there but disabled: it doesn't run on blank fields.
					if (game && ft != typeof(StateMachine)) ((Behaviour)placeholder).enabled = false;
					f.SetValue(c, placeholder);
					Blank(placeholder, depth + 1);
				}
			}
	}

	static bool IsSingleton(Type t)
	{
		for (; t != null; t = t.BaseType)
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Singleton<>)) return true;
		return false;
	}

	static GameObject Inactive(string name)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		return go;
	}

	/// <summary>A prefab part: a child of root holding these components, each with its own parts blank.</summary>
	static GameObject Prefab(GameObject root, string name, params Type[] types)
	{
		GameObject go = Child(root, name);
		foreach (Type t in types) Blank(go.GetComponent(t) ?? go.AddComponent(t), 0);
		return go;
	}

	static T Part<T>(GameObject root, string name) where T : Component
	{
		return Prefab(root, name, typeof(T)).GetComponent<T>();
	}

	static GameObject Child(GameObject parent, string name)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform, false);
		return go;
	}

	/// <summary>A dungeon sequence of those dungeons, in the first sequence's scene, for 1 stamina.</summary>
	static DungeonSequence Sequence(GameObject parent, string name, string id, string title, bool singlePlayer, params DungeonBase[] dungeons)
	{
		DungeonSequence s = SetConfigId(Child(parent, name).AddComponent<DungeonSequence>(), id);
		s.dungeonSequenceName = title;
		s.dungeons = new List<DungeonBase>(dungeons);
		s.sceneName = sequence.sceneName;
		s.staminaCost = 1;
		s.singlePlayer = singlePlayer;
		return s;
	}

	/// <summary>An on-demand reference to the asset of that name (the start's Resources hold it), with the guid and bundle given.</summary>
	static T OnDemand<T>(string name, string guid = null, string bundle = null) where T : new()
	{
		var r = new T();
		typeof(T).BaseType.GetField("name", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(r, name);
		typeof(T).BaseType.GetField("guid", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(r, guid);
		typeof(T).BaseType.GetField("assetBundleName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(r, bundle);
		return r;
	}

	// A config resource's id is set in the editor; here a fixed one, so a second start finds the same hero.
	public static T SetConfigId<T>(T c, string id) where T : Component
	{
		FieldInfo field = null;
		for (Type t = c.GetType(); field == null && t != null; t = t.BaseType)
			field = t.GetField("configId", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
		var configId = new ConfigId();
		typeof(ConfigId).GetField("value", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(configId, id);
		field.SetValue(c, configId);
		return c;
	}
}

/// <summary>Sits beside a StateMachine (its only observer is its own object) and logs the states it enters and the events it gets.</summary>
public class StateLog : MonoBehaviour
{
	void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		Example.Log.Add(change.FSM + ": " + change.To);
		Debug.Log("[" + change.FSM + "] " + change.From + " -> " + change.To + (change.EventTrigger.Length > 0 ? " on " + change.EventTrigger : ""));
	}

	void OnStateMachineReceiveEvent(string e)
	{
		Example.Log.Add(name + " got " + e);
	}
}
