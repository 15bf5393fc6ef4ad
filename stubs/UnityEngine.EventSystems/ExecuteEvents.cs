// Stand-in for the event interfaces and UnityEngine.EventSystems.ExecuteEvents (Unity UI): Execute calls the handler on the target's components.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
	public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }

	public static class ExecuteEvents
	{
		public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

		/// <summary>
		/// Only the click functor exists here; Unity's ExecuteEvents also offers
		/// pointerEnterHandler, pointerDownHandler, dragHandler, dropHandler and the other
		/// functors.
		/// </summary>
		public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (handler, eventData) => handler.OnPointerClick((PointerEventData)eventData);

		/// <summary>Calls functor on every enabled component of target that handles T; true when there was one.</summary>
		public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
		{
			if (target == null || !target.activeInHierarchy)
				return false;
			var handlers = new List<T>();
			foreach (T handler in target.GetComponents<T>())
			{
				var behaviour = handler as Behaviour;
				if (behaviour == null || behaviour.isActiveAndEnabled)
					handlers.Add(handler);
			}
			foreach (T handler in handlers)
			{
				try
				{
					functor(handler, eventData);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
			return handlers.Count > 0;
		}
	}
}
