/*
 * Fills one entry of the go-to-dungeon list for a location: arena, survival level, store purchase
 * or a dungeon with enemy element icons and earned stars; Go hands the stored location back to the
 * parent UI.
 */
using UnityEngine;

public class GoToDungeonButton : MonoBehaviour
{
	public TMPro.TextMeshProUGUI title;

	public UnityEngine.UI.Image[] elementIcons;
	public GameObject elementsAndStars;

	public GameObject stars;
	public UnityEngine.UI.Image[] starIcons;

	GoToRelevantDungeonUI.LocationEntry location;
	GoToRelevantDungeonUI parentUI;

	public void Init(GoToRelevantDungeonUI.LocationEntry loc, GoToRelevantDungeonUI parent_ui)
	{
		location = loc;
		parentUI = parent_ui;

		// Every icon is cleared first so only the ones set below stay visible.
		for (int i = 0; i < elementIcons.Length; ++i)
		{
			elementIcons[i].sprite = null;
			elementIcons[i].gameObject.SetActive(false);
		}

		elementsAndStars.SetActive(false);
		stars.SetActive(false);
		if (loc.pit)
		{
			title.text = "MS_ARENA".Localise();
		}
		else if (loc.catacombs)
		{
			title.text = string.Format("{0} - {1}", "MS_SURVIVAL".Localise(), Catacombs.Instance.levels[loc.catacombs_level].name.Localise());
		}
		else if (loc.buyMaterial || loc.buyFeeders)
		{
			title.text = "QS_BUY_IN_STORE".Localise();
		}
		else if (loc.dungeon)
		{
			elementsAndStars.SetActive(true);
			stars.SetActive(true);

			// The title joins the name of the open sequence containing this dungeon with the
			// dungeon's difficulty-specific name.
			DungeonSequence parentSequence = DungeonManager.Instance.OpenDungeonSequences.Find( (x) => x.dungeons.Find(y => y.Id == loc.dungeon.Id) != null);
			title.text = string.Format("{0} {1}", parentSequence.GetDisplayName(), parentSequence.GetDisplayName(loc.dungeon, loc.difficulty));

			for (int i = 0; i < elementIcons.Length; ++i)
			{
				if(i < loc.dungeon.EnemyElements.Count)
				{
					elementIcons[i].sprite = CardManager.Instance.GetElementIcon(loc.dungeon.EnemyElements[i]);
					elementIcons[i].gameObject.SetActive(true);
				}
			}


			int starsEarned = Session.Instance.Player.GetDungeonStars(loc.dungeon);

			int lastStar = -1;
			for (int i = 0; i < 3; ++i)
			{
				// Stars form a bit field with three bits per difficulty: bits 0-2 for other
				// difficulties, 3-5 for elite, 6-8 for epic; e.g. elite with starsEarned 0b011000
				// gives lastStar 1.
				int starFlag = (1 << i);
				if (loc.difficulty == DungeonBase.EDungeonDifficulty.ELITE)
				{
					starFlag <<= 3;
				}
				else if (loc.difficulty == DungeonBase.EDungeonDifficulty.EPIC)
				{
					starFlag <<= 6;
				}
				if ((starFlag & starsEarned) == 0)
				{
					// Counting stops at the first missing star, so only stars consecutive from the
					// first count.
					break;
				}
				lastStar = i;
			}

			for (int i = 0; i < starIcons.Length; ++i)
			{
				// lastStar is the index of the last consecutive star, so -1 hides every icon.
				starIcons[i].gameObject.SetActive(i <= lastStar);
			}
		}
	}


	public void Go()
	{
		parentUI.Go(location);
	}
}
