using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The visual jobs, each from the call its users make.
[Collection("Engine")]
public class VisualJobTests
{
	// Show fades a CanvasGroup in, keeps it for the display time, then fades it out (unscaled time).
	[Fact]
	public void FaderShowsThenFadesOut()
	{
		Engine.Reset();
		var go = new GameObject("Fader");
		go.SetActive(false);
		CanvasGroup cg = go.AddComponent<CanvasGroup>();
		cg.alpha = 0f;
		UIFader fader = go.AddComponent<UIFader>();
		go.SetActive(true);

		fader.Show(0.5f, 1f, 0.5f);
		Engine.Run(20, 0.05f);
		Assert.True(fader.IsFadedIn());
		Assert.Equal(1f, cg.alpha);
		Engine.Run(40, 0.05f);
		Assert.True(fader.IsFadedOut());
		Assert.Equal(0f, cg.alpha);
	}

	// A hidden panel shown tweens to its showing scale and alpha and ends in Showing; Hide takes it back.
	[Fact]
	public void ShowHidePanelTweensBetweenItsPoses()
	{
		Engine.Reset();
		var go = new GameObject("Panel");
		go.SetActive(false);
		go.AddComponent<RectTransform>();
		CanvasGroup cg = go.AddComponent<CanvasGroup>();
		UIShowHide panel = go.AddComponent<UIShowHide>();
		panel.InitialState = UIShowHide.EState.Hidden;
		panel.useScale = true;
		panel.HiddenScale = Vector3.zero;
		panel.ShowingScale = Vector3.one;
		panel.FadeWhenHidden = true;
		panel.TransitionTime = 0.2f;
		go.SetActive(true);
		Engine.Step(0.05f);
		Assert.Equal(Vector3.zero, go.transform.localScale);

		panel.Show();
		Engine.Run(10, 0.05f);
		Assert.Equal(UIShowHide.EState.Showing, panel.GetState());
		Assert.Equal(Vector3.one, go.transform.localScale);
		Assert.Equal(1f, cg.alpha);

		panel.Hide();
		Engine.Run(10, 0.05f);
		Assert.Equal(UIShowHide.EState.Hidden, panel.GetState());
		Assert.Equal(Vector3.zero, go.transform.localScale);
	}

	// Desaturating greys the text of the element and its children and hands the amount to the image's material.
	[Fact]
	public void DesaturateGreysTextAndImages()
	{
		Engine.Reset();
		Engine.AddResource("desaturation-UI", new Material((Shader)null));
		var go = new GameObject("Button");
		go.SetActive(false);
		Image image = go.AddComponent<Image>();
		image.sprite = new Sprite();
		var label = new GameObject("Label").AddComponent<TMPro.TextMeshProUGUI>();
		label.transform.SetParent(go.transform, false);
		label.color = Color.red;
		UIDesaturate desaturate = go.AddComponent<UIDesaturate>();
		go.SetActive(true);

		desaturate.SetDesaturation(1f);
		Engine.Step(0.05f);
		Assert.NotEqual(Color.red, label.color);
		Assert.Equal(label.color.r, label.color.g, 3);
		Assert.Equal(1f, image.GetComponent<UIDesaturateMaterialModifier>().GetModifiedMaterial(image.material).GetFloat("_Desaturation"));
		desaturate.SetDesaturation(0f);
		Engine.Step(0.05f);
		Assert.Equal(Color.red, label.color);
	}

	// A one-shot effect is destroyed once its play time and particle lifetime are over.
	[Fact]
	public void OneShotEffectDestroysItselfWhenDone()
	{
		Engine.Reset();
		var go = new GameObject("Effect");
		go.SetActive(false);
		ParticleSystem ps = go.AddComponent<ParticleSystem>();
		ps.loop = false;
		ps.duration = 1f;
		ps.startLifetime = 0.5f;
		go.AddComponent<ParticleSystemAutoDestroy>();
		go.SetActive(true);
		ps.Play();

		Engine.Run(15, 0.1f);
		Assert.True(go != null);
		Engine.Run(5, 0.1f);
		Assert.True(go == null);
	}
}
