// The start's progress screens: what the front end checks on every frame (profile, letterbox, guild, daily quests) and the
// screens and content the progress jobs open from it.
using System;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Example
{
	// Added to the frontend scene: the screens that QuestUI.CanShow, DailyQuestsUI.CanShow and WorldMap.Update look at.
	static void ProgressScreens()
	{
		// The dungeon list's machine is on the list's own object, as its screen code reads it from there.
		FrontEnd frontEnd = FrontEnd.Instance;
		Machine(frontEnd.dungeonsUI.gameObject, Panel("Dungeons"));
		frontEnd.dungeons = frontEnd.dungeonsUI.GetComponent<StateMachine>();
		new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
		foreach (Type t in new[] { typeof(PlayerProfileUI), typeof(LetterBox), typeof(DailyQuestsUI) })
			Build(t.Name, Panel(t.Name), null, t);
		// The guild screen's info panel has its own machine, its parts, and the booster request button it lists once per element.
		Build("GuildUI", Panel("GuildUI"), go =>
		{
			GuildInfoUI info = go.GetComponent<GuildUI>().guildInfo;
			Machine(info.gameObject, Panel("GuildInfo"));
			info.SM = info.GetComponent<StateMachine>();
			Blank(info, 0);
			Blank(info.memberInfo, 0);
			Blank(info.guildDuel, 0);
			var booster = info.requestBoosterButtonPrefab.AddComponent<GuildBoosterButton>();
			booster.enabled = false;
			Blank(booster, 1);
			info.requestBoosterButtonPrefab.AddComponent<Button>();
		}, typeof(GuildUI));
	}

	// The world map's buildings: one per front-end location a tap or an intro reaches, each with its lock look's parts, under the map.
	static void MapLocations(GameObject map)
	{
		WorldMap worldMap = map.GetComponent<WorldMap>();
		foreach (FrontEnd.MapLocation l in new[] { FrontEnd.MapLocation.Campaign, FrontEnd.MapLocation.Tavern, FrontEnd.MapLocation.KingsArena,
			FrontEnd.MapLocation.DoomTower, FrontEnd.MapLocation.Guild, FrontEnd.MapLocation.Gauntlet })
		{
			GameObject building = Child(map, l.ToString());
			building.SetActive(false);
			MapLocation location = building.AddComponent<MapLocation>();
			location.location = l;
			location.LocationTag = "MS_" + l.ToString().ToUpperInvariant();
			building.AddComponent<Animator>();
			Blank(location, 0);
			worldMap.mapLocations.Add(location);
			building.SetActive(true);
		}
	}

	// Added to the first scene: the English language package (no texts: a tag reads as itself).
	static void ProgressContent()
	{
		LocalisationPackage english = Content<LocalisationPackage>("English");
		english.language = english.languageString = "English";
		var info = new LocalisationManager.LocalisationPackageInfo { language = "English", languageString = "English", package = new OnDemandGameObject() };
		info.package.SetReference(english.gameObject);
		LocalisationManager.Instance.packageInfos.Add(info);
		// The progress popups, one per event type (ProgressEvents.EventType order), each with its machine first, so it has started
		// when the popup's Start sends Activate.
		foreach (Type t in new[] { typeof(ProgressEventUI), typeof(ProgressEventUI), typeof(ProgressEventLocationUI), typeof(ProgressEventHeroLevelUpUI),
			typeof(NewClassEventUI), typeof(NewArchetypesEventUI), typeof(ProgressEventHireHero) })
		{
			GameObject popup = Content<Transform>(t.Name).gameObject;
			Machine(popup, Panel(t.Name));
			Blank(popup.AddComponent(t), 0);
			ProgressEvents.Instance.ui.Add(popup);
			ProgressEvents.Instance.eventSprites.Add(null);
		}
		// The rating prompt, asked for once the first dungeon is won with one hero.
		Onboarding.OnboardingManager.Instance.dungeonToAllowRating = Content<Dungeon>("FirstDungeon");
		Onboarding.OnboardingManager.Instance.numArchetypesToAllowRating = 1;
		RatingPrompt prompt = Content<RatingPrompt>("RatingPrompt");
		Blank(prompt, 0);
		Globals.Instance.ratingPromptPrefab = prompt.gameObject;
		// The hero whose ownership unlocks bounties: the first one.
		BountyManager.Instance.BountyOnboardingArchetype = ArchetypeManager.Instance.initialArchetype;
		BountyLoot.Instance.BountyOnboardingStep = Content<Onboarding.InstantCompleteStep>("BountyIntro");
		// The element table that colours cards and boosters (one blank entry per element), unless the meta content brought one.
		if (CardManager.Instance == null)
			Build("CardManager", null, go => go.GetComponent<CardManager>().ElementSprites = Enum.GetValues(typeof(Card.ECardElement)).Cast<object>()
				.Select(e => new CardManager.ElementalSprites()).ToArray(), typeof(CardManager));
	}

	static GameObject contentRoot;

	/// <summary>Game content as a prefab: a component on a new object under an inactive root kept across scenes, with a new config id.</summary>
	public static T Content<T>(string name) where T : Component
	{
		if (contentRoot == null)
		{
			contentRoot = new GameObject("Content");
			contentRoot.SetActive(false);
			Object.DontDestroyOnLoad(contentRoot);
		}
		return Content<T>(Child(contentRoot, name));
	}

	/// <summary>A component of game content added to an object, with a new config id.</summary>
	public static T Content<T>(GameObject go) where T : Component
	{
		T c = go.AddComponent<T>();
		var config = c as IConfigResource;
		if (config != null) config.ResetId();
		return c;
	}
}
