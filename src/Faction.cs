/*
 * An effect target that logs each effect added or removed after the base class handles it.
 */
using UnityEngine;

public class Faction : EffectTarget
{
    public override void OnEffectAdded(GameObject effect)
    {
        base.OnEffectAdded(effect);

        APPDebug.Log("Faction OnEffectAdded " + effect);
    }
    public override void OnEffectRemoved(CardEffectBase effect)
    {
        base.OnEffectRemoved(effect);

        APPDebug.Log("Faction OnEffectRemoved " + effect);
    }
}
