// Stand-in for UnityEngine.Renderer and its kinds (Mesh, SkinnedMesh, ParticleSystem, Line, Trail) and
// UnityEngine.Rendering.ShadowCastingMode (Unity engine): drawing settings held, nothing drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off,
		On,
		TwoSided,
		ShadowsOnly
	}
}

namespace UnityEngine
{
	public class Renderer : Component
	{
		Material[] shared = new Material[0];
		bool[] instanced = new bool[0];

		public bool enabled { get; set; } = true;
		public bool receiveShadows { get; set; } = true;
		public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
		public bool useLightProbes { get; set; } = true;
		public string sortingLayerName { get; set; } = "Default";
		public int sortingOrder { get; set; }
		public bool isVisible { get { return false; } }

		public Material sharedMaterial
		{
			get { return shared.Length > 0 ? shared[0] : null; }
			set { sharedMaterials = new[] { value }; }
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])shared.Clone(); }
			set
			{
				shared = value == null ? new Material[0] : (Material[])value.Clone();
				instanced = new bool[shared.Length];
			}
		}

		/// <summary>The renderer's own copy of its first material, made on first use (a new one when it has none), as in Unity.</summary>
		public Material material
		{
			get
			{
				if (shared.Length == 0)
				{
					sharedMaterials = new[] { new Material((Shader)null) { name = "Default-Material (Instance)" } };
					instanced[0] = true;
				}
				return Instance(0);
			}
			set { sharedMaterial = value; if (instanced.Length > 0) instanced[0] = true; }
		}

		/// <summary>The renderer's own copies of all its materials, in a new array on each read.</summary>
		public Material[] materials
		{
			get
			{
				var result = new Material[shared.Length];
				for (int i = 0; i < shared.Length; i++)
					result[i] = Instance(i);
				return result;
			}
			set
			{
				sharedMaterials = value;
				for (int i = 0; i < instanced.Length; i++) instanced[i] = true;
			}
		}

		Material Instance(int i)
		{
			if (!instanced[i] && shared[i] != null)
			{
				string baseName = shared[i].name;
				shared[i] = new Material(shared[i]) { name = baseName + " (Instance)" };
			}
			instanced[i] = true;
			return shared[i];
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class SkinnedMeshRenderer : Renderer
	{
		readonly Dictionary<int, float> blendShapeWeights = new Dictionary<int, float>();

		public Mesh sharedMesh { get; set; }
		public Transform[] bones { get; set; } = new Transform[0];
		public Transform rootBone { get; set; }
		public bool updateWhenOffscreen { get; set; }

		public float GetBlendShapeWeight(int index) { float w; return blendShapeWeights.TryGetValue(index, out w) ? w : 0f; }
		public void SetBlendShapeWeight(int index, float value) { blendShapeWeights[index] = value; }

		/// <summary>Copies the shared mesh's data into mesh (no skinning is computed).</summary>
		public void BakeMesh(Mesh mesh)
		{
			mesh.Clear();
			if (sharedMesh == null) return;
			mesh.vertices = sharedMesh.vertices;
			mesh.uv = sharedMesh.uv;
			mesh.uv2 = sharedMesh.uv2;
			mesh.colors = sharedMesh.colors;
			mesh.triangles = sharedMesh.triangles;
		}
	}

	public class ParticleSystemRenderer : Renderer
	{
		public float lengthScale { get; set; } = 2f;
		public float velocityScale { get; set; }
		public float maxParticleSize { get; set; } = 0.5f;
	}

	public class LineRenderer : Renderer
	{
		readonly List<Vector3> positions = new List<Vector3>();

		public float startWidth { get; set; } = 1f;
		public float endWidth { get; set; } = 1f;
		public int positionCount
		{
			get { return positions.Count; }
			set
			{
				while (positions.Count < value) positions.Add(Vector3.zero);
				if (positions.Count > value) positions.RemoveRange(value, positions.Count - value);
			}
		}

		/// <summary>Sets a point of the line; the line grows to hold the index.</summary>
		public void SetPosition(int index, Vector3 position)
		{
			if (index >= positions.Count) positionCount = index + 1;
			positions[index] = position;
		}
		public Vector3 GetPosition(int index) { return positions[index]; }
		public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
	}
}
