// Stand-in for UnityEngine.UI's layout components, LayoutRebuilder and LayoutUtility (Unity UI): values are held; a horizontal or
// vertical group places its active children one after another at their sizes whenever they change (those added, removed, shown or hidden).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class LayoutGroup : UIBehaviour
	{
		[SerializeField] protected RectOffset m_Padding = new RectOffset();

		public RectOffset padding { get { return m_Padding; } set { m_Padding = value; } }
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
	{
		[SerializeField] protected float m_Spacing;
		[SerializeField] protected bool m_ChildForceExpandWidth = true;

		public float spacing { get { return m_Spacing; } set { m_Spacing = value; } }
		public bool childForceExpandWidth { get { return m_ChildForceExpandWidth; } set { m_ChildForceExpandWidth = value; } }

		string placed;

		// From the rectangle's left (or top) edge, the spacing apart, centred across.
		protected void Place(bool vertical)
		{
			var rect = transform as RectTransform;
			var children = new List<RectTransform>();
			foreach (Transform child in transform)
				if (child is RectTransform && child.gameObject.activeSelf) children.Add((RectTransform)child);
			string now = string.Join(",", children.Select(c => c.GetInstanceID()));
			if (rect == null || now == placed) return;
			placed = now;
			Rect r = rect.rect;
			float at = vertical ? r.yMax - padding.top : r.xMin + padding.left;
			foreach (RectTransform c in children)
			{
				Rect cr = c.rect;
				c.localPosition = vertical ? new Vector3(r.center.x - cr.center.x, at - cr.yMax, c.localPosition.z) : new Vector3(at - cr.xMin, r.center.y - cr.center.y, c.localPosition.z);
				at += vertical ? -(cr.height + spacing) : cr.width + spacing;
			}
		}
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { void LateUpdate() { Place(false); } }
	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { void LateUpdate() { Place(true); } }
	public class GridLayoutGroup : LayoutGroup { }

	public class LayoutElement : UIBehaviour
	{
		[SerializeField] float m_MinWidth = -1f;
		[SerializeField] float m_PreferredWidth = -1f;
		[SerializeField] float m_PreferredHeight = -1f;

		public virtual float minWidth { get { return m_MinWidth; } set { m_MinWidth = value; } }
		public virtual float preferredWidth { get { return m_PreferredWidth; } set { m_PreferredWidth = value; } }
		public virtual float preferredHeight { get { return m_PreferredHeight; } set { m_PreferredHeight = value; } }
	}

	public static class LayoutRebuilder
	{
		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
	}

	public static class LayoutUtility
	{
		/// <summary>The enabled LayoutElement's preferred (at least its minimum) width, else 0.</summary>
		public static float GetPreferredWidth(RectTransform rect)
		{
			LayoutElement e = Element(rect);
			return e == null ? 0f : Math.Max(0f, Math.Max(e.minWidth, e.preferredWidth));
		}

		/// <summary>The enabled LayoutElement's preferred height, else 0.</summary>
		public static float GetPreferredHeight(RectTransform rect)
		{
			LayoutElement e = Element(rect);
			return e == null ? 0f : Math.Max(0f, e.preferredHeight);
		}

		static LayoutElement Element(RectTransform rect)
		{
			LayoutElement e = rect != null ? rect.GetComponent<LayoutElement>() : null;
			return e != null && e.isActiveAndEnabled ? e : null;
		}
	}
}
