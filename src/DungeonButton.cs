/*
 * Fills a dungeon button from the assigned Dungeon. Open dungeons show "Complete" or "New" and get
 * a click handler that starts the dungeon; closed ones show the locked icon and the "Locked" label
 * and get no handler.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class DungeonButton : MonoBehaviour
{
	public TextMeshProUGUI title;
	public TextMeshProUGUI inset;
    public Image dungeonImage;

	public Dungeon Dungeon
	{
		set
		{
			title.text = value.dungeonName;

            // Openness is checked against the DungeonFlow difficulty at the moment of assignment.
            if (Singleton<DungeonManager>.Instance.IsDungeonOpen(value, Singleton<DungeonFlow>.Instance.Difficulty))
            {             
				if (Singleton<Session>.Instance.Player.HasCompletedDungeon(value))
				{
					inset.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("Complete");
				}
				else
				{
					inset.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("New");
				}

				// Listeners are added without clearing existing ones, so each assignment of an
				// open dungeon adds another handler.
				GetComponent<Button>().onClick.AddListener(() => {
					Singleton<DungeonFlow>.Instance.Dungeon = value;
					// Challenge dungeons run in Challenge mode and all others in Campaign. Dungeon
					// and mode are set before StartDungeonCrawl and StartDungeon so both calls see
					// them.
					Singleton<DungeonFlow>.Instance.GameMode = value.IsChallengeDungeon ? DungeonFlow.EGameMode.Challenge : DungeonFlow.EGameMode.Campaign;
					Singleton<FrontEnd>.Instance.StartDungeonCrawl();
					Singleton<DungeonFlow>.Instance.StartDungeon();
				});
			}
			else
			{
                dungeonImage.sprite = Singleton<FrontEnd>.Instance.lockedDungeonIcon;

                inset.text = Singleton<LocalisationManager>.Instance.GetLocalisedText("Locked");
			}
		}
	}
}
