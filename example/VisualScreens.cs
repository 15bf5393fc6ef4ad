// The start's visual parts: the back-key manager, the message scroll and the mail box's message button (prefabs), the reward
// sprites, the card button's pick-up effect, and the world map's touch camera with its bounds, its ground (layer 11) and the flights the map asks for.
using System;
using UnityEngine;
using UnityEngine.UI;

public static partial class Example
{
	static GameObject mailButton;

	// Added to the frontend scene (the managers and prefabs once: they outlive it).
	static void VisualScreens()
	{
		if (!ButtonInputManager.Instance)
			Build("ButtonInputManager", null, null, typeof(ButtonInputManager));
		if (!mailButton)
		{
			// The scroll's text message: its text, then the reward rows' layout as the last child; a reward row: icon and amount.
			GameObject message = Child(ContentRoot, "TextMessage");
			Child(message, "Text").AddComponent<Text>();
			Child(message, "Rewards").AddComponent<VerticalLayoutGroup>();
			GameObject reward = Child(ContentRoot, "RewardItem");
			reward.AddComponent<Image>();
			Child(reward, "Amount").AddComponent<TMPro.TextMeshProUGUI>();
			GameObject scroll = Child(ContentRoot, "MessageScroll");
			scroll.AddComponent<RectTransform>();
			MessageScroll s = scroll.AddComponent<MessageScroll>();
			s.TextMessagePrefab = s.EvilMessagePrefab = message;
			s.RewardItemPrefab = reward;
			int types = Enum.GetValues(typeof(MessageScroll.EMessageType)).Length;
			s.ScrollSprites = new Sprite[types];
			s.BGSprites = new Sprite[types];
			s.FadeTime = s.ScrollPopUpTime = s.ScrollOpenTime = 0.2f;
			s.ShowOverlapAmount = s.HideOverlapAmount = 0.5f;
			Blank(s, 0);
			s.button.onClick.AddPersistentListener(s.Close); // its MB_CLOSE / MB_COLLECT button closes it (a gift's close collects it)
			Globals.Instance.messageScrollPrefab = s;
			mailButton = Prefab(ContentRoot, "MailButton", typeof(RectTransform), typeof(Button), typeof(MailButton));
			mailButton.GetComponent<MailButton>().TitleText.gameObject.AddComponent<TextTag>();
		}
		MailBoxUI.Instance.mailButtonPrefab = mailButton;
		// The card button's effect when a card is picked up: one particle system.
		CardButton card = CardManagement.Instance.cardProxyPrefab.GetComponent<CardButtonProxy>().prefab.GetComponent<CardButton>();
		GameObject tap = Child(ContentRoot, "TapEffect");
		tap.AddComponent<ParticleSystem>();
		card.Particles["Tap"] = new CardParticleItem { ParticlePrefab = tap };
	}

	// The world map's camera (set before the map wakes): a top-down camera over a ground on layer 11, kept within a box above
	// it; "MainMap" flies back over a location.
	static void MapCamera(GameObject map)
	{
		TouchCamera camera = map.GetComponent<WorldMap>().TouchCamera;
		camera.enabled = true;
		Camera view = camera.gameObject.AddComponent<Camera>();
		view.orthographic = true;
		camera.transform.position = new Vector3(0f, 10f, 0f);
		camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
		BoxCollider bounds = Child(map, "CameraBounds").AddComponent<BoxCollider>();
		bounds.center = new Vector3(0f, 10f, 0f);
		bounds.size = new Vector3(20f, 1f, 20f);
		camera.DefaultCameraBounds = bounds;
		GameObject ground = Child(map, "Ground");
		ground.layer = 11;
		ground.AddComponent<BoxCollider>().size = new Vector3(100f, 0.1f, 100f);
		camera.CameraOverrides["MainMap"] = new TouchCamera.OverrideData { CameraOffset = new Vector3(0f, 10f, 0f), Rotation = camera.transform.rotation, Time = 0.5f };
	}
}
