using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// Level picker: one button per scene name in Dungeons, and the selected scene is loaded on
/// request.
/// </summary>
public class DungeonLoader : MonoBehaviour {

	public static DungeonLoader Instance;
	public GameObject ButtonPrefab;
	public LayoutGroup LevelsPanel;
	public List<string> Dungeons;
	int SelectedDungeon;
	List<Button> DungeonButtons = new List<Button>();

	// Use this for initialization
	void Start () {
		Instance = this;
		if (LevelsPanel)
		{
			int i = 0;
			foreach (var dungeon in Dungeons)
			{
				// create the button
				var buttonGo = Instantiate(ButtonPrefab);
				buttonGo.transform.SetParent(LevelsPanel.transform, false);
				// update the button text
				var button = buttonGo.GetComponent<Button>();
				if (button) 
				{
                    DungeonButtons.Add(button);
					var text = buttonGo.GetComponentInChildren<TMPro.TextMeshProUGUI>();
					if (text)
					{
						text.text = dungeon;
					}
					// add an action closure so the button calls SelectDungeon (with updated i)
					int copy_i = i; 
					button.onClick.AddListener(() => { SelectDungeon(copy_i); });
				}
				i ++;
			}
            // Highlights the default selection, index 0, before any click.
            UpdateDungeonSelection();
		}
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    /// <summary>
    /// Dungeon button pressed, select dungeon for this dungeon_i
    /// </summary>
	public void SelectDungeon(int dungeon_i)
	{
        SelectedDungeon = dungeon_i;
        UpdateDungeonSelection();
	}

    /// <summary>
    /// Update the highlight colors of the dungeon buttons
    /// </summary>
    private void UpdateDungeonSelection()
    {
        for (int i=0; i<DungeonButtons.Count; i++)
        {
            var colors = DungeonButtons[i].colors;
            if (i == SelectedDungeon) colors.normalColor = Color.white;
            else colors.normalColor = Color.gray;
            DungeonButtons[i].colors = colors;
        }
    }

    /// <summary>
    /// Load the dungeon selected at the level selector
    /// </summary>
    public void LoadLevel()
    {
        // Single mode replaces everything, then the dungeon scene is added on top; swapping the
        // order would unload the dungeon.
        SceneManager.LoadScene("gff_hybrid_double_trouble"); // make sure /gameplay/gff_hybrid is loaded
        SceneManager.LoadScene(Dungeons[SelectedDungeon], LoadSceneMode.Additive);
    }
    
    /// <summary>
    /// Back to front end loader
    /// </summary>
    public void QuitToFrontend()
    {
        SceneManager.LoadScene("LevelSelector");
    }
}
