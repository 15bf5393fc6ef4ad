/*
 * Links an archetype ability to a Card by ID: GetConfig stores the card's Id, LoadConfig looks the
 * card up through the config resource manager, and GetDescription reports that card's effects
 * through the shared base-class builder.
 */
using System.Collections.Generic;

public class ArchetypeAbilityLimitBreak : ArchetypeAbilityPerformer
{
    private class ArchetypeAbilityLimitBreakConfig : ArchetypeAbilityPerformerConfig
    {
        public string cardID;
    }

    public Card Card;

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new ArchetypeAbilityLimitBreakConfig();
        }
        base.GetConfig(ref o);
        var config = (o as ArchetypeAbilityLimitBreakConfig);
        // With no Card assigned, the ID already in the config is kept rather than cleared.
        config.cardID = this.Card != null ? this.Card.Id : config.cardID;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var config = (o as ArchetypeAbilityLimitBreakConfig);
        this.Card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(config.cardID);
        // A missing card is only logged; Card stays null and GetDescription then returns an empty
        // list.
        if (this.Card == null)
        {
            APPDebug.LogError(APPDebug.Category.Any, "Cannot find card with ID " + config.cardID);
        }
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ArchetypeAbilityLimitBreakConfig>(this, false);
        }
    }

    public override List<KeyValuePair<string, string>> GetDescription(int prev_level, int new_level)
    {
        return GetCardDescription(Card, prev_level, new_level);
    }

}
