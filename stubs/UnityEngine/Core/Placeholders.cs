// TEMPORARY placeholders for UnityEngine.Vector2 and Rect (Unity engine) so the core compiles on its own branch.
// The math helper's stubs/UnityEngine/Math/ provides the real ones: delete this file when merging.
namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}
}
