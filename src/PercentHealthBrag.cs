/// <summary>
/// Tracks a minimum team health percentage. Each health check recomputes Failed from the player
/// team's current health percent against PercentHealth.
/// </summary>
public class PercentHealthBrag : BragBase
{
	public int PercentHealth;

	public override string Description
	{
		get
		{
			return string.Format("BRAG_OBJECTIVE_HEALTH".Localise(), PercentHealth);
		}
	}

	public override string BattleLogText
	{
		get
		{
			// The literal "{0}" and "{1}" are passed back in so those placeholders stay for a
			// later format, while PercentHealth fills slot {2}.
			return string.Format("BRAG_HEALTH".Localise(), "{0}", "{1}", PercentHealth);
		}
	}

	public override void OnCheckArchetypeHealth()
	{
		Failed = Singleton<DungeonFlow>.Instance.PlayerTeam.GetTeamHealthPercent() < PercentHealth;
	}
}
