/*
 * Holds inspector settings for a custom camera shot; TeamToHide is inspected only when HideTeam is
 * set, through the WantsToHideTeam condition.
 */
using UnityEngine;

using AdvancedInspector;

public class CustomCameraBundle : MonoBehaviour {

	public enum EAttachTo
	{
		Character,
		AllyTeam,
		EnemyTeam,
	}
	
	public float 			BlendIn;
	public float			BlendOut;
	
	public GameCamera		CameraPrefab;	
	public EAttachTo 		AttachTo;
	
	public string			AnimState;
	public int				AnimSelector;
	
	public bool				HideTeam;
	
	[Inspect("WantsToHideTeam")]
	public Targeting.ETargetFaction 		TeamToHide;

	private bool WantsToHideTeam()
	{
		return HideTeam;
	}
}
