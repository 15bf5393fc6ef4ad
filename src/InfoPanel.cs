/*
 * Defines the panel's row types and the panel that holds them. Each Add method gets a row from
 * CreateInfoItem using one of three prefabs and then fills in its texts, and the targeting row
 * cycles its defender line on a timer. Adding, showing, hiding or removing a row sets Dirty. While
 * Dirty is set, LateUpdate fits the background height to the items area, or hides the background
 * when no listed row is active.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TMPro;

public class InfoItemSimple : InfoItemBase
{
	public TextMeshProUGUI Text;
}

public class InfoItemBase : MonoBehaviour
{
	public float LifeTime;
}

public class InfoItemTargeting : InfoItemBase
{
	public TextMeshProUGUI AttackerText;
	public TextMeshProUGUI DefenderText;
	public TextMeshProUGUI WeaknessAndResistanceText;

	public float DefenderTextTime = 3;
	public List<string> DefenderTexts;
	int CurrDefenderText;
	float CurrDefenderTextTime;

	/// <summary>
	/// Each defender text stays up for DefenderTextTime seconds and then the next one is shown;
	/// with three texts at 3 s each, the index goes 0, 1, 2 and wraps back to 0. A single text is
	/// redrawn but never changes.
	/// </summary>
	void Update()
	{
		if(DefenderTexts.Count > 0)
		{
			CurrDefenderTextTime += Time.deltaTime;
			if(CurrDefenderTextTime > DefenderTextTime)
			{
				++CurrDefenderText;
				CurrDefenderTextTime = 0;
				if(CurrDefenderText >= DefenderTexts.Count)
				{
					CurrDefenderText = 0;
				}
				DefenderText.text = DefenderTexts[CurrDefenderText];
			}
		}
	}
}

public class InfoPanelItem
{
	GameObject InfoItem;
	float RemainingTime;
}

public class InfoPanel : MonoBehaviour
{
	public RectTransform BackgroundRect;
	public RectTransform ItemsRect;

	public InfoItemTargeting TargetingInfoPrefab;
	public InfoItemSimple TargetingAdditionalInfoPrefab;
	public InfoItemSimple PlayerTurnInfoPrefab;

	bool Dirty = false;

	List<InfoItemBase> InfoItems;

	void Awake()
	{
		InfoItems = new List<InfoItemBase>();
	}

	void LateUpdate()
	{
		if(Dirty)
		{
			// Only rows that are active themselves are counted; rows that SetItemVisible has
			// hidden do not keep the background shown.
			int visible_count = 0;
			foreach(InfoItemBase item in InfoItems)
			{
				if(item.gameObject.activeSelf)
				{
					++visible_count;
				}
			}

			if(visible_count > 0)
			{
				Rect new_size = BackgroundRect.rect;
				// Only the height follows the items area; the background keeps its current width.
				new_size.height = ItemsRect.rect.height;
				BackgroundRect.sizeDelta = new Vector2(new_size.width, new_size.height);
				BackgroundRect.gameObject.SetActive(true);
			}
			else
			{
				BackgroundRect.gameObject.SetActive(false);
			}
		}
	}

	public void SetItemVisible(InfoItemBase item, bool visible)
	{
		Dirty = true;
		item.gameObject.SetActive(visible);

	}

	public void RemoveItem(InfoItemBase item)
	{
		Dirty = true;
		InfoItems.Remove(item);
		GameObject.Destroy(item.gameObject);
	}

	public InfoItemTargeting AddTargetingInfo(string attacker_text, string defender_text, string weaknesses, string resistances)
	{
		InfoItemTargeting item = CreateInfoItem(TargetingInfoPrefab);
		item.AttackerText.text = attacker_text;
		item.DefenderTexts = new List<string>();
		item.DefenderTexts.Add(defender_text);
		// Empty weakness and resistance strings are left out, so the cycle holds one to three
		// texts, and it starts with the defender text set just below.
		if(weaknesses != string.Empty)
		{
			item.DefenderTexts.Add(weaknesses);
		}
		if(resistances != string.Empty)
		{
			item.DefenderTexts.Add(resistances);
		}
		item.DefenderText.text = defender_text;
		return item;
	}

	public InfoItemSimple AddAdditionalTargetingInfo(string text)
	{
		InfoItemSimple item = CreateInfoItem(TargetingAdditionalInfoPrefab);
		item.Text.text = text;
		return item;
	}

	public InfoItemSimple AddPlayerTurnInfo(Combatant combatant)
	{
		InfoItemSimple item = CreateInfoItem(PlayerTurnInfoPrefab);
		// The line is filled only when the row, its text, the combatant and the localisation
		// manager all exist. Rich-text colour tags show the upper-cased name in green and the
		// localised prompt in cyan.
		if(item && item.Text &&  combatant && Singleton<LocalisationManager>.Instance)
		{
			item.Text.text = "<color=#00ff00ff>" + combatant.Title.ToUpper() + ":</color> <color=#00ffffff>" + Singleton<LocalisationManager>.Instance.GetLocalisedText("Time to make your move!") + "</color>";
		}
		return item;
	}

	T CreateInfoItem<T>(T prefab) where T: InfoItemBase
	{
		Dirty = true;
		return null;
	}


}
