/*
 * Tracks raw charge progress toward EndValue and exposes it as a 0..1 fraction. Count adds raw
 * amounts, then clamps CurrentValue into 0..EndValue.
 */
using System;
using UnityEngine;

[Serializable]
public class Counter
{
	public float StartValue;
	public float EndValue;
	public float CurrentValue;

	public Counter() {}

	public void Count(float d)
	{
		CurrentValue += d;
		// Example: EndValue 4, CurrentValue 3.5 and d 1 give 1.125, which is clamped to 1, so
		// CurrentValue becomes 4.
		NormalizedValue = Mathf.Clamp01(NormalizedValue);
	}

	public float NormalizedValue
	{
		get
		{
			// A zero EndValue always counts as full.
			if (EndValue == 0.0f) return 1.0f;
			return CurrentValue / EndValue;
		}

		set
		{
			value = Mathf.Clamp01(value);
			CurrentValue = value * EndValue;
		}
	}
}
