/*
 * Shows one combatant as a row in a filterable list. SetCombatant stores the combatant and its
 * owning ActionDebuggerCharacter and wires the button to select it by index, and Update then shows
 * or hides the row each frame from the owner's filter text.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ActionDebuggerCharacterListItem : MonoBehaviour
{		
	public TextMeshProUGUI title;
	public Image bg;
	public Button button;
	public Color selectedColor;
	public Color unselectedColor;

	public int combatantIndex{get;set;}
	public Combatant combatant{get;set;}
	public ActionDebuggerCharacter character{get;set;}
	
	LayoutElement layout;
	CanvasGroup canvas;
	float DefaultHeight;
		
	// Use this for initialization
	void Awake () 
	{
		layout = GetComponent<LayoutElement>();
		canvas = GetComponent<CanvasGroup>();
		
		DefaultHeight = layout.preferredHeight;
		
		bg.color = unselectedColor;
	}
	
	void Update()
	{
		// Rows are left alone until SetCombatant has supplied an owner.
		if(character)
		{
			if(character.CombatantFilterText.text == string.Empty 
				|| title.text.ToLower().Contains(character.CombatantFilterText.text.ToLower())
				|| combatant.Title.Localise().ToLower().Contains(character.CombatantFilterText.text.ToLower()))
			{
				layout.preferredHeight = DefaultHeight;
				canvas.alpha = 1;
			}
			else
			{
				// Collapsing height and alpha hides the row without deactivating it, so its Update
				// keeps running and the row returns when the filter changes.
				layout.preferredHeight = 0;
				canvas.alpha = 0;
			}
		}
	}

	public void SetCombatant(int i, Combatant c, ActionDebuggerCharacter adc)
	{
		combatantIndex = i;
		combatant = c;
		character = adc;

		title.text = c.Title.Localise();
        title.text = c.name;

		// Clearing first keeps repeated SetCombatant calls from stacking select handlers.
		button.onClick.RemoveAllListeners();
		button.onClick.AddListener(()=>
		{
			character.SelectCharacter(combatantIndex);
		});
	}
}
