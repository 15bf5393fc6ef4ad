/*
 * Removes status effects from the object it is applied to and builds the localisation key for its
 * description. OnApply walks the active effects on the target's EffectTarget. When CuredEffects is
 * empty it terminates every effect whose type CardManager lists as curable; otherwise it
 * terminates only the listed types. DestroyMode and TextTag are passed to each Terminate call.
 * Saving and loading the config copy the CuredEffects list instead of sharing it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ステータス異常を治す能力
/// TagetがCombatantの場合はCombatantの状態異常を
/// TargetがCardの場合はCardの状態異常を治療する
/// </summary>
public class Cure : CardEffectBase {

	//================================================================
	// Data
	//================================================================
	private class CureConfig : CardEffectBaseConfig {
		public List<Card.ECardEffect> curedEffects;
		public EStatusEffectDestroyMode destroyMode;
		public string textTag;
	}


	//================================================================
	// Member
	//================================================================
	public List<Card.ECardEffect>	CuredEffects;
	public EStatusEffectDestroyMode DestroyMode;
	[Tooltip("The floaty text to display when cured")]
	public string					TextTag; //<- ステータス異常を治療した時により消えたステータス異常を画面に浮かべるテキスト


	//================================================================
	// Function
	//================================================================
	public override void GetConfig(ref ConfigBase o) {
		if(o == null) o = new CureConfig();
		base.GetConfig (ref o);
		CureConfig config = o as CureConfig;
		config.curedEffects = new List<Card.ECardEffect>(CuredEffects);
		config.destroyMode = DestroyMode;
		config.textTag = TextTag;
	}
	
	public override void LoadConfig(object o) {
		base.LoadConfig (o);
		CureConfig config = o as CureConfig;
		CuredEffects = new List<Card.ECardEffect>(config.curedEffects);
		DestroyMode = config.destroyMode;
		TextTag = config.textTag;
	}
	
	public override void ApplyConfigPatches() {
		if(ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CureConfig>(this);
	}

	public override void OnApply (GameObject target) {
		base.OnApply (target);

		EffectTarget effectTarget = target.GetComponent<EffectTarget>();
		// Targets that have no EffectTarget are left untouched.
		if ( effectTarget ) {
			List<CardEffectBase> effects = effectTarget.GetActiveEffectsOfType<CardEffectBase>(false);
			foreach ( CardEffectBase effect in effects ) {
				// Cure All Effect of type
				if (CuredEffects.Count == 0 && CardManager.Instance.CurableEffects.Contains(effect.StatusEffectType)) {
					effect.Terminate( DestroyMode , TextTag, null );	//治療フラグが立っている場合はここでTerminate
				}

				// Cure only selected effects
				if (CuredEffects.Contains(effect.StatusEffectType)) {
					effect.Terminate( DestroyMode , TextTag, null );
				}
			}
		}
	}

	public override string GetEffectInfo (Targeting targeting, int level, bool active, bool maxed_out = false)
	{
		Charge charge = GetComponent<Charge>();
		// When a Charge component sits on the same object, the base class builds the description
		// instead.
		if (charge == null) {
			CombatantTargeting combatantTargeting = targeting as CombatantTargeting;
			//skills
			if ((combatantTargeting) && (combatantTargeting.TargetMode == Targeting.ETargetMode.Multi)) {
				if (CuredEffects.Count > 1) {
					return "HERO_ABILITY_EFFECT_CURE_ALL_ALLIES".Localise();
				}
			}

			string text = "EFFECT";
			// The key is built from parts. One cured effect X under combatant targeting gives
			// EFFECT_X_CURE_COMBATANT, and an empty list under card targeting gives
			// EFFECT_CURE_ALL_CARD.
			if (CuredEffects.Count == 0 || CuredEffects.Count > 1)
				text += "_CURE_ALL";
			else {
				foreach (Card.ECardEffect curableEffect in CuredEffects) {
					text += "_" + curableEffect.ToString().ToUpper();
				}
				text += "_CURE";
			}

			CardTargeting cardTargeting = targeting as CardTargeting;
			if (combatantTargeting)
				text += "_COMBATANT";
			else if (cardTargeting)
				text += "_CARD";

			return text.Localise();
		} else {
			return base.GetEffectInfo(targeting, level, active);
		}
	}
}
