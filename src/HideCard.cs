using UnityEngine;

/// <summary>
/// Disables a card. No fade effect.
/// </summary>
[RequireComponent(typeof(CardTargeting))]
[AddComponentMenu("Card/Effects/DeckEffectors/HideCard")]
public class HideCard : DisableCard
{
    #region Card Members

    /// <summary>
    /// Set by OnApply; stays null until the effect has been applied to a card.
    /// </summary>
    private Card TargetCard;

    #endregion

    #region Card Methods
    /// <inheritdoc />
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            // Created only when no more derived config was passed in from a subclass.
            o = new HideCardConfig();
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
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<HideCardConfig>(this);
        }
    }

    protected class HideCardConfig : DisableCardConfig
    {
    }
	/// <summary>
	/// Stores a reference to the target card for future use
	/// </summary>
	/// <param name="target"> The target card </param>
	public override void OnApply(GameObject target)
	{
		base.OnApply(target);

		TargetCard = target.GetComponent<Card>();
	}

	/// <summary>
	/// Called from an update loop.
	/// </summary>
	public void UpdateDestruction()
	{
		// Has no fade, so nothing is done even when the card and its button exist.
		if (TargetCard && TargetCard.CardButton)
        {
        }
    }
	#endregion
}
