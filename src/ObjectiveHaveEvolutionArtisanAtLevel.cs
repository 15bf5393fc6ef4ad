/*
 * Objective for the evolution artisan's level. Progress follows the player's
 * EvolutionArtisanLevel, and the target is shown as quantity + 1, so a quantity of 4 reads Level
 * 5.
 */
using UnityEngine;

public class ObjectiveHaveEvolutionArtisanAtLevel : ObjectiveBase
{
	public override string Description
	{
		get
		{
            return string.Format("Train the Apothecary Master to Level {0}".Localise("QS_HAVE_ARTISAN_AT_LEVEL"), quantity + 1);
		}
	}

	public int OnRefreshArtisanLevel()
	{
		int level = Session.Instance.Player.EvolutionArtisanLevel;

        return AddProgress(level - Progress);
	}

    public override void Go()
    {
        FrontEnd.Instance.OnLocationTapped(1);
    }
}
