// Stand-in for UnityEngine.TextMesh, TextAnchor and Font (Unity engine): text settings held, nothing drawn.
namespace UnityEngine
{
	public enum TextAnchor
	{
		UpperLeft,
		UpperCenter,
		UpperRight,
		MiddleLeft,
		MiddleCenter,
		MiddleRight,
		LowerLeft,
		LowerCenter,
		LowerRight
	}

	public class Font : Object
	{
		public Material material { get; set; }
	}

	public class TextMesh : Component
	{
		public string text { get; set; } = "";
		public Font font { get; set; }
		public int fontSize { get; set; }
		public Color color { get; set; } = Color.white;
		public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
	}
}
