using UnityEngine;
using Xunit;

// Every test drives the one static engine, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EngineTests
{
	// src/DestroyEffect.cs destroys its parent when enabled: on an inactive child nothing happens until the child is
	// activated, and then the parent with its children goes at the end of that frame, not at once.
	[Fact]
	public void DestroyEffectRemovesItsParentAtTheEndOfTheFrameItIsEnabled()
	{
		Engine.Reset();
		var effect = new GameObject("Effect");
		var trigger = new GameObject("Trigger");
		trigger.transform.SetParent(effect.transform);
		trigger.SetActive(false);
		trigger.AddComponent<DestroyEffect>();

		Engine.Step(1f / 30f);
		Assert.True(effect != null);

		trigger.SetActive(true);
		Assert.True(effect != null);

		Engine.Step(1f / 30f);
		Assert.True(effect == null);
		Assert.True(trigger == null);
	}
}
