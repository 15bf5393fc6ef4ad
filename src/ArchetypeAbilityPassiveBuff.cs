/*
 * Describes and applies a passive buff whose effects live on child components. GetDescription
 * turns those effects into title/value pairs for level-up display. ApplyToTargets resolves targets
 * through child Targeting components, casting from Combatant, and hands this performer to each
 * targeted combatant not already affected by the same ability. Only applyEachRound round-trips
 * through the config.
 */
using System.Collections.Generic;

public class ArchetypeAbilityPassiveBuff : ArchetypeAbilityPerformer
{
    public Combatant Combatant { get; set; }
    public bool skipFirstRound;
    public bool applyEachRound;

    private class ArchetypePassiveBuffConfig : ArchetypeAbilityPerformerConfig
    {
        public bool applyEachRound;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ArchetypePassiveBuffConfig();
        }

        base.GetConfig(ref o);
        var config = (o as ArchetypePassiveBuffConfig);
        config.applyEachRound = applyEachRound;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var config = (o as ArchetypePassiveBuffConfig);
        applyEachRound = config.applyEachRound;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ArchetypePassiveBuffConfig>(this, false);
        }
    }

    public override List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
    {
        var result = new List<KeyValuePair<string, string>>();
        // Inactive children are included, so disabled effects still appear in the description.
        CardEffectBase[] effects = this.GetComponentsInChildren<CardEffectBase>(true);
        foreach (var effect in effects)
        {
            var cardLevelUp = effect as ICardLevelUp;
            if (cardLevelUp != null)
            {
                // A negative prev_level means there is no previous level, so only the new value is
                // shown. Otherwise a changed value reads as old and new joined by a sprite tag,
                // e.g. "10 <sprite=6> 15", and an unchanged one as the old text alone.
                if (prev_level >= 0)
                {
                    var prevText = cardLevelUp.GetLevelValueDescription(prev_level);
                    var newText = cardLevelUp.GetLevelValueDescription(new_level);

                    if (prevText != newText)
                    {
                        result.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0} <sprite=6> {1}", prevText, newText)));
                    }
                    else
                    {
                        result.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0}", prevText)));
                    }
                }
                else
                {
                    result.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0}", cardLevelUp.GetLevelValueDescription(new_level))));
                }
            }
            else if (effect.InfoOverride != null && effect.InfoOverride != string.Empty)
            {
                result.Add(new KeyValuePair<string, string>(effect.InfoOverride.Localise(), string.Empty));
            }
        }

        // A second pass adds at most one charge line: it takes the first non-permanent effect
        // whose Charge yields a non-empty key or value, then stops.
        foreach (var effect in effects)
        {
            if (!effect.permanent)
            {
                var charge = effect.GetComponent<Charge>();
                if (charge)
                {
                    var pair = charge.GetLevelUpDescription(prev_level, new_level);
                    if (pair.Key != string.Empty || pair.Value != string.Empty)
                    {
                        result.Add(pair);
                        break;
                    }
                }
            }
        }

        // The each-round note always comes last, after the effect and charge lines.
        if (applyEachRound)
        {
            result.Add(new KeyValuePair<string, string>("APPLY_EACH_ROUND".Localise(), string.Empty));
        }
        return result;
    }

    public void ApplyToTargets()
    {
        // Apply the buff to all targetted combatants that don't already have this passive/ability
        var targets = this.GetComponentsInChildren<Targeting>();
        foreach (var targeting in targets)
        {
            // Caster is set and the cache cleared before GetTargets, so targets are recomputed for
            // the current Combatant instead of reusing an earlier result.
            targeting.Caster = Combatant;
            targeting.ClearCachedTargets();
            var results = targeting.GetTargets();
            foreach (var effectOwner in results)
            {
                if (effectOwner)
                {
                    var combatant = effectOwner.GetComponent<Combatant>();
                    if (combatant)
                    {
                        // An active effect carrying the same ability Id means the buff is already
                        // present, so it is not added twice; this.Ability must be set for the
                        // comparison.
                        bool found = false;
                        var effects = combatant.GetActiveEffectsOfType<CardEffectBase>(false);
                        foreach (var e in effects)
                        {
                            if (e.Ability && e.Ability.Id == this.Ability.Id)
                            {
                                found = true;
                            }
                        }
                        if (!found)
                        {
                            combatant.AddPassiveBuff(this, this.Ability.Level);
                        }
                    }
                    else
                    {
                        APPDebug.LogError(APPDebug.Category.Any, "Non-combatant targeting not supported in passive buffs currently");
                    }
                }
            }
        }
    }
}
