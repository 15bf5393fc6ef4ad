/*
 * Serves as the shared base for card-disabling effects and adds no behaviour beyond passing a
 * DisableCardConfig through the config chain.
 */
using AdvancedInspector;
using UnityEngine;

/// <summary>
/// Base for effects that disable or destroy cards
/// </summary>
public class DisableCard : CardEffectBase
{
    /// <inheritdoc />
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            // Derived effects such as DestroyCard and HideCard pass in their own config already
            // built, so one is created here only when o arrives null.
            o = new DisableCardConfig();
        }
        base.GetConfig(ref o);
    }

    /// <inheritdoc />
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    /// <inheritdoc />
    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DisableCardConfig>(this);
        }
    }

    protected class DisableCardConfig : CardEffectBaseConfig
    {
    }
}
