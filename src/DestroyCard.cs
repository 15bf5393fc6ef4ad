using UnityEngine;

/// <summary>
/// Destroys a card by draining its button and then passing it off to its owner
/// </summary>
[RequireComponent(typeof(CardTargeting))]
public class DestroyCard : DisableCard
{
	#region Card Members

	/// <summary>
	/// Set in OnApply and read by OnFinished and UpdateDestruction; stays null until the effect has
	/// been applied.
	/// </summary>
	private Card TargetCard;
	/// <summary>
	/// Seconds of fade elapsed; the button alpha reaches zero once this reaches 1.
	/// </summary>
	private float DestructionProgress;

	#endregion

	#region Card Methods

    /// <inheritdoc />
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            // A derived effect creates its own config before calling up, so the base keeps a more
            // derived config that is already set.
            o = new DestroyCardConfig();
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
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DestroyCardConfig>(this);
        }
    }

    protected class DestroyCardConfig : DisableCardConfig
    {
    }
	/// <summary>
	/// Stores a reference to the target card for future use
	/// </summary>
	/// <param name="target"> The target card </param>
	public override void OnApply(GameObject target)
	{
		base.OnApply(target);

		// Read after the base apply has run, so the card reference is available to later finish
		// and update calls.
		TargetCard = target.GetComponent<Card>();
	}

	/// <summary>
	/// Called when the effect is finished.
	/// </summary>
	/// <remarks>
	/// This will move the target card to the discard pile, and destroy the card's game object.
	/// </remarks>
	public override void OnFinished()
	{
		// Nothing happens unless the card has been set and is inactive (in the hand), so the effect
		// only finishes for a card in that state.
		if (TargetCard && TargetCard.CurrentState == global::Card.ECardState.Inactive)
		{
			if (TargetCard)
			{
				TargetCard.Owner.DiscardCard(TargetCard);
			}

			// The base finish runs after the owner discards the card and before its game object is
			// destroyed.
			base.OnFinished();

			Destroy(TargetCard.gameObject);
		}
	}

	/// <summary>
	/// Called from an update loop, this performer will control the appearance of the card.
	/// </summary>
	/// <remarks>
	/// This performer controls the fade-out of the card button.
	/// </remarks>
	public void UpdateDestruction()
	{
		if (TargetCard && TargetCard.CardButton)
		{
			DestructionProgress += Time.deltaTime;

			// Alpha falls linearly from 1 to 0 over one second, for example 0.25 s elapsed gives
			// alpha 0.75.
			float alpha = Mathf.Clamp01(1f - DestructionProgress);
			TargetCard.CardButton.DesiredCardAlpha = alpha;

			if (DestructionProgress >= 1f)
			{
			}
		}
	}
	#endregion
}
