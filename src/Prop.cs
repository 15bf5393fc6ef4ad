/*
 * Inspector-edited description of one prop: on-demand and direct prefab and sound references for a
 * normal and a perk variant, plus attachment and lifetime flags. Each Background attribute names a
 * Validate method that colours its on-demand field through that field's GetInspectorColor.
 * PropInstances and InstanceFlags are properties, which Unity does not serialize, so they hold
 * only runtime state, and DestroyInstances empties them.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Serialization;
using AdvancedInspector;

[System.Serializable]
[AdvancedInspector]
public class Prop
{
    [Inspect]
    [Background("ValidateOnDemandProp")]
    [Expandable]
    public OnDemandGameObject onDemandPropPrefab;
    [Expandable]
    [Inspect]
    public GameObject PropPrefab;
    [Inspect]
    [Background("ValidateOnDemandSoundEffect")]
    public OnDemandAudioClip onDemandSoundEffect;
    [Expandable]
    [Inspect]
    public AudioClip SoundEffect;
    [Inspect]
    [Background("ValidateOnDemandPerkProp")]
    public OnDemandGameObject onDemandPerkPropPrefab;
    [Inspect]
    [Expandable]
    public GameObject PerkPropPrefab;
    [Background("ValidateOnDemandPerkSound")]
    [Inspect]
    public OnDemandAudioClip onDemandPerkSoundEffect;
    [Expandable]
    [Inspect]
    public AudioClip PerkSoundEffect;
    [Inspect]
    public bool PlayBothSoundsWhenPerked;
    [Inspect]
    public AttachmentPoint AttachTo;
    [Inspect]
    public bool Party;
    [Inspect]
    [FormerlySerializedAsAttribute("AttachToEnemy")]
    public bool AttachToTarget;
    [Inspect]
    public bool ParentedToAttachment;
    [Inspect]
    public bool DestroyOnActionEnd;
    [Inspect]
    public bool BeginEnabled;
    public Prop_DrivenTransform[] DrivenComponents;

	UnityEngine.Color ValidateOnDemandProp ()
	{
		return this.onDemandPropPrefab.GetInspectorColor ();
	}
	
	UnityEngine.Color ValidateOnDemandSoundEffect ()
	{
		return this.onDemandSoundEffect.GetInspectorColor ();
	}
	
	UnityEngine.Color ValidateOnDemandPerkProp ()
	{
		return this.onDemandPerkPropPrefab.GetInspectorColor ();
	}
	
	UnityEngine.Color ValidateOnDemandPerkSound ()
	{
		return this.onDemandPerkSoundEffect.GetInspectorColor ();
	}
	
	/// <summary>
	/// Per-instance Miss and Blocked markers, kept in InstanceFlags.
	/// </summary>
	public struct InstanceFlagSet
	{
		public bool Miss;
		public bool Blocked;
	}
	public List<InstanceFlagSet> InstanceFlags {get; set;}
	public List<GameObject> PropInstances {get; set;}
    /// <summary>
    /// Destroys every spawned instance and empties both lists, skipping any list that is null.
    /// Object.Destroy takes effect at the end of the frame, not immediately.
    /// </summary>
    public void DestroyInstances()
    {
		if(PropInstances != null) {
			foreach(var inst in PropInstances) {
				GameObject.Destroy(inst);
			}
			PropInstances.Clear();
		}
		if(InstanceFlags != null) {
			InstanceFlags.Clear();
		}
    }
}
