// Stand-in for UnityEngine.EventSystems.EventSystem, EventTrigger, BaseEventData, PointerEventData and RaycastResult (Unity UI).
// Nothing is drawn, so a raycast hits nothing; selection is held.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public class EventSystem : UIBehaviour
	{
		static readonly List<EventSystem> systems = new List<EventSystem>();

		/// <summary>The first enabled event system, or null.</summary>
		public static EventSystem current
		{
			get { return systems.Count > 0 ? systems[0] : null; }
			set
			{
				systems.Remove(value);
				systems.Insert(0, value);
			}
		}

		GameObject selected;

		public GameObject currentSelectedGameObject { get { return selected; } }

		public void SetSelectedGameObject(GameObject selected) { this.selected = selected; }

		public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
		{
			raycastResults.Clear();
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			systems.Add(this);
		}

		protected override void OnDisable()
		{
			systems.Remove(this);
			base.OnDisable();
		}
	}

	public class EventTrigger : MonoBehaviour
	{
	}

	public struct RaycastResult
	{
		public GameObject gameObject { get; set; }
	}

	public class BaseEventData
	{
		readonly EventSystem eventSystem;

		public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
	}

	public class PointerEventData : BaseEventData
	{
		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public Camera pressEventCamera { get; set; }
		public GameObject pointerDrag { get; set; }
	}
}
