// Stand-in for UnityEngine.Transform (Unity engine): the hierarchy and the object's position, rotation and scale.
using System.Collections;
using System.Collections.Generic;
using M = UnityEngine.CoreMath;

namespace UnityEngine
{
	/// <summary>
	/// Keeps each transform's local position, rotation and scale with its parent and child list,
	/// and derives world values by walking up the parent chain.
	/// </summary>
	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> children = new List<Transform>();
		internal Transform parentTransform;
		internal Vector3 localPos = new Vector3(0f, 0f, 0f);
		internal Quaternion localRot = M.Identity;
		internal Vector3 localScl = new Vector3(1f, 1f, 1f);

		internal IEnumerable<Transform> Children { get { return children; } }

		public Transform parent
		{
			get { return parentTransform; }
			set { SetParent(value, true); }
		}

		public void SetParent(Transform p) { SetParent(p, true); }
		public void SetParent(Transform p, bool worldPositionStays)
		{
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			bool wasActive = owner != null && owner.activeInHierarchy;
			if (parentTransform != null)
				parentTransform.children.Remove(this);
			parentTransform = p;
			if (p != null)
				p.children.Add(this);
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				localScl = p == null ? scale : M.Div(scale, p.lossyScale);
			}
			Engine.OnParentChanged(this, wasActive);
		}

		/// <summary>
		/// root is internal here, while Unity's Transform.root is public.
		/// </summary>
		internal Transform root { get { return parentTransform == null ? this : parentTransform.root; } }
		public int childCount { get { return children.Count; } }
		public Transform GetChild(int index) { return children[index]; }
		public IEnumerator GetEnumerator() { return new List<Transform>(children).GetEnumerator(); }

		public void SetSiblingIndex(int index)
		{
			if (parentTransform == null) return;
			List<Transform> list = parentTransform.children;
			list.Remove(this);
			list.Insert(index < 0 ? 0 : index > list.Count ? list.Count : index, this);
		}
		public void SetAsFirstSibling() { SetSiblingIndex(0); }
		public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
		public void DetachChildren()
		{
			foreach (Transform child in new List<Transform>(children))
				child.SetParent(null, true);
		}

		public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
		public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
		public Vector3 localScale { get { return localScl; } set { localScl = value; } }
		public Vector3 localEulerAngles { get { return M.ToEuler(localRot); } set { localRot = M.Euler(value); } }

		/// <summary>
		/// lossyScale is internal here, while Unity exposes it as a public read-only property.
		/// </summary>
		internal Vector3 lossyScale { get { return parentTransform == null ? localScl : M.Mul(parentTransform.lossyScale, localScl); } }

		public Vector3 position
		{
			get { return parentTransform == null ? localPos : parentTransform.TransformPoint(localPos); }
			set { localPos = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return parentTransform == null ? localRot : M.Mul(parentTransform.rotation, localRot); }
			set { localRot = parentTransform == null ? value : M.Mul(M.Inverse(parentTransform.rotation), value); }
		}

		public Vector3 eulerAngles { get { return M.ToEuler(rotation); } set { rotation = M.Euler(value); } }
		public Vector3 forward { get { return M.Rotate(rotation, M.V(0f, 0f, 1f)); } }
		public Vector3 right { get { return M.Rotate(rotation, M.V(1f, 0f, 0f)); } }

		/// <summary>
		/// TransformPoint is internal here, while Unity's Transform.TransformPoint is public.
		/// </summary>
		internal Vector3 TransformPoint(Vector3 p)
		{
			Vector3 local = M.Add(localPos, M.Rotate(localRot, M.Mul(localScl, p)));
			return parentTransform == null ? local : parentTransform.TransformPoint(local);
		}

		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 local = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
			return M.Div(M.Rotate(M.Inverse(localRot), M.Sub(local, localPos)), localScl);
		}

		public void Rotate(Vector3 axis, float angle) { localRot = M.Mul(localRot, M.AngleAxis(angle, axis)); }

		public void LookAt(Transform target) { LookAt(target.position, M.V(0f, 1f, 0f)); }
		public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, M.V(0f, 1f, 0f)); }
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 dir = M.Sub(worldPosition, position);
			if (dir.x != 0f || dir.y != 0f || dir.z != 0f)
				rotation = M.LookRotation(dir, worldUp);
		}

		internal virtual void CopyFrom(Transform other)
		{
			localPos = other.localPos;
			localRot = other.localRot;
			localScl = other.localScl;
		}
	}
}
