using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Shows the floating texts (damage, heals, misses, effect names) over a combatant. Added to each
/// CombatantUI at run time. Text objects (one prefab per Game.FloatyTextType) and their anchors are
/// pooled: FloatyText hands them back when its text has faded out. Floaters shown together over one
/// combatant are stacked upward.
/// </summary>
public class CombatantLog : MonoBehaviour
{
	// in UI units: the gap between stacked floaters and how far each one rises
	private const float FloaterSpacing = 30.0f;
	private const float FloaterRise = 50.0f;

	private static Dictionary<Game.FloatyTextType, List<GameObject>> FreeTextObjects = new Dictionary<Game.FloatyTextType, List<GameObject>>();

	// anchors of floaters that belong to no combatant
	private static List<GameObject> FreeAnchors = new List<GameObject>();

	private List<GameObject> FreeLogAnchors = new List<GameObject>();
	private int ActiveFloaters = 0;

	public CombatantUI UI { get; set; }

	public static void CreateFloater(Game.FloatyTextType type, Combatant combatant, string text)
	{
		if (combatant == null || combatant.UI == null || combatant.Performer == null)
		{
			return;
		}

		CombatantLog log = combatant.UI.Logger;
		Transform text_root = combatant.Performer.GetAttachment(AttachmentPoint.TextRoot);

		GameObject anchor = InstantiateFloater(log, text_root.position, type, text, log.ActiveFloaters, 0.3f, 0.7f, 0.3f);

		// follow the combatant while the text is shown
		anchor.transform.SetParent(text_root, true);
	}

	/// <summary>
	/// Shows text at the given position: over a combatant (a world position) when log is given,
	/// else on the UI (a UI position). index stacks it above that many floaters.
	/// </summary>
	public static GameObject InstantiateFloater(CombatantLog log, Vector3 position, Game.FloatyTextType type, string text, int index, float fade_in_time, float show_time, float fade_out_time)
	{
		GameObject anchor = TakeFromPool(log ? log.FreeLogAnchors : FreeAnchors);
		if (anchor == null)
		{
			anchor = Instantiate(Game.Instance.FloatyTextAnchor);
		}
		anchor.transform.position = position;
		anchor.SetActive(true);

		List<GameObject> free_text_objects;
		if (!FreeTextObjects.TryGetValue(type, out free_text_objects))
		{
			free_text_objects = new List<GameObject>();
			FreeTextObjects[type] = free_text_objects;
		}

		GameObject text_object = TakeFromPool(free_text_objects);
		if (text_object == null)
		{
			text_object = Instantiate(Game.Instance.FloatyTextPrefabs[(int)type]);
		}
		text_object.SetActive(true);

		FloatyText floater = anchor.GetComponent<FloatyText>();
		if (floater == null)
		{
			floater = anchor.AddComponent<FloatyText>();
		}
		floater.TextType = type;
		floater.Logger = log;

		if (log)
		{
			log.ActiveFloaters++;
		}

		floater.Init(text, text_object, index * FloaterSpacing, FloaterRise, fade_in_time, show_time, fade_out_time, log == null);

		return anchor;
	}

	public static void ReturnTextObject(Game.FloatyTextType type, GameObject text_object)
	{
		text_object.SetActive(false);

		List<GameObject> free_text_objects;
		if (!FreeTextObjects.TryGetValue(type, out free_text_objects))
		{
			free_text_objects = new List<GameObject>();
			FreeTextObjects[type] = free_text_objects;
		}
		free_text_objects.Add(text_object);
	}

	public static void ReturnAnchor(CombatantLog log, GameObject anchor)
	{
		anchor.SetActive(false);

		if (log)
		{
			log.ActiveFloaters = Mathf.Max(0, log.ActiveFloaters - 1);
			log.FreeLogAnchors.Add(anchor);
		}
		else
		{
			FreeAnchors.Add(anchor);
		}
	}

	// pooled objects die with their scene or combatant, so destroyed ones are skipped
	private static GameObject TakeFromPool(List<GameObject> pool)
	{
		while (pool.Count > 0)
		{
			GameObject go = pool[pool.Count - 1];
			pool.RemoveAt(pool.Count - 1);
			if (go)
			{
				return go;
			}
		}
		return null;
	}
}
