/*
 * Shows one card as an entry in an action debugger list. SetCard binds the card and its owning
 * character, and wires the button to select that card. Each frame, Update highlights the entry
 * when it is selected and hides it when the filter text does not match.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ActionDebuggerCard : MonoBehaviour 
{
    public Card card {get;set;}
    public ActionDebuggerCharacter character {get;set;}

    public TextMeshProUGUI title;
    public Image bg;

    public Button button;
    public Color selectedColor;
	public Color unselectedColor;

    LayoutElement layout;
    CanvasGroup canvas;

    private float DefaultHeight;

    void Awake()
    {
        layout = GetComponent<LayoutElement>();
        canvas = GetComponent<CanvasGroup>();
        DefaultHeight = layout.preferredHeight;
    }

    void Update()
	{
		if(character) {
			bg.color = (character.SelectedCard == card) ? selectedColor : unselectedColor;

			// The match ignores case and checks both the localised title and the object name. An
			// empty filter shows every entry.
			if(character.CardFilterText.text == string.Empty
                || title.text.ToLower().Contains(character.CardFilterText.text.ToLower())
                || card.gameObject.name.ToLower().Contains(character.CardFilterText.text.ToLower()))
			{
				layout.preferredHeight = DefaultHeight;
				canvas.alpha = 1f;
			}
			else
			{
				// Zero height collapses the entry out of the layout, and zero alpha hides it.
				// DefaultHeight is cached in Awake so the entry can be restored.
				layout.preferredHeight = 0f;
				canvas.alpha = 0f;
			}
		}
	}
    
    public void SetCard(Card c, ActionDebuggerCharacter adc)
	{
		card = c;
		character = adc;
		title.text = c.Title.Localise();
		// Clears earlier handlers so rebinding never stacks several selection callbacks on one
		// button.
		button.onClick.RemoveAllListeners();
		button.onClick.AddListener(() =>
		{
			character.SetSelectedCard(card);
		});
	}
}
