using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

/// <summary>
/// Clones the target's current pose as a static mesh and gives it DistortionShader copies of its
/// materials. Progress f then drives the shader parameters and the twister path.
/// </summary>
public class SoulSucker : MonoBehaviour
{
	// the transform we are sucking into
    public GameObject SuckTarget;

	// where is the source mesh?
	Transform SuckSource;

	List<Material> distortionMaterials;

	public Shader DistortionShader;

	// from the beginning to the end of the animation, how much in we are? 0 - 1
	// update for the twister, and setting the shader parameters
	[RangeValue(0, 1)]
	float f;

	public bool ContinueAnimating = false;

	GameObject clonedMeshObject;

	MeshRenderer mesh;

	MeshFilter meshFilter;

	SkinnedMeshRenderer skin;

	public GameObject Twister;

	public AttachmentPoint Attachment = AttachmentPoint.RightHand;
    public float Width = 2f;
    public float Speed = 1f;
    public float MinDistMul = 0.2f;
    public float AdditionalDist = 1f;
    public float ArcHeight = 1f;
    public float TwistHeight = 1f;
    public float NumTwists = 2f;

	void Awake()
	{
	}

	[Inspect]
	public void Suck()
	{
		// The target's own transform is the fallback source. A Performer's ProjectileTarget
		// attachment replaces it.
		SuckSource = SuckTarget.transform;

		var performer = SuckTarget.GetComponent<Performer>();
		if(performer)
		{
			SuckSource = performer.GetAttachment(AttachmentPoint.ProjectileTarget);
		}

        clonedMeshObject = new GameObject();
        clonedMeshObject.name = "SoulSuckMesh";

        // store a new original mesh
        mesh = clonedMeshObject.AddComponent<MeshRenderer>();
        meshFilter = clonedMeshObject.AddComponent<MeshFilter>();

        skin = SuckTarget.GetComponentInChildren<SkinnedMeshRenderer>();

        CloneSource();

		distortionMaterials = new List<Material>();

        foreach(var src in skin.materials)
        {
            // Each copy keeps the source material's properties, and only its shader is swapped.
            var replacementMat = GameObject.Instantiate(src);
            replacementMat.shader = DistortionShader;

			distortionMaterials.Add(replacementMat);
        }
		mesh.materials = distortionMaterials.ToArray();

        mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mesh.receiveShadows = false;

        f = 0;

        UpdateTwister();
	}

	void CloneSource()
	{
        skin = SuckTarget.GetComponentInChildren<SkinnedMeshRenderer>();
        var bakedMesh = new Mesh();
        // BakeMesh snapshots the skinned pose at this moment. Update re-bakes every frame while
        // ContinueAnimating is set, so the clone follows the animation.
        skin.BakeMesh(bakedMesh);
        if(meshFilter.sharedMesh)
            Destroy(meshFilter.sharedMesh);
        meshFilter.mesh = bakedMesh;

        clonedMeshObject.transform.position = skin.transform.position;
        clonedMeshObject.transform.rotation = skin.transform.rotation;
	}

	void UpdateTwister()
	{
		// twister is always in the same starting direction as the mesh (the direction of the cast)
        transform.LookAt(SuckSource);

		Vector3 startPos = transform.position;
		var dist = (SuckSource.position - startPos).magnitude;

		// follow the twister in an arc
		var local = Twister.transform.localPosition;
        // Local z shrinks from dist at f = 0 to 0 at f = 1.
        local.z = Mathf.Lerp(dist, 0, f);
        // Sin(f * PI) is 0 at both ends and 1 at f = 0.5, so the spiral radius TwistHeight and the
        // arc ArcHeight peak midway. NumTwists = 2 gives two full turns.
        local.x = Mathf.Sin(f * Mathf.PI) * TwistHeight * Mathf.Sin(f * NumTwists * Mathf.PI * 2f);
        local.y = Mathf.Sin(f * Mathf.PI) * TwistHeight * Mathf.Cos(f * NumTwists * Mathf.PI * 2f) + Mathf.Sin(f * Mathf.PI) * ArcHeight;
		Twister.transform.localPosition = local;
	}

	// each frame, update the shader parameters AND the destruction of the cloned object when done.
    void Update()
    {		
		// distortionMaterials is null until Suck runs and again after cleanup, and nothing
		// animates then.
		if(distortionMaterials == null)
			return;

		if(ContinueAnimating)
		{
			CloneSource();		
		}

		// f is not clamped. With Speed 1 the effect lasts about one second before the f > 1
		// cleanup.
		f += Time.deltaTime * Speed;

		Vector3 startPos = transform.position;
		var dist = (SuckSource.position - startPos).magnitude;

		// update the twister before getting the world position at the end of the animation
		UpdateTwister();

        Vector3 twisterPos = Twister.transform.position;
        foreach(var mat in distortionMaterials)
        {
            mat.SetFloat("_SuckProgress", f);
            mat.SetFloat("_MinSuckDist", dist * MinDistMul);
            mat.SetFloat("_MaxSuckDist", dist + AdditionalDist);
            mat.SetVector("_SuckParams", new Vector4(startPos.x, startPos.y, startPos.z, Width));
            mat.SetVector("_TwistParams", new Vector4(twisterPos.x, twisterPos.y, twisterPos.z, 0));
        }

        // Destroys the clone and nulls the materials. This object is destroyed only while
        // Game.Instance exists.
        if (f > 1)
        {
            // end my tyranny!
            if(mesh)
            {
            	if(meshFilter && meshFilter.sharedMesh)
            		Destroy(meshFilter.sharedMesh);
            	Destroy(mesh.gameObject);
            	distortionMaterials = null;
            }
            if(Game.Instance)
            	Destroy(gameObject);
        }
    } // end update
}
