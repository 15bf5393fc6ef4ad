// Stand-in for UnityEngine.Ray, RaycastHit, LayerMask and Physics (Unity engine): no physics scene; a ray hits the box colliders of active objects.
namespace UnityEngine
{
	public struct Ray
	{
		Vector3 m_Origin, m_Direction;

		public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }

		public Vector3 origin { get { return m_Origin; } set { m_Origin = value; } }
		public Vector3 direction { get { return m_Direction; } set { m_Direction = value.normalized; } }
		public Vector3 GetPoint(float distance) { return m_Origin + m_Direction * distance; }

		public override string ToString() { return "Origin: " + m_Origin + ", Dir: " + m_Direction; }
	}

	public struct RaycastHit
	{
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider { get; internal set; }
		public Transform transform { get { return collider != null ? collider.transform : null; } }
	}

	public struct LayerMask
	{
		int m_Mask;

		public int value { get { return m_Mask; } set { m_Mask = value; } }

		public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
		public static implicit operator LayerMask(int intVal) { LayerMask m; m.m_Mask = intVal; return m; }

		// The built-in layers of every project; the game's own layers come from its project settings, which are absent.
		static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

		/// <summary>The index of a layer by name; -1 for a name the project does not define.</summary>
		public static int NameToLayer(string layerName)
		{
			return layerName == null ? -1 : System.Array.IndexOf(builtIn, layerName);
		}

		public static string LayerToName(int layer) { return layer >= 0 && layer < builtIn.Length ? builtIn[layer] ?? "" : ""; }
	}

	public static class Physics
	{
		public const int DefaultRaycastLayers = ~(1 << 2);

		public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Raycast(ray, out hitInfo, Mathf.Infinity, DefaultRaycastLayers); }
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { return Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers); }
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			// The nearest box of an active object on the mask's layers that the ray enters (slab test on its world bounds).
			hitInfo = default(RaycastHit);
			bool hit = false;
			foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
			{
				if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
				Bounds b = box.bounds;
				float near = 0f, far = maxDistance;
				for (int i = 0; i < 3 && near <= far; i++)
				{
					float o = ray.origin[i], d = ray.direction[i], min = b.min[i], max = b.max[i];
					if (Mathf.Abs(d) < 1e-8f) { if (o < min || o > max) far = -1f; continue; }
					float t1 = (min - o) / d, t2 = (max - o) / d;
					near = Mathf.Max(near, Mathf.Min(t1, t2));
					far = Mathf.Min(far, Mathf.Max(t1, t2));
				}
				if (near <= far && (!hit || near < hitInfo.distance))
				{
					hit = true;
					hitInfo = new RaycastHit { point = ray.GetPoint(near), distance = near, collider = box };
				}
			}
			return hit;
		}
		public static bool Raycast(Ray ray, float maxDistance) { return false; }
	}
}
