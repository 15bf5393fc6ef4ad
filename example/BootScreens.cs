// The start's boot-area content and screens: the music (a blank track of each kind), and in the front end the settings panel
// (its rows, volume and quality sliders, power save, the language toggles in one group, its buttons), the profile's open,
// change-name, reset-progress and close buttons, the side buttons' Buttons and their show/hide, the mail box's graph, and the Apothecary's
// evolution screen graph.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;

public static partial class Example
{
	// Added to the first scene: the music manager, one blank track of each kind (MusicType order).
	static void BootContent()
	{
		Build("MusicManager", null, go => go.GetComponent<MusicManager>().Music = Enum.GetNames(typeof(MusicManager.MusicType))
			.Select(n => new MusicManager.MusicList { clips = new List<AudioClip> { new AudioClip { name = n, length = 60 } }, fadeOutSpeed = 2 }).ToList(),
			typeof(MusicManager));
	}

	// Added to the frontend scene.
	static void BootScreens()
	{
		SettingsScreen();

		PlayerProfileUI profile = PlayerProfileUI.Instance;
		profile.activationButton.onClick.AddListener(() => profile.GetComponent<StateMachine>().SendEvent("Activate"));
		profile.changeNameButton.gameObject.AddComponent<Button>().onClick.AddListener(profile.ChangeName);
		Child(profile.DebugButtons, "ResetProgress").AddComponent<Button>().onClick.AddListener(profile.ResetProgress);
		Child(profile.ui, "Close").AddComponent<Button>().onClick.AddListener(() => profile.GetComponent<StateMachine>().SendEvent("Deactivate"));

		// The side buttons FrontEnd wires its clicks to (the missions one: QuestScreens.cs).
		FrontEnd frontEnd = FrontEnd.Instance;
		foreach (GameObject side in new[] { frontEnd.cardShopSideButton, frontEnd.specialOfferSideButton, frontEnd.calendarLoginSideButton,
			frontEnd.guildWarsSideButton, frontEnd.dailyQuestsSideButton })
			if (!side.GetComponent<Button>()) side.AddComponent<Button>();
		// The side buttons wired in the scene: the card management, the mail box, the heroes' upgrade screen.
		frontEnd.cardManagementButton.AddComponent<Button>().onClick.AddListener(() => CardManagement.Instance.Open());
		frontEnd.mailBoxSideButton.AddComponent<Button>().onClick.AddListener(() => MailBoxUI.Instance.Open());
		// The mail box: the back key (Back) closes it.
		Machine(MailBoxUI.Instance.gameObject, BackPanel("MailBoxUI"));
		frontEnd.heroesSideButton.AddComponent<Button>().onClick.AddListener(() => TavernUI.Instance.OpenUpgradeScreen());
		frontEnd.inventorySideButton.AddComponent<Button>().onClick.AddListener(() => InventoryUI.Instance.GetComponent<StateMachine>().SendEvent("Activate"));
		// The side buttons FrontEnd shows and hides slide in and out by their UIShowHide (UI parts: a RectTransform each).
		foreach (GameObject side in new[] { frontEnd.mailBoxSideButton, frontEnd.inventorySideButton, frontEnd.heroesSideButton, frontEnd.cardManagementButton,
			frontEnd.missionsSideButton, frontEnd.cardShopSideButton, frontEnd.specialOfferSideButton, frontEnd.guildWarsSideButton })
		{
			if (!side.GetComponent<RectTransform>()) side.AddComponent<RectTransform>();
			side.AddComponent<UIShowHide>();
		}

		// The Apothecary: the card list, a card's details, back from each.
		EvolutionUI evolution = EvolutionUI.Instance;
		Machine(evolution.gameObject, Graph("EvolutionUI", new[] { new FsmState("Inactive"), new FsmState("CardList", T("Back", "Inactive")),
			new FsmState("Details", T("Back", "CardList")) }, T("CardList", "CardList"), T("Details", "Details"), T("Deactivate", "Inactive")));
		evolution.cardButtonPrefab = CardButtonPrefab();
	}

	// The settings panel: each widget in its own row under the panel (the language toggles under theirs, in one group), the
	// open button outside it, a close button; the sliders, toggles and buttons call the panel's handlers.
	static void SettingsScreen()
	{
		Build("Settings", Graph("Settings", new[] { new FsmState("Inactive", T("Activate", "Active")), new FsmState("Active", T("Languages", "Languages")),
			new FsmState("Languages") }, T("Deactivate", "Inactive")), go =>
		{
			Settings settings = go.GetComponent<Settings>();
			StateMachine sm = go.GetComponent<StateMachine>();
			ToggleGroup languages = settings.languagesPanel.AddComponent<ToggleGroup>();
			foreach (FieldInfo f in typeof(Settings).GetFields().Where(f => typeof(Selectable).IsAssignableFrom(f.FieldType) && f.Name != "pauseButton"))
			{
				var widget = (Selectable)f.GetValue(settings);
				bool language = f.FieldType == typeof(Toggle) && !f.Name.EndsWith("Toggle");
				widget.transform.SetParent(Child(language ? settings.languagesPanel : settings.ui, f.Name + "Row").transform, false);
				if (!language) continue;
				((Toggle)widget).group = languages;
				((Toggle)widget).onValueChanged.AddListener(on => settings.OnLanguageChanged());
			}
			settings.masterVolume.onValueChanged.AddListener(v => settings.OnMasterVolumeChanged());
			settings.musicVolume.onValueChanged.AddListener(v => settings.OnMusicVolumeChanged());
			settings.qualityLevel.onValueChanged.AddListener(v => settings.OnQualityChanged());
			settings.powerSaveToggle.onValueChanged.AddListener(on => settings.OnPowerSaveChanged());
			settings.languagesButton.onClick.AddListener(() => sm.SendEvent("Languages"));
			settings.kongButton.onClick.AddListener(settings.OpenKongregateWindow);
			settings.pauseButton.onClick.AddListener(() => sm.SendEvent("Activate"));
			Child(settings.ui, "Close").AddComponent<Button>().onClick.AddListener(() => sm.SendEvent("Deactivate"));
		}, typeof(Settings));
	}
}
