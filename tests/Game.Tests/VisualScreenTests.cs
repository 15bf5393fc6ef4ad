using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// The visual jobs that run on the start's screens (example/VisualScreens.cs), from the
// handler a tap calls; those wired only in prefabs, through the game's code that joins them.
[Collection("Engine")]
public class VisualScreenTests : IDisposable
{
	readonly string prefs = NewPrefs("VisualScreenTests");

	public void Dispose()
	{
		if (Game.Instance) Analytics.OnQuitBattle(); // a battle left running is quit (its play ended), as the settings' quit does
		Stop(prefs);
	}

	// Boots, gives the player a spare card and opens the card screen's deck editor, as its button does.
	CardManagement OpenDeckEditorWithASpareCard()
	{
		Boot(prefs);
		Session.Instance.Player.AddCardToCollection(Example.MetaCards[0], true);
		CardManagement screen = CardManagement.Instance;
		FrontEnd.Instance.cardManagementButton.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
		Example.Run(3);
		screen.editDeckButton.onClick.Invoke();
		Example.Run(3);
		return screen;
	}

	// A gift in the mail box opens as a scroll on the front end with its text and gold row; Back closes it and collects the gold.
	[Fact]
	public void AMailGiftOpensAsAScrollAndBackCollectsIt()
	{
		Boot(prefs);
		Player player = Session.Instance.Player;
		int gold = player.Gold;
		lock (Server.World) Record().Inbox.Add(new JObject { ["id"] = "m1", ["title"] = "Gift", ["text"] = "A gift", ["messageType"] = "Generic", ["rewards"] = new JObject { ["gold"] = 50 } });
		FrontEnd.Instance.mailBoxSideButton.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
		Until(() => MailBoxUI.Instance.GetComponentInChildren<MailButton>() != null);

		MailBoxUI.Instance.GetComponentInChildren<MailButton>().GetComponent<Button>().onClick.Invoke();
		MessageScroll scroll = FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MessageScroll>();
		Assert.Equal("A gift", scroll.GetComponentInChildren<Text>().text);
		Image row = scroll.GetComponentInChildren<VerticalLayoutGroup>().GetComponentInChildren<Image>();
		Assert.Same(Globals.Instance.rewardUISprites[0], row.sprite);
		Assert.Equal(1f, scroll.CG.alpha);

		Engine.TapKey(KeyCode.Escape);
		Until(() => player.Gold == gold + 50);
		Assert.True(scroll == null);
		Until(() => { lock (Server.World) return Record().Inbox.Count == 0; });
	}

	// A finger dragged over the map pans the camera, the flick glides on and is held within the bounds; the map flies it back.
	[Fact]
	public void DraggingTheMapPansTheCameraWithinItsBounds()
	{
		Boot(prefs);
		TouchCamera camera = WorldMap.Instance.TouchCamera;
		Engine.Touch(new Vector2(960f, 540f));
		Example.Run(1);
		Engine.Touch(new Vector2(1068f, 540f)); // a world unit to the right: the ground follows the finger
		Example.Run(1);
		Assert.Equal(-1f, camera.transform.position.x, 2);
		Assert.True(camera.PreventSelection);

		for (int i = 2; i < 15; i++)
		{
			Engine.Touch(new Vector2(960f + 108f * i, 540f));
			Example.Run(1);
		}
		Assert.InRange(camera.transform.position.x, -10.5f, -10f);
		Engine.Touch();
		Example.Run(30);
		Assert.InRange(camera.transform.position.x, -10.01f, -9.99f);
		Assert.Equal(10f, camera.transform.position.y, 3);

		WorldMap.Instance.StartCoroutine(WorldMap.Instance.CloseTavern());
		Example.Run(1);
		Assert.True(camera.Zooming);
		Assert.Equal(new Vector3(0f, 10f, 0f), camera.transform.position);
		Run(1);
		Assert.False(camera.Zooming);
	}

	// In the deck screen, the collection list dragged sideways (a card dragged across scrolls it) far out of view gives its
	// card slots' buttons back to the pool; dragged back over the list, the slots take those buttons again and show their cards.
	[Fact]
	public void TheDeckListScrolledByADragPoolsItsButtons()
	{
		CardManagement screen = OpenDeckEditorWithASpareCard();
		CardButtonProxy[] slots = screen.deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>();
		CardButton[] buttons = slots.Select(s => s.GetComponentInChildren<CardButton>()).ToArray();
		var card = buttons[0].GetComponent<CardButtonDragAndDrop>();
		var drag = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = card.transform.position };
		card.OnBeginDrag(drag);
		drag.delta = new Vector2(-5000f, 0f);
		drag.position += drag.delta;
		card.OnDrag(drag);
		card.OnEndDrag(drag);
		Example.Run(2);
		Assert.All(slots, s => Assert.Equal(0, s.transform.childCount));
		Assert.All(buttons, b => Assert.False(b.gameObject.activeSelf));

		ScrollRect list = screen.deckScreenCollectionScrollRect;
		list.OnBeginDrag(drag);
		drag.position -= drag.delta;
		list.OnDrag(drag);
		list.OnEndDrag(drag);
		Example.Run(2);
		Assert.Equal(buttons.OrderBy(b => b.GetInstanceID()), slots.Select(s => s.GetComponentInChildren<CardButton>()).OrderBy(b => b.GetInstanceID()));
		Assert.All(slots, s => Assert.Same(s.Content, s.GetComponentInChildren<CardButton>().Card));
	}

	// The world map fogs its camera's view: linear fog from 10 to 25 units once the map has started.
	[Fact]
	public void TheWorldMapFogsItsCameraView()
	{
		Boot(prefs);
		FastFog fog = WorldMap.Instance.TouchCamera.GetComponent<FastFog>();
		Assert.True(fog.enabled);
		Assert.True(RenderSettings.fog);
		Assert.Equal(FogMode.Linear, RenderSettings.fogMode);
		Assert.Equal(10f, RenderSettings.fogStartDistance);
		Assert.Equal(25f, RenderSettings.fogEndDistance);
	}

	// A card picked up in the deck screen carries its tap effect, whose particles grow with the card.
	[Fact]
	public void APickedUpCardsEffectGrowsWithTheCard()
	{
		CardManagement screen = OpenDeckEditorWithASpareCard();
		CardButtonDragAndDrop card = screen.deckScreenCollectionList.GetComponentInChildren<CardButtonDragAndDrop>();
		var drag = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { delta = new Vector2(0f, 20f) };
		card.OnBeginDrag(drag);
		card.OnDrag(drag);
		CardButton clone = screen.transform.GetChild(screen.transform.childCount - 1).GetComponent<CardButton>();
		ParticleSystem effect = clone.Particles["Tap"].Instance.GetComponent<ParticleSystem>();
		float size = effect.startSize;

		clone.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
		Example.Run(1);
		Assert.Equal(size * 1.5f, effect.startSize, 3);
		Assert.Equal(1f, card.GetComponent<CardButton>().Particles["Tap"].ParticlePrefab.GetComponent<ParticleSystem>().startSize);
	}

	// The dungeon screen's battle button pulses while the team window holds a full team; a hero taken out fades the pulse out.
	[Fact]
	public void TheBattleButtonPulsesForAFullTeam()
	{
		Boot(prefs);
		DungeonsUI screen = OpenDungeon();
		Example.Run(6);
		Assert.True(FrontEnd.Instance.teamOrderWindow.HasCompleteTeam());
		Assert.NotNull(screen.battleButton.GetComponent<UIPulse>());
		Assert.True(screen.battleButton.transform.localScale.x > 1.01f);

		FrontEnd.Instance.teamOrderWindow.RemoveArchetypeFromTeam(Session.Instance.Player.Archetypes[0]); // as a tap on the hero does
		Example.Run(6);
		Assert.False(FrontEnd.Instance.teamOrderWindow.HasCompleteTeam());
		Assert.True(screen.battleButton.GetComponent<UIPulse>() == null);
		Assert.Equal(Vector3.one, screen.battleButton.transform.localScale);
	}

	// The dungeon screen opened from its map pin, the map's intro popups closed, shows its panel (alpha 1); its back closes it and
	// the panel fades out and goes.
	[Fact]
	public void TheDungeonScreenShowsWhenOpenedAndHidesWhenClosed()
	{
		Boot(prefs);
		WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp");
		DismissPopups();
		DungeonsUI screen = FrontEnd.Instance.dungeonsUI;
		CanvasGroup panel = screen.ui.GetComponent<CanvasGroup>();
		Until(() => screen.ui.activeInHierarchy && panel.alpha == 1f);

		screen.backButton.OnPointerClick(null);
		Until(() => !screen.ui.activeSelf && FrontEnd.Instance.dungeons.CurrentState == "Inactive");
		Assert.Equal(0f, panel.alpha);
	}

	// A quick swipe over the dungeon screen's list flings it on along its main axis (at the swipe's speed): the list moves on.
	[Fact]
	public void AQuickSwipeFlingsAScrollList()
	{
		Boot(prefs);
		WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp");
		Example.Run(2);
		ScrollRectSwipe swipe = FrontEnd.Instance.dungeonsUI.dungeonScrollRect.GetComponent<ScrollRectSwipe>();
		ScrollRect list = swipe.GetComponent<ScrollRect>();
		Vector2 shown = list.content.anchoredPosition;

		Engine.Touch(new Vector2(100f, 100f));
		swipe.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null) { position = new Vector2(100f, 100f) });
		Engine.Run(2, 0.1f);
		Engine.Touch(new Vector2(300f, 120f));
		swipe.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null) { position = new Vector2(300f, 120f) });
		Assert.Equal(1000f, list.velocity.x, 1);
		Assert.Equal(0f, list.velocity.y);
		Example.Run(5);
		Assert.True(list.content.anchoredPosition.x - shown.x > 100f);
		Assert.Equal(shown.y, list.content.anchoredPosition.y, 3);

		// The same swipe made with a mouse (no finger on the screen) flings the stopped list too.
		Engine.Touch();
		list.velocity = Vector2.zero;
		swipe.OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null) { position = new Vector2(100f, 100f) });
		Engine.Run(2, 0.1f);
		swipe.OnPointerUp(new UnityEngine.EventSystems.PointerEventData(null) { position = new Vector2(300f, 120f) });
		Assert.Equal(1000f, list.velocity.x, 1);
		Assert.Equal(0f, list.velocity.y);
	}
}
