/*
 * Drives the arena's two lights, the camera's fog effects and its background colour from
 * environment themes every frame. With an override theme set, each value it covers is placed
 * directly at a blend between the default and override theme by OverrideThemeStrength. Otherwise
 * values ease back toward the default theme. The fog components are found lazily on the main
 * camera and cached, and nothing changes while DefaultTheme is unset.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class BattleArena : Singleton<BattleArena> 
{

	[FormerlySerializedAs("HouseLights")]
	public Light DirectionalLight;
	
	[FormerlySerializedAs("ThemeLight")]
	public Light PointLight;

	public EnvironmentTheme DefaultTheme;
	public EnvironmentTheme OverrideTheme;
	
	/// <summary>
	/// Range only limits the inspector slider; SetThemeOverrideStrength clamps in code.
	/// </summary>
	[Range(0,1)]
	public float OverrideThemeStrength = 0;
	
	/// <summary>
	/// Directional light intensity captured in Start, used as the base that SetHouseLightsIntensity
	/// scales.
	/// </summary>
	private float DefaultHouseLightsIntensity = 0;
	private float HouseLightsIntensity = 0;
	
	private FastFog _fastFog;
	private GlobalFog _globalFog;
	
	protected override bool Persistent { get { return false; } }

	/// <summary>
	/// Null while Game.Instance is missing, which makes the fog getters and the fog block skip.
	/// </summary>
	Camera Cam { get { return Game.Instance ? Game.Instance.MainCamera : null; } }
	
	/// <summary>
	/// Looks the component up once a camera exists and caches it; if the camera has none, the
	/// lookup repeats on each access.
	/// </summary>
	FastFog fastFog { 
		get { 
			if(_fastFog == null && Cam) {
				_fastFog = Cam.GetComponent<FastFog>();
			}
			return _fastFog; 
		} 
	}
	GlobalFog globalFog { 
		get { 
			if(_globalFog == null && Cam) {
				_globalFog = Cam.GetComponent<GlobalFog>();
			}
			return _globalFog; 
		} 
	}
	
	/// <summary>
	/// Runs before the first Update, so it records the intensity set in the scene rather than a
	/// theme value.
	/// </summary>
	void Start () {
		DefaultHouseLightsIntensity = DirectionalLight.intensity;
	}
	
	void Update () 
	{
		if(DefaultTheme == null) return;
		
		// At 60 fps deltaTime is about 0.0167, so each eased value closes about 17% of its
		// remaining gap per frame; below 10 fps the factor passes 1, Mathf.Lerp clamps it and the
		// value snaps to the target. Outside play mode the factor is 1, so values jump straight to
		// the default theme.
		float speed = Time.deltaTime * 10;
		if(!Application.isPlaying) speed = 1;
		
		// Lights
		if(PointLight) {
			// This path ignores speed and the light's current value: with default intensity 1,
			// override 3 and strength 0.25, the light is set to 1.5 at once.
			if(OverrideTheme) {
				PointLight.intensity = Mathf.Lerp(DefaultTheme.PointLightIntensity, OverrideTheme.PointLightIntensity, OverrideThemeStrength);
				PointLight.color = Color.Lerp(DefaultTheme.PointLightColor, OverrideTheme.PointLightColor, OverrideThemeStrength);
			}
			else {
				PointLight.intensity = Mathf.Lerp(PointLight.intensity, DefaultTheme.PointLightIntensity, speed);
				PointLight.color = Color.Lerp(PointLight.color, DefaultTheme.PointLightColor, speed);
			}
		}
		if(DirectionalLight) {
			// The directional light follows the override only when the theme opts in; otherwise it
			// eases to the default even while an override is set.
			if(OverrideTheme && OverrideTheme.OverrideDirectionalLight) {
				DirectionalLight.intensity = Mathf.Lerp(DefaultTheme.DirectionalLightIntensity, OverrideTheme.DirectionalLightIntensity, OverrideThemeStrength);
				DirectionalLight.color = Color.Lerp(DefaultTheme.DirectionalLightColor, OverrideTheme.DirectionalLightColor, OverrideThemeStrength);
			}
			else {
				DirectionalLight.intensity = Mathf.Lerp(DirectionalLight.intensity, DefaultTheme.DirectionalLightIntensity, speed);
				DirectionalLight.color = Color.Lerp(DirectionalLight.color, DefaultTheme.DirectionalLightColor, speed);
			}
		}
		
		
		// Fog
		if(Cam) {
			// Only enabled fog effects are set; if both are enabled, the global fog block writes
			// the background colour last, so its colour stays.
			if(OverrideTheme && OverrideTheme.OverrideFog) {
				if(fastFog && fastFog.enabled) {
					fastFog.fogColor = Color.Lerp(DefaultTheme.FastFogColor, OverrideTheme.FastFogColor, OverrideThemeStrength);
					fastFog.startDist = Mathf.Lerp(DefaultTheme.FastFogStartDist, OverrideTheme.FastFogStartDist, OverrideThemeStrength);
					fastFog.endDist = Mathf.Lerp(DefaultTheme.FastFogEndDist, OverrideTheme.FastFogEndDist, OverrideThemeStrength);
					Cam.backgroundColor = Color.Lerp(DefaultTheme.FastFogBackgroundColor, OverrideTheme.FastFogBackgroundColor, OverrideThemeStrength);
				}
				if(globalFog && globalFog.enabled) {
					globalFog.globalFogColor = Color.Lerp(DefaultTheme.GlobalFogColor, OverrideTheme.GlobalFogColor, OverrideThemeStrength);
					globalFog.startDistance = Mathf.Lerp(DefaultTheme.GlobalFogStartDistance, OverrideTheme.GlobalFogStartDistance, OverrideThemeStrength);
					globalFog.globalDensity = Mathf.Lerp(DefaultTheme.GlobalFogDensity, OverrideTheme.GlobalFogDensity, OverrideThemeStrength);
					globalFog.heightScale = Mathf.Lerp(DefaultTheme.GlobalFogHeightScale, OverrideTheme.GlobalFogHeightScale, OverrideThemeStrength);
					globalFog.height = Mathf.Lerp(DefaultTheme.GlobalFogHeight, OverrideTheme.GlobalFogHeight, OverrideThemeStrength);
					Cam.backgroundColor = Color.Lerp(DefaultTheme.GlobalFogBackgroundColor, OverrideTheme.GlobalFogBackgroundColor, OverrideThemeStrength);
				}
				
			}
			else {
				if(fastFog && fastFog.enabled) {
					fastFog.fogColor = Color.Lerp(fastFog.fogColor, DefaultTheme.FastFogColor, speed);
					Cam.backgroundColor = Color.Lerp(Cam.backgroundColor, DefaultTheme.FastFogBackgroundColor, speed);
					fastFog.startDist = Mathf.Lerp(fastFog.startDist, DefaultTheme.FastFogStartDist, speed);
					fastFog.endDist = Mathf.Lerp(fastFog.endDist, DefaultTheme.FastFogEndDist, speed);
				}
				if(globalFog && globalFog.enabled) {
					globalFog.globalFogColor = Color.Lerp(globalFog.globalFogColor, DefaultTheme.GlobalFogColor, speed);
					Cam.backgroundColor = Color.Lerp(Cam.backgroundColor, DefaultTheme.GlobalFogBackgroundColor, speed);
					globalFog.startDistance = Mathf.Lerp(globalFog.startDistance, DefaultTheme.GlobalFogStartDistance, speed);
					globalFog.globalDensity = Mathf.Lerp(globalFog.globalDensity, DefaultTheme.GlobalFogDensity, speed);
					globalFog.heightScale = Mathf.Lerp(globalFog.heightScale, DefaultTheme.GlobalFogHeightScale, speed);
					globalFog.height = Mathf.Lerp(globalFog.height, DefaultTheme.GlobalFogHeight, speed);
				}
			}
		}
	}
	
	public void SetThemeOverride(EnvironmentTheme theme) {
		OverrideTheme = theme;
	}
	public void SetThemeOverrideStrength(float amount) {
		OverrideThemeStrength = Mathf.Clamp01(amount);
	}
	/// <summary>
	/// Scales from the intensity captured in Start, so 0.5 gives half the starting brightness.
	/// </summary>
	public void SetHouseLightsIntensity(float amount) {
		DirectionalLight.intensity = DefaultHouseLightsIntensity * amount;
	}
}
