// Stand-in for UnityEngine.UI's layout components, LayoutRebuilder and LayoutUtility (Unity UI): values are held; no layout is computed headless.
using System;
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
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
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
