/// <summary>
/// Fails once a reported turn count reaches NumberOfTurns. For example, with NumberOfTurns 5, a
/// report of 5 fails it, while 4 does not.
/// </summary>
public class WithinTurnsBrag : BragBase
{
	public int NumberOfTurns;

	public override string Description
	{
		get
		{
			return string.Format("BRAG_OBJECTIVE_TURNS".Localise(), NumberOfTurns);
		}
	}

	public override string BattleLogText
	{
		get
		{
			return string.Format("BRAG_TURNS".Localise(), "{0}", "{1}", NumberOfTurns);
		}
	}

	public override void OnTurnsElapsed(int turns)
	{
		if (!Failed && turns >= NumberOfTurns)
		{
			Failed = true;
		}
	}
}
