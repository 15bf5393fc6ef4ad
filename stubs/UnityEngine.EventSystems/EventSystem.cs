// Stand-in for UnityEngine.EventSystems.EventSystem, EventTrigger, BaseEventData, PointerEventData and RaycastResult (Unity UI).
// Selection is held; a raycast hits the raycast-target graphics whose rectangle holds the pointer (screen points are world
// points of an overlay canvas, or taken through the press camera), front-most (last in the hierarchy) first.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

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
			foreach (Graphic g in Object.FindObjectsOfType<Graphic>().Reverse())
			{
				Vector2 local;
				if (g.raycastTarget && g.enabled && g.rectTransform != null
					&& RectTransformUtility.ScreenPointToLocalPointInRectangle(g.rectTransform, eventData.position, eventData.pressEventCamera, out local)
					&& g.rectTransform.rect.Contains(local))
					raycastResults.Add(new RaycastResult { gameObject = g.gameObject });
			}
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
