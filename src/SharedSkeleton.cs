/*
 * Once, in Start, rebinds the first SkinnedMeshRenderer in this object or its children to
 * SourceRenderer's bones, matched by bone name, so that mesh is driven by the other skeleton.
 */
using UnityEngine;
using System.Collections.Generic;

public class SharedSkeleton : MonoBehaviour 
{
	public SkinnedMeshRenderer SourceRenderer;

	void Start () 
	{
		Dictionary<string, Transform> sourceBoneMap = new Dictionary<string, Transform>();

		Transform[] sourceBones = SourceRenderer.bones;

		foreach(Transform bone in sourceBones)
		{
			// If two source bones share a name, the later one wins.
			sourceBoneMap[bone.gameObject.name] = bone;
		}

		SkinnedMeshRenderer renderers = base.gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
		
		Transform[] newBones = new Transform[renderers.bones.Length];

		for(int i = 0; i < renderers.bones.Length; ++i)
		{
			GameObject bone = renderers.bones[i].gameObject;
			if(!sourceBoneMap.TryGetValue(bone.name, out newBones[i]))
			{
				APPDebug.Log("Unable to map bone \"" + bone.name + "\" to target skeleton.");
				// An unmapped bone keeps its own transform; the remaining bones are still mapped.
				newBones[i] = bone.transform;
				continue;
			}
		}
		
		renderers.bones = newBones;
	}
}
