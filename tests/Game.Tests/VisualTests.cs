using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("Engine")]
public class VisualTests
{
	static float BarHeight(Image bar)
	{
		return (bar.transform as RectTransform).sizeDelta.y;
	}

	// src/LetterBox.cs: once a slide ends, the bars stand exactly at the target height (150 on, 0 off), not up to a unit short.
	[Fact]
	public void LetterBoxBarsLandExactlyOnTheirTarget()
	{
		Engine.Reset();
		var go = new GameObject("LetterBox");
		go.SetActive(false);
		var box = go.AddComponent<LetterBox>();
		box.Top = new GameObject("Top").AddComponent<Image>();
		box.Bottom = new GameObject("Bottom").AddComponent<Image>();
		go.SetActive(true);

		box.TurnOn();
		for (int i = 0; i < 60 && !box.IsFullyOn(); i++)
			Engine.Step(1f / 30f);
		Engine.Step(1f / 30f);
		Assert.True(box.IsFullyOn());
		Assert.Equal(150f, BarHeight(box.Top));
		Assert.Equal(150f, BarHeight(box.Bottom));

		box.TurnOff();
		for (int i = 0; i < 60 && !box.IsFullyOff(); i++)
			Engine.Step(1f / 30f);
		Engine.Step(1f / 30f);
		Assert.True(box.IsFullyOff());
		Assert.Equal(0f, BarHeight(box.Top));
		Assert.Equal(0f, BarHeight(box.Bottom));
	}

	// src/ParticleSystemAutoDestroy.cs: lights fade in to their own intensity and then the fade-in ends, so a light
	// set brighter afterwards keeps its value instead of being clamped back each frame.
	[Fact]
	public void ParticleLightsFadeInOnceThenAreLeftAlone()
	{
		Engine.Reset();
		var go = new GameObject("Effect");
		go.SetActive(false);
		var light = go.AddComponent<Light>();
		light.intensity = 2f;
		var destroyer = go.AddComponent<ParticleSystemAutoDestroy>();
		destroyer.LightFadeInSpeed = 10f;
		destroyer.DontActuallyDestroy = true;
		go.SetActive(true);
		Assert.Equal(0f, light.intensity);

		Engine.Step(0.1f);
		Assert.Equal(1f, light.intensity, 3);
		Engine.Run(3, 0.1f);
		Assert.Equal(2f, light.intensity);

		light.intensity = 3f;
		Engine.Step(0.1f);
		Assert.Equal(3f, light.intensity);
	}

	// src/QualityLevelActivator.cs: raising the quality shows a high-quality object, and with it its own high-quality part
	// that had never been shown.
	[Fact]
	public void RaisingTheQualityShowsAnObjectAndItsHiddenPart()
	{
		Engine.Reset();
		QualitySettings.SetQualityLevel(1, true);
		var go = new GameObject("HighOnly");
		go.AddComponent<QualityLevelActivator>();
		var part = new GameObject("HighOnlyPart");
		part.transform.SetParent(go.transform);
		part.AddComponent<QualityLevelActivator>();
		Assert.False(go.activeSelf);

		QualitySettings.SetQualityLevel(3, true);
		QualityLevelActivator.OnUpdateQualityLevel();
		Assert.True(go.activeSelf);
		Assert.True(part.activeInHierarchy);
		Engine.Reset();
	}
}
