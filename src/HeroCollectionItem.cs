/*
 * Shows one hero's portrait, element icon, level text, experience bar and alert badge. Assigning
 * Archetype copies its sprites and calls Refresh, which recomputes the level and bar and asks the
 * caller-supplied alertActivator whether to show the badge. AnimateLevelUp has iTween feed a
 * fractional level into UpdateLevel on each tween update: the whole part is the level and the
 * fraction is the bar fill. UpdateLevel shows a level-up or level-capped banner, and Invoke hides
 * it two seconds later.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class HeroCollectionItem : MonoBehaviour {
	
	public Image Icon;
	public Image IconDesat;
	public Image ElementIcon;
	public TextMeshProUGUI HeroLevel;
	public Image LevelBar;
	public UIDesaturate Desaturate;
	public UIShowHide LevelUp;
	public GameObject levelGroup;
	
	public bool showMaxLevel;
	
	public Image healthBar;
	public GameObject healthBarParent;

	public GameObject levelBarParent;

	public GameObject alertBadge;

	public Image rating;
	public Sprite ratingHigh;
	public Sprite ratingLow;

	private Archetype _Archetype;
	public Archetype Archetype {
		get {
			return _Archetype;
		}
		set {
			_Archetype = value;
			// A null value is stored, but the previous sprites stay and Refresh is not called.
			if (_Archetype)
			{
				Icon.sprite = _Archetype.archetypeIcon;
					
					if (IconDesat)
					{
						IconDesat.sprite = _Archetype.archetypeIcon;
					}

				// Only the first element picks the icon.
				if (_Archetype.elements.Count > 0)
				{
					Card.ECardElement element = _Archetype.elements[0];
					// A Neutral hero keeps the existing sprite.
					if (element != Card.ECardElement.Neutral)
					{
						ElementIcon.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].ElementIcon;
					}
				}
				
				Refresh();
			}
		}
	}

	public System.Func<bool> alertActivator;
	public System.Func<float> coolDownCallback;

	private float PreviousLevel;

	public void Refresh ()
	{
		// Nothing happens unless both text and bar are assigned; past this check, Archetype must
		// already be set.
		if (HeroLevel && LevelBar)
		{
			if (showMaxLevel)
			{
				// Levels are zero-based internally, so Level 4 with a cap of 9 displays "5/10".
				HeroLevel.text = string.Format("{0} {1}/{2}", "CM_LEVEL".Localise(), Archetype.Level+1, Singleton<Session>.Instance.Player.ArchetypeLevelCap+1);
			}
			else
			{
				HeroLevel.text = (Archetype.Level+1).ToString();
			}
			// The float casts prevent integer division; for example, 30 of 120 experience gives a
			// fill of 0.25 instead of 0.
			float val = ((float)Archetype.Experience)/(float)(Archetype.GetExperienceToNextLevel(Archetype.Level));
			LevelBar.fillAmount = val;

			if (alertBadge)
			{
				// The badge is evaluated only when Refresh runs, not every frame.
				if (alertActivator != null)
				{
					alertBadge.SetActive(alertActivator());
				}
				else
				{
					alertBadge.SetActive(false);
				}
				
			}
		}
	}

	public void RateAgainstElements(List<Card.ECardElement> elements)
	{
		// r stays 0 without an archetype, which hides the rating.
		int r = 0;
		if (Archetype)
		{
			r = Archetype.RateAgainstElements(elements);
		}

		rating.gameObject.SetActive(true);

		if (r > 0)
		{
			rating.sprite = ratingHigh;
		}
		else if (r < 0)
		{
			rating.sprite = ratingLow;
			
		}
		else
		{
			rating.gameObject.SetActive(false);
		}
	}
	
	public void AnimateLevelUp(float from, float to, float time, float delay)
	{
		// Seeding PreviousLevel with the start value keeps the first update from raising the
		// banner.
		PreviousLevel = from;
		UpdateLevel(from);
		iTween.ValueTo(gameObject, iTween.Hash(
				"from", from,
				"to", to,
				"easetype", iTween.EaseType.easeOutQuad,
				"time", time,
				"delay", delay,
				"onupdate", "UpdateLevel"
		));
	}
	private void UpdateLevel(float new_level)
	{
		// For example, 3.4 gives level 3 and a bar filled to 0.4.
		int level = (int)Mathf.Floor(new_level);
		float xp = new_level - level;
		// Values past the displayed cap clamp to it with a full bar; if the level-up banner is up,
		// its text switches to the capped message 0.1 seconds later.
		if (level > Singleton<Session>.Instance.Player.ArchetypeLevelCap+1)
		{
			xp = 1f;
			level = Singleton<Session>.Instance.Player.ArchetypeLevelCap+1;
			
			if (LevelUp.GetState() == UIShowHide.EState.Showing)
			{
				Invoke("DisplayLevelCapped", 0.1f);
			}
		}
		HeroLevel.text = level.ToString();
		LevelBar.fillAmount = xp;
		
		// Only the whole part is compared, so the banner fires when the tween crosses an integer,
		// such as 3.9 to 4.1.
		if (level > (int)Mathf.Floor(PreviousLevel))
		{
			LevelUp.GetComponentInChildren<TextMeshProUGUI>().text = "LEVEL_UP".Localise();
			LevelUp.Show();
			Invoke ("HideLevelUp", 2f);
		}
		PreviousLevel = new_level;
	}

	private void DisplayLevelCapped()
	{
		var text = LevelUp.GetComponentInChildren<TextMeshProUGUI>();
		if (text)
		{
			text.text = "LEVEL_CAPPED".Localise();
		}
		LevelUp.Show();
		Invoke ("HideLevelUp", 2f);
	}
	
	private void HideLevelUp()
	{
		LevelUp.Hide();
	}
	
	void Start () {
	
	}
	
	void Update () {
	}
}
