/*
 * Shows a localised floating text when the effect is applied, either over the affected combatant
 * or over the effect's Owner. GetConfig and LoadConfig copy OnTarget and Text to and from a
 * private config object, and TextColor is not part of that config. The effect adds nothing to card
 * descriptions and does no work when it finishes.
 */
using UnityEngine;

/// <summary>
/// キャラクターの上にテキストを表示する為のコンポーネント
/// </summary>
[AddComponentMenu("Card/Effects/Create Floaty Text")]
[RequireComponent(typeof(Targeting))]
public class CreateFloatyText : CardEffectBase {

	//================================================================
	// Data
	//================================================================
	private class CreateFloatyTextConfig : CardEffectBaseConfig {
		public bool onTarget;
		public string text;
	}


	//================================================================
	// Member
	//================================================================
	public bool OnTarget;
	public string Text;
	/// <summary>
	/// GetConfig does not save this field, so loading a config leaves it at its current value.
	/// </summary>
	public Color TextColor = Color.white;


	//================================================================
	// Function
	//================================================================
	public override void GetConfig(ref ConfigBase o) {
		if(o == null) o = new CreateFloatyTextConfig();
		base.GetConfig (ref o);
		
		CreateFloatyTextConfig config = o as CreateFloatyTextConfig;
		config.onTarget = OnTarget;
		config.text = Text;
	}

	public override void LoadConfig(object o) {
		base.LoadConfig (o);
		
		CreateFloatyTextConfig config = o as CreateFloatyTextConfig;
		OnTarget = config.onTarget;
		Text =  config.text;
	}
	
	public override void ApplyConfigPatches() {
		if(ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CreateFloatyTextConfig>(this);
	}
	
	public override void OnApply (GameObject target) {
		base.OnApply (target);
		// With OnTarget set, the combatant for the floater is searched in this order: a Combatant
		// on the target, then the Owner of a Card on the target, then a Combatant on a parent. If
		// none of them matches, no text is shown.
		if (OnTarget) {
			Combatant targetCombatant = target.GetComponent<Combatant> ();
			if (targetCombatant) {
				CombatantLog.CreateFloater(Game.FloatyTextType.Generic, targetCombatant, Text.Localise());
			} else {
				// check if we have a card instead
				Card targetCard = target.GetComponent<Card> ();
				if (targetCard) {
					CombatantLog.CreateFloater(Game.FloatyTextType.Generic, targetCard.Owner, Text.Localise());
				} else {
					targetCombatant = target.GetComponentInParent<Combatant> ();
					if (targetCombatant) { // Solves text appearing on bug for skills with proximity costs
						CombatantLog.CreateFloater(Game.FloatyTextType.Generic, targetCombatant, Text.Localise());
					}
				}
			}
		} else {
			// Without OnTarget the text goes over this effect's own Owner, and nothing is shown
			// when there is no Owner.
			if (Owner) {
				CombatantLog.CreateFloater (Game.FloatyTextType.Generic, Owner, Text.Localise ());
			}
		}
	}

	public override string GetEffectInfo (Targeting targeting, int level, bool active, bool maxed_out = false) {
		return string.Empty;
	}

	public override void OnFinished () {
	}
}
