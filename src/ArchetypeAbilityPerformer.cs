/*
 * Abstract base for archetype ability components, giving them a config round trip, a persistent
 * unique Id, per-round trigger tracking and shared description builders. Subclasses create their
 * own config type when GetConfig receives null and then call the base, which keeps the existing
 * object. Awake applies config patches through the subclass override and resets round tracking.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class ArchetypeAbilityPerformer : MonoBehaviour, IConfigResource
{
    protected class ArchetypeAbilityPerformerConfig : ConfigBase
    {
    }

    /// <summary>
    ///     The ArchetypeAbility configuration for this Card.
    /// </summary>
    public ArchetypeAbility Ability { get; set; }

    /// <summary>
    ///     Get the unique Id for this card.
    /// </summary>
    public string Id { get { return this.configId == null ? null : this.configId.Value; } }

    /// <summary>
    /// A config object is created only when none is passed, so a subclass that allocated its
    /// derived config first keeps that type.
    /// </summary>
    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ArchetypeAbilityPerformerConfig();
        }

        var config = (o as ArchetypeAbilityPerformerConfig);
    }

    public virtual void LoadConfig(object o)
    {
        var config = (o as ArchetypeAbilityPerformerConfig);
    }

    /// <summary>
    ///     Apply Config Patches after an Archetype's CardEffects are modified.
    /// </summary>
    public abstract void ApplyConfigPatches();

    /// <summary>
    ///     Get the description of the Archetype Ability.
    /// </summary>
    /// <param name="prev_level">Previous level. -1 if there is no previous level.</param>
    /// <param name="new_level">New level</param>
    public abstract List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level);

    [SerializeField] private ConfigId configId;

    /// <summary>
    ///     Override the unique Id for this card. Generates a new unique Id.
    /// </summary>
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new component
    /// gets its own Id.
    /// </summary>
    protected virtual void Reset()
    {
        ResetId();
    }

    /// <summary>
    /// Patches run when the component is created, before the ability is used. LastRoundTriggeredFor
    /// starts at -1 so rounds 0 and above read as not yet triggered.
    /// </summary>
    private void Awake()
    {
        ApplyConfigPatches();
        LastRoundTriggeredFor = -1;
    }

    int LastRoundTriggeredFor { get; set; }
    public bool HasTriggeredForRound(int round)
    {
        // A round counts as triggered when it is at or before the last recorded one: after
        // TriggerForRound(3), rounds 2 and 3 return true and round 4 returns false.
        return LastRoundTriggeredFor >= round;
    }
    public void TriggerForRound(int round)
    {
        // The value is overwritten, not maxed, so recording an earlier round lowers the mark.
        LastRoundTriggeredFor = round;
    }

    /// <summary>
    /// Appends entries for the card's effects whose permanent flag matches, inactive children
    /// included.
    /// </summary>
    public void GetEffectsDescription(ref List<KeyValuePair<string, string>> result, bool permanent, Card card, int prev_level, int new_level)
    {
        CardEffectBase[] effects = card.GetComponentsInChildren<CardEffectBase>(true);
        foreach (var effect in effects)
        {
            if (effect.permanent != permanent) continue;

            string title = effect.Title;
            string percentChance = string.Empty;
            // Get an effect's perk chance through their perk activator.
            var activator = card.GetComponent<PerkActivator>();
            if (activator)
            {
                var perk = effect.GetComponent<Perk>();
                if (perk)
                {
                    percentChance = string.Format("{0}%", activator.GetProbability(0));
                    result.Add(new KeyValuePair<string, string>(title, percentChance));
                    continue;
                }
            }

            var cardLevelUp = effect as ICardLevelUp;
            if (cardLevelUp != null)
            {
                // Negative prev_level shows only the new value, a change shows old and new joined
                // by a sprite tag, and an unchanged value shows the old text.
                if (prev_level >= 0)
                {
                    var prevText = cardLevelUp.GetLevelValueDescription(prev_level);
                    var newText = cardLevelUp.GetLevelValueDescription(new_level);
                
                    if (prevText != newText)
                    {
                        if (percentChance == string.Empty)
                        {
                            result.Add(new KeyValuePair<string, string>(title, string.Format("{0} <sprite=6> {1}", prevText, newText)));
                        }
                        else
                        {
                            result.Add(new KeyValuePair<string, string>(title, string.Format("{2}\n{0} <sprite=6> {1}", prevText, newText, percentChance)));
                        }
                    }
                    else
                    {
                        if (percentChance == string.Empty)
                        {
                            result.Add(new KeyValuePair<string, string>(title, string.Format("{0}", prevText)));
                        }
                        else
                        {
                            result.Add(new KeyValuePair<string, string>(title, string.Format("{1}\n{0}", prevText, percentChance)));
                        }
                    }
                }
                else
                {
                    if (percentChance == string.Empty)
                    {
                        result.Add(new KeyValuePair<string, string>(title, string.Format("{0}", cardLevelUp.GetLevelValueDescription(new_level))));
                    }
                    else
                    {
                        result.Add(new KeyValuePair<string, string>(title, string.Format("{1}\n{0}", cardLevelUp.GetLevelValueDescription(new_level), percentChance)));
                    }
                }
            }

            // An Interrupt with a non-empty title also adds a title-only entry, so an effect that
            // is both level-scaled and an interrupt appears twice.
            var interrupt = effect as Interrupt;
            if (interrupt && interrupt.Title != string.Empty)
            {
                result.Add(new KeyValuePair<string, string>(title, string.Empty));
            }
        }
    }

    /// <summary>
    /// Entries come in a fixed order: non-permanent effects, then at most one charge line, then
    /// permanent effects. A null or destroyed card gives an empty list.
    /// </summary>
    public List<KeyValuePair<string, string>> GetCardDescription(Card card, int prev_level, int new_level)
    {
        var result = new List<KeyValuePair<string, string>>();
        if (card)
        {
            // Get Base Effects Info
            GetEffectsDescription(ref result, false, card, prev_level, new_level);


            CardEffectBase[] effects = card.GetComponentsInChildren<CardEffectBase>(true);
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

            // Get Permanent Effects
            GetEffectsDescription(ref result, true, card, prev_level, new_level);
        }
        return result;
    }
}
