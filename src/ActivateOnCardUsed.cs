/*
 * Card effect that, when a card is used after this effect has been applied, enables a linked
 * effect and applies it to the object that parents this effect; its config adds no fields of its
 * own.
 */
using AdvancedInspector;
using UnityEngine;

public class ActivateOnCardUsed : CardEffectBase
{
    public CardEffectBase Target;

    public override void OnCardUsed()
    {
        // Nothing happens while Target is unset.
        if (applied && Target)
        {
            Target.enabled = true;
            Target.OnApply(gameObject.transform.parent.gameObject);
        }
    }

    public override void GetConfig(ref ConfigBase o) {
        if (o == null) {
            o = new ActivateOnCardUsedConfig();
        }
        base.GetConfig(ref o);
    }
    
    public override void LoadConfig (object o) {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches() {
        if (ConfigPatchManager.Instance != null) {
            ConfigPatchManager.Instance.ApplyConfigPatches<ActivateOnCardUsedConfig>(this);
        }
    }

    class ActivateOnCardUsedConfig : CardEffectBase.CardEffectBaseConfig
    {
    }
}
