// Stand-in for UnityEngine.Mesh and MeshFilter (Unity engine): mesh data held in arrays, nothing uploaded or drawn.
namespace UnityEngine
{
	public sealed class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0];
		Vector2[] m_Uv = new Vector2[0], m_Uv2 = new Vector2[0];
		Color[] m_Colors = new Color[0];
		int[] m_Triangles = new int[0];

		public Mesh() { name = ""; }

		// As in Unity, each array is copied in and out.
		public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = Copy(value); } }
		public Vector2[] uv { get { return (Vector2[])m_Uv.Clone(); } set { m_Uv = Copy(value); } }
		public Vector2[] uv2 { get { return (Vector2[])m_Uv2.Clone(); } set { m_Uv2 = Copy(value); } }
		public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = Copy(value); } }
		public int[] triangles { get { return (int[])m_Triangles.Clone(); } set { m_Triangles = Copy(value); } }
		public int vertexCount { get { return m_Vertices.Length; } }

		static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

		/// <summary>Empties the mesh of all its data.</summary>
		public void Clear()
		{
			m_Vertices = new Vector3[0];
			m_Uv = new Vector2[0];
			m_Uv2 = new Vector2[0];
			m_Colors = new Color[0];
			m_Triangles = new int[0];
		}

		public void RecalculateNormals() { }
		public void RecalculateBounds() { }
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }

		/// <summary>The filter's mesh; a new empty one on first read when it has none.</summary>
		public Mesh mesh
		{
			get { if (sharedMesh == null) sharedMesh = new Mesh(); return sharedMesh; }
			set { sharedMesh = value; }
		}
	}
}
