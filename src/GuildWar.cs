/*
 * Models one guild war: its time window, the competing guilds with per-member scores, archetype
 * requests and the battles fought. Winner and Loser compare each participant's own score field,
 * while GetTotalBattleScore sums member scores separately, so the two totals can differ.
 * GetOpponent picks the other side by comparing guild ids, and Ended treats any positive end time
 * as finished.
 */
using System.Collections.Generic;

public class GuildWar
{
	public class GuildWarGuildMemberScore
	{
		public string playerId;

		public int score;

		public int wins;

		public int losses;

		public int defensiveWins;

		public int strikes;

		public int rank;

		public int numSpinsRemaining;

		public int totalSpins;

		public GuildWarGuildMemberScore()
		{
		}

		/// <summary>
		/// Copies a ranking entry field by field, but strikes starts at zero instead of coming from
		/// the entry.
		/// </summary>
		public GuildWarGuildMemberScore(GuildWarController.GuildRankingEntry entry)
		{
			this.playerId = entry.id;
			this.score = entry.score;
			this.wins = entry.wins;
			this.losses = entry.losses;
			this.defensiveWins = entry.defensiveWins;
			this.strikes = 0;
			this.rank = entry.rank;
			this.numSpinsRemaining = entry.remainingSpins;
			this.totalSpins = entry.totalSpins;
		}
	}

	public class GuildWarArchetypeRequest
	{
		public long timeStamp;

		public string requesterId;

		public string guildId;

		public string donorId;

		public string archetypeId;

		public bool used;
	}

	public class GuildWarParticipant
	{
		public string guildId;

		public int rank;

		public int score;

		public Guild guild;

		public Dictionary<string, GuildWarGuildMemberScore> scores = new Dictionary<string, GuildWarGuildMemberScore>();

		/// <summary>
		/// Adds up the score of every member entry; an empty dictionary gives 0, whatever the
		/// participant's own score field holds.
		/// </summary>
		public int GetTotalBattleScore()
		{
			int totalScore = 0;
			foreach (KeyValuePair<string, GuildWarGuildMemberScore> score in this.scores)
			{
				totalScore += score.Value.score;
			}
			return totalScore;
		}
	}

	public string id;

	public string guildWarEventId;

	public long startTime;

	public long endTime;

	public List<GuildWarParticipant> participants = new List<GuildWarParticipant>();

	public List<GuildWarBattle> battles = new List<GuildWarBattle>();

	/// <summary>
	/// An endTime of 0 or less means the war is still running.
	/// </summary>
	public bool Ended => this.endTime > 0;

	public GuildWarParticipant Winner
	{
		get
		{
			GuildWarParticipant result = null;
			int highestScore = 0;
			using (List<GuildWarParticipant>.Enumerator enumerator = this.participants.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					GuildWarParticipant participant = enumerator.Current;
					// The null check seeds the result with the first participant even if its score
					// is negative. The strict comparison keeps the earlier participant on ties, so
					// scores 4 and 4 return the first. An empty list gives null.
					if (participant.score > highestScore || result == null)
					{
						highestScore = participant.score;
						result = participant;
					}
				}
				return result;
			}
		}
	}

	public GuildWarParticipant Loser
	{
		get
		{
			GuildWarParticipant result = null;
			int lowestScore = int.MaxValue;
			using (List<GuildWarParticipant>.Enumerator enumerator = this.participants.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					GuildWarParticipant participant = enumerator.Current;
					// This mirrors Winner: ties keep the earlier participant, so two equal scores
					// make Winner and Loser the same participant.
					if (participant.score < lowestScore || result == null)
					{
						lowestScore = participant.score;
						result = participant;
					}
				}
				return result;
			}
		}
	}

	public Guild GetOpponent(Guild g)
	{
		GuildWarParticipant opponentParticipant = this.GetOpponentParticipant(g);
		if (opponentParticipant != null)
		{
			return opponentParticipant.guild;
		}
		return null;
	}

	public GuildWarParticipant GetOpponentParticipant(Guild g)
	{
		using (List<GuildWarParticipant>.Enumerator enumerator = this.participants.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				GuildWarParticipant participant = enumerator.Current;
				// Returns the first participant whose guild id differs from g's. Each participant
				// checked must have its guild set, and null results when all of them share g's id.
				if (participant.guild.id != g.id)
				{
					return participant;
				}
			}
		}
		return null;
	}
}
