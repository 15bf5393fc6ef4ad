/*
 * Rescales and moves named bones in this object's hierarchy every frame, relative to their rest
 * pose. In LateUpdate, FindBones finds each entry's bone by a case-insensitive depth-first search
 * and records its local scale and position when it is found, then MakeLookup indexes the entries
 * by bone name. Each found entry then sets its bone's localScale to the recorded default times
 * Scale, and its localPosition to the default multiplied per axis by Translation, according to its
 * modes. ModifierLookup is created in Awake, so LateUpdate depends on Awake having run.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;

public class SkeletonModifier : MonoBehaviour
{
	public enum EScaleMode
	{
		None,
		Relative,
	}
	
	public enum ETranslateMode
	{
		None,
		Relative,
	}
	
	[System.Serializable]
	public class SkeletonModifierItem
	{
		public Transform Bone { get; set; }
		public string BoneName;
		[HideInInspector]
		public Vector3 DefaultScale;
		[HideInInspector]
		public Vector3 DefaultTranslation;
		public EScaleMode ScaleMode;
		public ETranslateMode TranslateMode;
		
		[ReadOnly]
		public Vector3 ParentCounterScale = Vector3.one;
		
		[Inspect("HasScale")]
		public float Scale = 1.0f;
		
		[Inspect("HasTranslation")]
		public Vector3 Translation = Vector3.one;
		
		public bool HasScale()
		{
			return ScaleMode != EScaleMode.None;
		}
		
		public bool HasTranslation()
		{
			return TranslateMode != ETranslateMode.None;
		}
		
		public override string ToString()
		{
			string text = string.Format("{0} ", BoneName);
			
			if ( HasScale() )
			{
				text += string.Format(": Scale ({0}) ",Scale);
			}
				
			if ( HasTranslation() )
			{
				text += string.Format(": Translation ({0}, {1}, {2}) ",this.Translation.x,Translation.y,Translation.z);
			}
				
			return text;
		}
	}
	
	public List<SkeletonModifierItem> Modifiers;
	[HideInInspector]
	public Dictionary<string, SkeletonModifierItem> ModifierLookup;
	
	public SkinnedMeshRenderer SkinnedMesh;
	
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
	
	void Awake()
	{
		ModifierLookup = new Dictionary<string, SkeletonModifierItem>();
	}
	
	/// <summary>
	/// Pre-order depth-first search on lowercased names: current itself is tested first, then its
	/// children in order, so the first match in that order wins. Returns null when nothing matches.
	/// </summary>
	public Transform FindBone(string bone_name, Transform current)
	{
		if ( current.name.ToLower() == bone_name.ToLower() )
		{
			return current;
		}
		else 
		{
			for(int i = 0; i < current.childCount; i++)
			{
				Transform child = FindBone(bone_name, current.GetChild(i));
				
				// Uses Unity's object-to-bool conversion, so a null result moves on to the next
				// child.
				if ( child )
					return child;
			}
			
			return null;
		}
	}
	
	SkeletonModifierItem GetModifier(string bone_name)
	{
		// Exact, case-sensitive match on BoneName; the first entry wins.
		foreach ( SkeletonModifierItem item in Modifiers )
		{
			if ( item.BoneName == bone_name)
				return item;
		}
		
		return null;
	}
	
	void MakeLookup()
	{
		for(int i = 0; i < Modifiers.Count; i++)
		{
			if ( Modifiers[i].Bone != null )
			{
				// Keyed by the bone's actual name, and the first entry for a bone wins; later
				// entries for the same bone stay in Modifiers but are not indexed.
				if ( !ModifierLookup.ContainsKey(Modifiers[i].Bone.name) )
				{
					ModifierLookup[Modifiers[i].Bone.name] = Modifiers[i];
				}
			}
		}
	}
	
	void FindBones()
	{
		for(int i = 0; i < Modifiers.Count; i++)
		{
			if ( Modifiers[i].BoneName != null && Modifiers[i].BoneName != "" )
			{
				// Searches again only when the entry has no bone yet or the name no longer
				// matches. The default scale and position are therefore recorded once and not
				// re-read each frame after this component has changed them, which would make the
				// changes compound.
				if ( Modifiers[i].Bone == null || Modifiers[i].Bone.name.ToLower() != Modifiers[i].BoneName.ToLower() )
				{
					Modifiers[i].Bone = FindBone(Modifiers[i].BoneName, transform);
					
					if ( Modifiers[i].Bone != null )
					{
						Modifiers[i].DefaultScale = Modifiers[i].Bone.localScale;
						Modifiers[i].DefaultTranslation = Modifiers[i].Bone.localPosition;
					}
				}
			}	
		}
		
		MakeLookup();
	}
	
	void AddChildren()
	{
	}
	
	void LateUpdate () {
		if ( Modifiers != null && this != null)
		{	
			FindBones();
			AddChildren();
			
			for ( int i = 0; i < Modifiers.Count; i++ )
			{
				if ( Modifiers[i].Bone != null )
				{
					float scale = Modifiers[i].Scale;
					switch ( Modifiers[i].ScaleMode )
					{
					default:
					case EScaleMode.None:
						break;
					case EScaleMode.Relative:
						// Built from the stored default and not the current scale, so it does not
						// accumulate: a default of (2,2,2) with Scale 1.5 gives (3,3,3) every
						// frame.
						Modifiers[i].Bone.localScale = new Vector3(Modifiers[i].DefaultScale.x * scale,Modifiers[i].DefaultScale.y * scale,Modifiers[i].DefaultScale.z * scale);
						break;
					}
					
					switch ( Modifiers[i].TranslateMode )
					{
					default:
					case ETranslateMode.None:
						break;
					case ETranslateMode.Relative:
						// Example: a default of (0,0.5,0) with Translation (1,2,1) gives (0,1,0);
						// an axis that is zero in the default stays zero whatever the multiplier.
						Modifiers[i].Bone.localPosition = new Vector3(Modifiers[i].DefaultTranslation.x * Modifiers[i].Translation.x
																	,Modifiers[i].DefaultTranslation.y * Modifiers[i].Translation.y
																	,Modifiers[i].DefaultTranslation.z * Modifiers[i].Translation.z);
						break;
					}
				}
			}
		}
	}
}
