// Stand-in for UnityEngine.Canvas, CanvasGroup and CanvasRenderer (Unity UI): they hold their values; nothing is drawn.
namespace UnityEngine
{
	public sealed class Canvas : Behaviour
	{
		[SerializeField] string m_SortingLayerName = "Default";

		public string sortingLayerName { get { return m_SortingLayerName; } set { m_SortingLayerName = value; } }

		/// <summary>Layout and meshes are not computed headless, so there is nothing to bring up to date.</summary>
		public static void ForceUpdateCanvases() { }
	}

	public sealed class CanvasGroup : Behaviour
	{
		[SerializeField] float m_Alpha = 1f;
		[SerializeField] bool m_Interactable = true;
		[SerializeField] bool m_BlocksRaycasts = true;

		public float alpha { get { return m_Alpha; } set { m_Alpha = value; } }
		public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
		public bool blocksRaycasts { get { return m_BlocksRaycasts; } set { m_BlocksRaycasts = value; } }
	}

	public sealed class CanvasRenderer : Component
	{
		Mesh mesh;

		public void SetMesh(Mesh mesh) { this.mesh = mesh; }
	}
}
