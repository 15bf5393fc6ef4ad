// Stand-in for UnityEngine.RectTransform (Unity engine): a Transform with a rectangle laid out against its parent's.
using M = UnityEngine.CoreMath;

namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Axis
		{
			Horizontal,
			Vertical
		}

		public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
		public Vector2 sizeDelta = new Vector2(100f, 100f);
		public Vector2 pivot = new Vector2(0.5f, 0.5f);

		Rect ParentRect
		{
			get
			{
				var p = parentTransform as RectTransform;
				return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
			}
		}

		public Rect rect
		{
			get
			{
				Rect pr = ParentRect;
				float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * pr.width;
				float h = sizeDelta.y + (anchorMax.y - anchorMin.y) * pr.height;
				return new Rect(-pivot.x * w, -pivot.y * h, w, h);
			}
		}

		// The point of the parent's rectangle that anchoredPosition is measured from.
		Vector2 AnchorReference
		{
			get
			{
				Rect pr = ParentRect;
				float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
				float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
				return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
			}
		}

		public Vector2 anchoredPosition
		{
			get
			{
				Vector2 r = AnchorReference;
				return new Vector2(localPos.x - r.x, localPos.y - r.y);
			}
			set
			{
				Vector2 r = AnchorReference;
				localPos = new Vector3(value.x + r.x, value.y + r.y, localPos.z);
			}
		}

		public Vector2 offsetMin
		{
			get
			{
				Vector2 a = anchoredPosition;
				return new Vector2(a.x - sizeDelta.x * pivot.x, a.y - sizeDelta.y * pivot.y);
			}
			set
			{
				Vector2 o = offsetMin, a = anchoredPosition;
				float dx = value.x - o.x, dy = value.y - o.y;
				sizeDelta = new Vector2(sizeDelta.x - dx, sizeDelta.y - dy);
				anchoredPosition = new Vector2(a.x + dx * (1f - pivot.x), a.y + dy * (1f - pivot.y));
			}
		}

		public Vector2 offsetMax
		{
			get
			{
				Vector2 a = anchoredPosition;
				return new Vector2(a.x + sizeDelta.x * (1f - pivot.x), a.y + sizeDelta.y * (1f - pivot.y));
			}
			set
			{
				Vector2 o = offsetMax, a = anchoredPosition;
				float dx = value.x - o.x, dy = value.y - o.y;
				sizeDelta = new Vector2(sizeDelta.x + dx, sizeDelta.y + dy);
				anchoredPosition = new Vector2(a.x + dx * pivot.x, a.y + dy * pivot.y);
			}
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			Rect pr = ParentRect;
			if (axis == Axis.Horizontal)
				sizeDelta = new Vector2(size - (anchorMax.x - anchorMin.x) * pr.width, sizeDelta.y);
			else
				sizeDelta = new Vector2(sizeDelta.x, size - (anchorMax.y - anchorMin.y) * pr.height);
		}

		/// <summary>
		/// A null array or one with fewer than four elements throws here; Unity logs an error and
		/// leaves the array alone.
		/// </summary>
		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			Rect r = rect;
			fourCornersArray[0] = TransformPoint(M.V(r.x, r.y, 0f));
			fourCornersArray[1] = TransformPoint(M.V(r.x, r.y + r.height, 0f));
			fourCornersArray[2] = TransformPoint(M.V(r.x + r.width, r.y + r.height, 0f));
			fourCornersArray[3] = TransformPoint(M.V(r.x + r.width, r.y, 0f));
		}

		internal override void CopyFrom(Transform other)
		{
			base.CopyFrom(other);
			var o = other as RectTransform;
			if (o == null) return;
			anchorMin = o.anchorMin;
			anchorMax = o.anchorMax;
			sizeDelta = o.sizeDelta;
			pivot = o.pivot;
		}
	}
}
