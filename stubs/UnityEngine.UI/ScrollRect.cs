// Stand-in for UnityEngine.UI.ScrollRect (Unity UI): holds its content, scroll positions and velocity; drags move nothing headless.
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

		public RectTransform content { get { return m_Content; } set { m_Content = value; } }
		public float horizontalNormalizedPosition { get { return m_HorizontalNormalizedPosition; } set { m_HorizontalNormalizedPosition = value; } }
		public float verticalNormalizedPosition { get { return m_VerticalNormalizedPosition; } set { m_VerticalNormalizedPosition = value; } }
		public Vector2 velocity { get { return m_Velocity; } set { m_Velocity = value; } }

		public virtual void OnBeginDrag(PointerEventData eventData) { }
		public virtual void OnDrag(PointerEventData eventData) { }
		public virtual void OnEndDrag(PointerEventData eventData) { }
	}
}
