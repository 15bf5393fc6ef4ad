using UnityEngine;

/// <summary>
/// Destroys a combatant
/// </summary>
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Destroy Combatant")]
public class DestroyCombatant : CardEffectBase
{
    /// <inheritdoc />
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new DestroyCombatantConfig();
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
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DestroyCombatantConfig>(this);
        }
    }

    private class DestroyCombatantConfig : CardEffectBaseConfig
    {
    }
    /// <summary>
    /// Called when the effect is applied
    /// </summary>
    /// <param name="target">The target game object</param>
    /// <remarks>
    /// The will try to find a combatant on the specified game object and remove it from the game.
    /// </remarks>
    public override void OnApply(GameObject target)
	{
		// A target with no combatant is ignored without error.
		Combatant combatant = target.GetComponent<Combatant>();

		if (combatant)
		{
			// Remove him from the game
			Game.Instance.DestroyCombatant(combatant);

			// Plays the death effect and destroys the performer, if there is one
			Performer performer = combatant.Performer;

			if (performer)
			{
				// The death effect and status shutdown run before the performer's parent object is
				// destroyed.
				performer.TriggerDeathCelebrationIfAppropriate();
				performer.ShutdownStatusEffects();

				// The parent object is destroyed, not just the performer, so the performer must
				// always have a parent.
				Destroy(performer.transform.parent.gameObject);
			}
		}
	}

	/// <summary>
	/// Called when this effect is finished
	/// </summary>
	/// <remarks>
	/// This does nothing at the moment.
	/// </remarks>
	public override void OnFinished()
	{
	}
}
