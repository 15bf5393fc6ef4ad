// Stand-in for UnityEngine.EventSystems.EventSystem, EventTrigger, BaseEventData, PointerEventData and RaycastResult (Unity UI).
// Selection is held; a raycast hits the raycast-target graphics whose rectangle holds the pointer (screen points are world
// points of an overlay canvas, or taken through the press camera), topmost first: as drawn, roots in the order made, then down each
// hierarchy, a later sibling (with its children) over an earlier one and a child over its parent.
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
			var graphics = Object.FindObjectsOfType<Graphic>().ToList();
			graphics.Sort((a, b) => Drawn(b.transform, a.transform));
			foreach (Graphic g in graphics)
			{
				Vector2 local;
				if (g.raycastTarget && g.enabled && g.rectTransform != null
					&& RectTransformUtility.ScreenPointToLocalPointInRectangle(g.rectTransform, eventData.position, eventData.pressEventCamera, out local)
					&& g.rectTransform.rect.Contains(local))
					raycastResults.Add(new RaycastResult { gameObject = g.gameObject });
			}
		}

		// Negative when a is drawn before (under) b.
		static int Drawn(Transform a, Transform b)
		{
			List<Transform> pa = Path(a), pb = Path(b);
			if (pa[0] != pb[0]) return pa[0].gameObject.GetInstanceID().CompareTo(pb[0].gameObject.GetInstanceID());
			for (int i = 1; ; i++)
			{
				if (i == pa.Count || i == pb.Count) return pa.Count.CompareTo(pb.Count);
				if (pa[i] != pb[i]) return Index(pa[i]).CompareTo(Index(pb[i]));
			}
		}

		static int Index(Transform t)
		{
			int i = 0;
			while (t.parent.GetChild(i) != t) i++;
			return i;
		}

		static List<Transform> Path(Transform t)
		{
			var path = new List<Transform>();
			for (; t != null; t = t.parent) path.Insert(0, t);
			return path;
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
