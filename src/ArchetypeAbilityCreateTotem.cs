/*
 * Implements an ability performer that spawns a totem combatant beside its owner and describes how
 * the totem scales with level. Its config extends the base performer config with a combatant id
 * and a card id, and GetConfig and LoadConfig convert between those ids and the prefab and card
 * references. GetDescription turns the totem's health and the card's levelled effects into
 * label/value pairs for display. CreateTotem finds the owner's slot, instantiates the prefab and
 * places it in a free totem slot at the ability's level with an AI attached.
 */
using UnityEngine;
using System.Collections.Generic;

public class ArchetypeAbilityCreateTotem : ArchetypeAbilityPerformer
{
    public Combatant CombatantPrefab;
    public Card TotemCard;

    private Combatant Combatant;

    private class ArchetypeAbilityCreateTotemConfig : ArchetypeAbilityPerformerConfig
    {
        public string combatantID;
        public string cardID;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        // A config supplied by the caller is reused, so this derived type is created only when
        // none is passed; base.GetConfig then fills the shared fields.
        if (o == null)
        {
            o = new ArchetypeAbilityCreateTotemConfig();
        }
        base.GetConfig(ref o);
        var config = o as ArchetypeAbilityCreateTotemConfig;
        // A missing prefab or card keeps the config's id.
        config.combatantID = this.CombatantPrefab != null ? this.CombatantPrefab.Id : config.combatantID;
        config.cardID = this.TotemCard != null ? this.TotemCard.Id : config.cardID;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        // o must be this derived config type, or config is null and the id reads throw.
        var config = o as ArchetypeAbilityCreateTotemConfig;
        TotemCard = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(config.cardID);
        if (TotemCard == null)
        {
            APPDebug.LogError(APPDebug.Category.ARCHETYPE, "Cannot find card with ID " + config.cardID);
        }
        // Missing card or combatant ids are logged, and the references are left null.
        CombatantPrefab = Singleton<ConfigResourceManager>.Instance.GetResource<Combatant>(config.combatantID);
        if (CombatantPrefab == null)
        {
            APPDebug.LogError(APPDebug.Category.ARCHETYPE, "Cannot find combatant with ID " + config.combatantID);
        }
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ArchetypeAbilityCreateTotemConfig>(this, false);
        }
    }

    /// <summary>
    /// A negative prev_level means there is no previous level, so values are shown for new_level
    /// alone. For example, prev_level 1 and new_level 2 give a value like "40 -&gt; 55" under the
    /// TOTEM_HEALTH label.
    /// </summary>
    public override List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
    {
        var description = new List<KeyValuePair<string, string>>();

        if (CombatantPrefab)
        {
            var totem_health = CombatantPrefab.GetComponent<HealthData>();
            if (totem_health)
            {
                if (prev_level >= 0)
                {
                    description.Add(new KeyValuePair<string, string>("TOTEM_HEALTH".Localise(), string.Format("{0} -> {1}", totem_health.GetHealth(prev_level), totem_health.GetHealth(new_level))));
                } else {
                    description.Add(new KeyValuePair<string, string>("TOTEM_HEALTH".Localise(), string.Format("{0}", totem_health.GetHealth(new_level))));
                }
            }
        }

        if (TotemCard)
        {
            // The true argument includes effects on inactive children.
            var effects = TotemCard.GetComponentsInChildren<CardEffectBase>(true);

            foreach (var effect in effects)
            {
                // Only effects implementing ICardLevelUp add a row; others are skipped.
                ICardLevelUp card_level_up = effect as ICardLevelUp;
                if (card_level_up != null)
                {
                    if (prev_level >= 0)
                    {
                        description.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0} -> {1}", card_level_up.GetLevelValueDescription(prev_level), card_level_up.GetLevelValueDescription(new_level))));
                    }
                    else
                    {
                        description.Add(new KeyValuePair<string, string>(effect.Title, string.Format("{0}", card_level_up.GetLevelValueDescription(new_level))));
                    }
                }
                
            }
        }

        return description;
    }

    public void CreateTotem(Combatant owner)
    {
        // A totem is created only when an Ability is attached and its Level is non-negative.
        if (Ability && Ability.Level >= 0)
        {
            APPDebug.Log(APPDebug.Category.ARCHETYPE, "CreateTotem");

            // The owner's slot is looked up two transform levels above its performer.
            var my_slot = owner.Performer.transform.parent.parent.GetComponent<CombatantSlot>();

            if (my_slot)
            {
                APPDebug.Log(APPDebug.Category.ARCHETYPE, "Found owner slot...");
                // The totem is instantiated before the free slot is checked, and destroyed again
                // when no slot is free.
                var created_com_go = GameObject.Instantiate(CombatantPrefab.gameObject);
                var created_combatant = created_com_go.GetComponent<Combatant>();
                var empty_totem_slot = my_slot.GetFreeTotemSlot();
                if (empty_totem_slot)
                {
                    APPDebug.Log(APPDebug.Category.ARCHETYPE, "Set up combatant for totem");
                    // The totem is set up on the owner's faction, with the ability level passed
                    // for both level arguments.
                    Game.Instance.SetUpCombatant(created_combatant, owner.Faction, Ability.Level, Ability.Level, null, empty_totem_slot);
                    created_combatant.gameObject.AddComponent<CombatantAI>();
                }
                else
                {
                    APPDebug.LogError(APPDebug.Category.ARCHETYPE, "No free totem slots");
                    GameObject.Destroy(created_com_go);
                }
            }
        }
    }

}
