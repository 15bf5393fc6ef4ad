/*
 * Holds per-theme point light, directional light and fog settings, grouped for the inspector, plus
 * a config Id. The config export and load methods are empty, so none of these values pass through
 * the config system here.
 */
using UnityEngine;
using System;
using AdvancedInspector;

public class EnvironmentTheme : MonoBehaviour, IConfigResource
{
	[SerializeField]
	private ConfigId configId;

	[Inspect, Group ("Point Light")]
	[UnityEngine.Serialization.FormerlySerializedAs("ThemeColor")]
	public Color PointLightColor;

	[Inspect, Group ("Point Light")]
	[UnityEngine.Serialization.FormerlySerializedAs("ThemeIntensity")]
	public float PointLightIntensity;

	/// <summary>
	/// Marks whether the directional light settings below are meant to apply.
	/// </summary>
	[Inspect, Group ("Directional Light")]
	public bool OverrideDirectionalLight;

	[Inspect, Group ("Directional Light")]
	public Color DirectionalLightColor;

	[Inspect, Group ("Directional Light")]
	public float DirectionalLightIntensity;

	/// <summary>
	/// Marks whether the fog settings below are meant to apply.
	/// </summary>
	[Inspect, Group ("Fog")]
	public bool OverrideFog;

	[Inspect, Group ("Fog")]
	public Color FastFogColor;

	[Inspect, Group ("Fog")]
	public Color FastFogBackgroundColor;

	[Inspect, Group ("Fog")]
	public float GlobalFogHeight;

	[Inspect, Group ("Fog")]
	public float FastFogStartDist = 20f;

	[Inspect, Group ("Fog")]
	public float FastFogEndDist = 50f;

	[Inspect, Group ("Fog")]
	public float GlobalFogStartDistance = 200f;

	[Inspect, Group ("Fog")]
	public float GlobalFogDensity = 1f;

	[Inspect, Group ("Fog")]
	public float GlobalFogHeightScale = 100f;

	[Inspect, Group ("Fog")]
	public Color GlobalFogColor = Color.grey;

	[Inspect, Group ("Fog")]
	public Color GlobalFogBackgroundColor = Color.grey;

	/// <summary>
	/// Null until ResetId has created a ConfigId.
	/// </summary>
	public string Id { get { return configId == null ? null : configId.Value; } }

	public void ResetId ()
	{
		configId = new ConfigId ();
		configId.ResetValue ();
	}
	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so every new theme
	/// gets a fresh Id.
	/// </summary>
	private void Reset ()
	{
		ResetId ();
	}

	public virtual void GetConfig (ref ConfigBase o)
	{
	}

	public virtual void LoadConfig (System.Object o)
	{
	}

	void Start ()
	{
	}

	void Update ()
	{
	}

	protected class EnvironmentThemeConfig : ConfigBase
	{
	}

}
