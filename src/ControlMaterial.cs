using UnityEngine;

public class ControlMaterial : MonoBehaviour 
{
	public Animator animator;
	public SkinnedMeshRenderer mesh;
	/// <summary>
	/// Cached hash of the "Muscles" float parameter to avoid string lookups every frame.
	/// </summary>
	int blendParamHash = Animator.StringToHash("Muscles");
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () 
	{
		if(animator && mesh)
		{
			float blendVal = animator.GetFloat(blendParamHash);
			
			mesh.material.SetFloat("_Blend",(blendVal));
			// Blend shape weights run 0–100, so a parameter value of 0.5 gives weight 50.
			mesh.SetBlendShapeWeight(0,blendVal*100);
		}
	}
}
