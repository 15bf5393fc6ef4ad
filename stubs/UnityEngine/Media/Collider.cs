// Stand-in for UnityEngine.Collider and BoxCollider (Unity engine): shapes held for their bounds; nothing collides.
namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled { get; set; } = true;
		public bool isTrigger { get; set; }

		/// <summary>The world-space box around the collider (a point at the object for a plain collider).</summary>
		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

		public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;

		/// <summary>The box in world space: centre moved by the transform, size scaled by it (rotation ignored).</summary>
		public override Bounds bounds
		{
			get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale)); }
		}
	}
}
