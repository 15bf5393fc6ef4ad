// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, IMaterialModifier, VertexHelper, Image, Text and Outline (Unity UI): they hold their values; nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public interface IMaterialModifier
	{
		Material GetModifiedMaterial(Material baseMaterial);
	}

	/// <summary>Collects a graphic's vertices; nothing is drawn headless, so it stays empty.</summary>
	public class VertexHelper
	{
	}

	[RequireComponent(typeof(RectTransform))]
	[RequireComponent(typeof(CanvasRenderer))]
	public abstract class Graphic : UIBehaviour
	{
		[SerializeField] protected Material m_Material;
		[SerializeField] Color m_Color = Color.white;
		[SerializeField] bool m_RaycastTarget = true;

		public virtual Color color { get { return m_Color; } set { m_Color = value; } }

		public virtual Material material { get { return m_Material; } set { m_Material = value; } }

		/// <summary>Whether the event system's raycast hits it.</summary>
		public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

		public RectTransform rectTransform { get { return transform as RectTransform; } }

		public CanvasRenderer canvasRenderer
		{
			get
			{
				CanvasRenderer r = GetComponent<CanvasRenderer>();
				return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
			}
		}

		// Headless there is no mesh rebuild to schedule.
		public virtual void SetAllDirty() { }
		public virtual void SetVerticesDirty() { }

		protected virtual void OnPopulateMesh(VertexHelper vh) { }
	}

	public abstract class MaskableGraphic : Graphic
	{
		/// <summary>Runs the material through the object's enabled IMaterialModifier components, as a redraw would.</summary>
		public virtual void RecalculateMasking()
		{
			Material m = material;
			if (m == null)
				return;
			foreach (IMaterialModifier modifier in GetComponents<IMaterialModifier>())
			{
				var behaviour = modifier as Behaviour;
				if (behaviour == null || behaviour.isActiveAndEnabled)
					m = modifier.GetModifiedMaterial(m);
			}
		}
	}

	public class Image : MaskableGraphic
	{
		[SerializeField] Sprite m_Sprite;
		[SerializeField] float m_FillAmount = 1f;

		public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }

		public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Math.Clamp(value, 0f, 1f); } }
	}

	public class Text : MaskableGraphic
	{
		[SerializeField] protected string m_Text = String.Empty;

		public virtual string text
		{
			get { return m_Text; }
			set
			{
				if (String.IsNullOrEmpty(value))
				{
					if (String.IsNullOrEmpty(m_Text))
						return;
					m_Text = String.Empty;
					SetVerticesDirty();
				}
				else if (m_Text != value)
				{
					m_Text = value;
					SetVerticesDirty();
				}
			}
		}
	}

	public class Outline : UIBehaviour
	{
	}
}
