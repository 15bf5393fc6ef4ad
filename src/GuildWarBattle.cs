/// <summary>
/// Records one battle between two players, with their totals, who won, a brag id and the end time.
/// </summary>
public class GuildWarBattle
{
	public class GuildWarBattleParticipant
	{
		public string playerId;

		public int totalScore;

		public bool winner;
	}

	public GuildWarBattleParticipant initiator;

	public GuildWarBattleParticipant opponent;

	public string completedBragId;

	public long endOfBattleTimestamp;
}
