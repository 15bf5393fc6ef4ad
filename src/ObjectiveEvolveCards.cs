using UnityEngine;

/// <summary>
/// Counts card evolutions; Go opens the Apothecary, where cards are evolved.
/// </summary>
public class ObjectiveEvolveCards : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return string.Format("Evolve {0} cards".Localise("QS_EVOLVE_CARDS"), quantity);
		}
	}

	public int OnEvolveCard(Card card)
	{
		return AddProgress(1);
	}

	public override void Go()
	{
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Apothecary);
	}
}
