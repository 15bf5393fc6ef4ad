/*
 * Shows one icon per combatant on a turn-order track. AddItem creates an icon and records its
 * participant in FlatList. Each LateUpdate rebuilds TimeLineList, which groups participants by
 * remaining charge turns and sorts each group by action order. It then turns each combatant's
 * index in its group and its turn count into a target position and moves the icon toward it.
 * Preview icons take their turn count from a dragged card plus speed modifiers until
 * FinalisePreview or CancelPreview ends the preview.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TimeLine : MonoBehaviour
{
	/// <summary>
	/// Ties a combatant to its icon objects, its target position and its movement state.
	/// </summary>
	public class Item
	{
		/// <summary>
		/// Preview and Appear snap straight to DesiredPos, and Appear becomes Normal after its
		/// first frame; any other state glides toward it.
		/// </summary>
		public enum State
		{
			Preview,
			Appear,
			Normal,
			Disappear
		}

		public Combatant Combatant;

		public GameObject Container;

		public Image Icon;

		public Image Highlight;

		public Vector3 DesiredPos;

		public State CurrentState;
	}

	public GameObject TimeLineIconPrefab;

	public float VerticalSpread = 1.5f;

	public float HorizontalSpread = 1.5f;

	public float ActionFlashSpeed = 1f;

	public float MoveSpeed = 1f;

	public bool Horizontal;

	public float ItemScale = 0.5f;

	public bool CreateEnemyIconsAtTheirLocation;

	/// <summary>
	/// The prefab's rect size times ItemScale, set in Awake. It stays zero if the prefab has no
	/// RectTransform, and then every icon sits at the origin.
	/// </summary>
	private Vector2 IconSize;

	private List<Item> Items;

	/// <summary>
	/// Keyed by remaining charge turns, each list sorted by action order; rebuilt from FlatList
	/// every frame.
	/// </summary>
	private Dictionary<int, List<SynchronizedGameParticipant>> TimeLineList;

	/// <summary>
	/// Participants currently shown, in the order they were added; the source for each rebuild.
	/// </summary>
	private List<SynchronizedGameParticipant> FlatList;

	private void Awake()
	{
		Items = new List<Item>();
		TimeLineList = new Dictionary<int, List<SynchronizedGameParticipant>>();
		FlatList = new List<SynchronizedGameParticipant>();
		RectTransform rectTransform = TimeLineIconPrefab.transform as RectTransform;
		if ((bool)rectTransform)
		{
			IconSize = new Vector2(rectTransform.rect.width, rectTransform.rect.height) * ItemScale;
		}
	}

	public void Clear()
	{
		foreach (Item item in Items)
		{
			Object.Destroy(item.Container.gameObject);
		}
		Items.Clear();
		FlatList.Clear();
		TimeLineList.Clear();
	}

	public void AddItem(SynchronizedGameParticipant participant, bool preview = false)
	{
		GameObject iconObject = Object.Instantiate(TimeLineIconPrefab);
		if ((bool)iconObject)
		{
			Item item = new Item();
			item.Container = iconObject;
			item.Combatant = participant.Combatant;
			// The prefab must have the highlight image as its first child and the icon image as
			// its second.
			item.Highlight = iconObject.transform.GetChild(0).GetComponent<Image>();
			item.Icon = iconObject.transform.GetChild(1).GetComponent<Image>();
			// Parenting to the main canvas first puts the WorldPosToUI result in canvas space. The
			// later reparent keeps the world position, so the icon stays where it appeared.
			item.Container.transform.SetParent(Game.Instance.MainCanvas.transform, true);
			item.CurrentState = ((!preview) ? Item.State.Appear : Item.State.Preview);
			if ((bool)participant.Combatant.Archetype)
			{
				item.Icon.sprite = participant.Combatant.Archetype.archetypeIcon;
			}
			else
			{
				if (participant.Combatant.TimeLineSprite != null)
				{
					item.Icon.sprite = participant.Combatant.TimeLineSprite;
				}
				// Icons with no archetype can start at the performer's on-screen spot. Setting
				// them to Normal makes them glide from there onto the track instead of snapping.
				if (CreateEnemyIconsAtTheirLocation)
				{
					Vector3 uiPosition = item.Container.transform.localPosition;
					if (Game.Instance.WorldPosToUI(item.Combatant.Performer.transform.position, ref uiPosition))
					{
						item.Container.transform.localPosition = uiPosition;
					}
					item.CurrentState = Item.State.Normal;
				}
			}
			item.Container.transform.SetParent(base.transform, true);
			// Starts at half size and grows to ItemScale over 0.2 seconds.
			item.Container.transform.localScale = Vector3.one * ItemScale * 0.5f;
			iTween.ScaleTo(item.Container.gameObject, Vector3.one * ItemScale, 0.2f);
			Items.Add(item);
			FlatList.Add(participant);
		}
	}

	public void HighlightCombatant(Combatant combatant, bool highlight)
	{
		foreach (Item item in Items)
		{
			if (item.Combatant == combatant)
			{
				item.Highlight.color = ((!highlight) ? Color.clear : Color.white);
			}
		}
	}

	public void ClearHighlighting()
	{
		foreach (Item item in Items)
		{
			item.Highlight.color = Color.clear;
		}
	}

	public void FinalisePreview(Combatant combatant)
	{
		foreach (Item item in Items)
		{
			if (item.Combatant == combatant)
			{
				item.CurrentState = Item.State.Normal;
			}
		}
	}

	public void CancelPreview(Combatant combatant)
	{
		SynchronizedGameParticipant participant = null;
		// If several participants share the combatant, the last one in FlatList is removed.
		foreach (SynchronizedGameParticipant flat in FlatList)
		{
			if (flat.Combatant == combatant)
			{
				participant = flat;
			}
		}
		if (participant != null)
		{
			KillItem(participant);
		}
	}

	public void KillItem(SynchronizedGameParticipant participant)
	{
		FlatList.Remove(participant);
		// Walks backward so RemoveAt does not skip entries; every item for the combatant is
		// removed.
		for (int i = Items.Count - 1; i >= 0; i--)
		{
			if (Items[i].Combatant == participant.Combatant)
			{
				Object.Destroy(Items[i].Container);
				Items.RemoveAt(i);
			}
		}
	}

	private void LateUpdate()
	{
		if ((bool)Game.Instance && (bool)Game.Instance.GameManager)
		{
			SynchronizedGame gameManager = Game.Instance.GameManager;
			foreach (Item item in Items)
			{
				RebuildTimeLineList();
				if (gameManager.IsCombatantPerformingAction(item.Combatant))
				{
					// The sine maps to 0..1, giving an alpha of 0.5..1. For example, a sine of 0
					// gives 0.75, so the icon pulses while the combatant acts.
					float alpha = Mathf.Lerp(0.5f, 1f, 0.5f + 0.5f * Mathf.Sin(Time.timeSinceLevelLoad * ActionFlashSpeed));
					item.Icon.color = Color.Lerp(Color.clear, Color.white, alpha);
				}
				else
				{
					item.Icon.color = Color.white;
				}
				Vector2 timeLinePosition = GetTimeLinePosition(item.Combatant);
				// Example: index 1 in group 2, RemainingNotchCharge 0.5, IconSize (40,40), both
				// spreads 1.5. Then x = 1*40*1.5 = 60 and y = -(2.5)*40*1.5 = -150, so later turns
				// sit lower.
				item.DesiredPos = new Vector3(timeLinePosition.x * IconSize.x * HorizontalSpread, (0f - (timeLinePosition.y + gameManager.RemainingNotchCharge)) * IconSize.y * VerticalSpread, 0f);
				if (Horizontal)
				{
					// Swaps and negates the axes; the example above becomes (150, -60), so later
					// turns run to the right.
					item.DesiredPos = new Vector3(0f - item.DesiredPos.y, 0f - item.DesiredPos.x, 0f);
				}
				switch (item.CurrentState)
				{
				case Item.State.Preview:
					item.Container.transform.localPosition = item.DesiredPos;
					break;
				case Item.State.Appear:
					item.Container.transform.localPosition = item.DesiredPos;
					item.CurrentState = Item.State.Normal;
					break;
				default:
					// Lerping by deltaTime*MoveSpeed each frame closes a fixed share of the
					// remaining gap, so the icon eases in.
					item.Container.transform.localPosition = Vector3.Lerp(item.Container.transform.localPosition, item.DesiredPos, Time.deltaTime * MoveSpeed);
					break;
				}
			}
		}
	}

	public void UpdateTimeLineDude(SynchronizedGameParticipant participant)
	{
		// Stays Normal if no item matches; with several matches, the last one's state is used.
		Item.State state = Item.State.Normal;
		foreach (Item item in Items)
		{
			if (item.Combatant == participant.Combatant)
			{
				state = item.CurrentState;
			}
		}
		int chargeTurns = GetChargeTurns(participant.Combatant);
		// Only preview icons use the dragged card's notches and add the combined TurnSpeedModifier
		// notches found under the combatant.
		if (state == Item.State.Preview)
		{
			if ((bool)participant.Combatant && (bool)participant.Combatant.CardUI && (bool)participant.Combatant.CardUI.DraggedCard)
			{
				chargeTurns = participant.Combatant.CardUI.DraggedCard.GetChargeNotches();
			}
			List<TurnSpeedModifier> speedModifiers = new List<TurnSpeedModifier>(participant.Combatant.GetComponentsInChildren<TurnSpeedModifier>());
			chargeTurns += TurnSpeedModifier.GetCombinedNotches(speedModifiers);
		}
		if (TimeLineList.ContainsKey(chargeTurns))
		{
			TimeLineList[chargeTurns].Add(participant);
		}
		else
		{
			TimeLineList.Add(chargeTurns, new List<SynchronizedGameParticipant> { participant });
		}
	}

	public void RebuildTimeLineList()
	{
		TimeLineList.Clear();
		foreach (SynchronizedGameParticipant flat in FlatList)
		{
			UpdateTimeLineDude(flat);
		}
		foreach (List<SynchronizedGameParticipant> participants in TimeLineList.Values)
		{
			// Sorting decides each participant's index, and that index becomes the horizontal
			// offset.
			participants.Sort((SynchronizedGameParticipant x, SynchronizedGameParticipant y) => x.CompareActionOrder(y));
		}
	}

	public int GetChargeTurns(Combatant combatant)
	{
		int chargeTurns = 0;
		// Adds the distance still left on each charge counter. For example, end 5 and current 2
		// gives 3 turns; with neither charge it gives 0.
		if ((bool)combatant.FrozenCharge)
		{
			int frozenEnd = (int)combatant.FrozenCharge.ChargeCounter.EndValue;
			int frozenCurrent = (int)combatant.FrozenCharge.ChargeCounter.CurrentValue;
			chargeTurns += frozenEnd - frozenCurrent;
		}
		if ((bool)combatant.NotchCharge)
		{
			int notchEnd = (int)combatant.NotchCharge.ChargeCounter.EndValue;
			int notchCurrent = (int)combatant.NotchCharge.ChargeCounter.CurrentValue;
			chargeTurns += notchEnd - notchCurrent;
		}
		return chargeTurns;
	}

	public Vector2 GetTimeLinePosition(Combatant combatant)
	{
		Vector2 result = Vector2.zero;
		// Returns (0,0) if the combatant is not in any group; if it appears more than once, the
		// last match found wins.
		foreach (int key in TimeLineList.Keys)
		{
			List<SynchronizedGameParticipant> participants = TimeLineList[key];
			for (int i = 0; i < participants.Count; i++)
			{
				if (participants[i].Combatant == combatant)
				{
					result = new Vector2(i, key);
				}
			}
		}
		return result;
	}
}
