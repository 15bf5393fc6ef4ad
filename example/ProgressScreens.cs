// The start's progress screens: what the front end checks on every frame (profile, letterbox, daily quests; the guild screen
// is in GuildScreens.cs) and the screens and content the progress jobs open from it; the language packages.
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
		new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
		foreach (Type t in new[] { typeof(PlayerProfileUI), typeof(LetterBox), typeof(DailyQuestsUI) })
			Build(t.Name, Panel(t.Name), null, t);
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

	// Added to the first scene: the language packages the content download loads and the settings offer (no texts: a tag reads
	// as itself), each with its font, as assets of the start's Resources.
	static void ProgressContent()
	{
		foreach (string language in new[] { "English", "French" })
		{
			LocalisationPackage package = Content<LocalisationPackage>(language);
			package.language = package.languageString = language;
			package.font = OnDemand<OnDemandTextMeshProFont>(language + "Font");
			Engine.AddResource(language, package.gameObject);
			Engine.AddResource(language + "Font", ScriptableObject.CreateInstance<TMPro.TextMeshProFont>());
			LocalisationManager.Instance.packageInfos.Add(new LocalisationManager.LocalisationPackageInfo
				{ language = language, languageString = language, package = OnDemand<OnDemandGameObject>(language) });
		}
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
		Onboarding.OnboardingManager.Instance.dungeonToAllowRating = sequence.dungeons[0];
		Onboarding.OnboardingManager.Instance.numArchetypesToAllowRating = 1;
		RatingPrompt prompt = Content<RatingPrompt>("RatingPrompt");
		Blank(prompt, 0);
		Globals.Instance.ratingPromptPrefab = prompt.gameObject;
		// The hero whose ownership unlocks bounties: the first one.
		BountyManager.Instance.BountyOnboardingArchetype = ArchetypeManager.Instance.initialArchetype;
		BountyLoot.Instance.BountyOnboardingStep = Content<Onboarding.InstantCompleteStep>("BountyIntro");
	}

	static GameObject contentRoot;

	/// <summary>The root of the start's game content and prefabs: inactive (they never wake, their copies do), kept across scenes.</summary>
	static GameObject ContentRoot
	{
		get
		{
			if (contentRoot == null)
			{
				contentRoot = Inactive("Content");
				Object.DontDestroyOnLoad(contentRoot);
			}
			return contentRoot;
		}
	}

	/// <summary>Game content as a prefab: a component on a new object under the content root, with a new config id.</summary>
	public static T Content<T>(string name) where T : Component
	{
		return Content<T>(Child(ContentRoot, name));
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
