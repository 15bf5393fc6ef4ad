// Stand-in for UnityEngine.UI.ScrollRect (Unity UI): holds its content, scroll positions and velocity; a drag moves the content
// with the pointer (measured in the scroll rect's own rectangle), and a velocity left after it (or given) carries the content on,
// slowing as Unity's default inertia does (deceleration rate 0.135). No bounds are kept.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[RequireComponent(typeof(RectTransform))]
	public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		[SerializeField] RectTransform m_Content;
		[SerializeField] float m_HorizontalNormalizedPosition;
		[SerializeField] float m_VerticalNormalizedPosition;
		Vector2 m_Velocity;
		Vector2 m_PointerStart;
		Vector2 m_ContentStart;
		Vector2 m_PrevPosition;
		bool m_Dragging;

		public RectTransform content { get { return m_Content; } set { m_Content = value; } }
		public float horizontalNormalizedPosition { get { return m_HorizontalNormalizedPosition; } set { m_HorizontalNormalizedPosition = value; } }
		public float verticalNormalizedPosition { get { return m_VerticalNormalizedPosition; } set { m_VerticalNormalizedPosition = value; } }
		public Vector2 velocity { get { return m_Velocity; } set { m_Velocity = value; } }

		public virtual void OnBeginDrag(PointerEventData eventData)
		{
			if (m_Content == null || !IsActive())
				return;
			m_Velocity = Vector2.zero;
			RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, eventData.position, eventData.pressEventCamera, out m_PointerStart);
			m_PrevPosition = m_ContentStart = m_Content.anchoredPosition;
			m_Dragging = true;
		}

		public virtual void OnDrag(PointerEventData eventData)
		{
			Vector2 local;
			if (m_Dragging && RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, eventData.position, eventData.pressEventCamera, out local))
				m_Content.anchoredPosition = m_ContentStart + (local - m_PointerStart);
		}

		public virtual void OnEndDrag(PointerEventData eventData)
		{
			m_Dragging = false;
		}

		/// <summary>While dragged, the velocity follows the content's movement; once let go, it moves the content and decays.</summary>
		protected virtual void LateUpdate()
		{
			if (m_Content == null)
				return;
			float dt = Time.unscaledDeltaTime;
			if (m_Dragging && dt > 0f)
				m_Velocity = Vector2.Lerp(m_Velocity, (m_Content.anchoredPosition - m_PrevPosition) / dt, dt * 10f);
			else if (!m_Dragging && m_Velocity != Vector2.zero)
			{
				m_Velocity *= Mathf.Pow(0.135f, dt);
				if (m_Velocity.magnitude < 1f)
					m_Velocity = Vector2.zero;
				m_Content.anchoredPosition += m_Velocity * dt;
			}
			m_PrevPosition = m_Content.anchoredPosition;
		}
	}
}
