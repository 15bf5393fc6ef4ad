using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One side's heroes in a dungeon (DungeonFlow.PlayerTeam / OpponentTeam): who is queued, who is
/// fighting, who has died, and which heroes the player controls rather than auto play.
/// </summary>
public class CombatTeam
{
	public List<CombatTeamMember> Members = new List<CombatTeamMember>();

	/// <summary>
	/// The player whose heroes these are (an opponent's team names its player).
	/// </summary>
	public Player player;

	private int activeSize;

	/// <summary>
	/// Empties the team; at most active_size members fight at once.
	/// </summary>
	public void Initialise( int active_size )
	{
		Members.Clear();
		activeSize = active_size;
	}

	public void AddTeamMember( Archetype archetype, bool auto_play = false )
	{
		AddTeamMember( new TeamOrderWindow.TeamMember( archetype ), auto_play );
	}

	public void AddTeamMember( TeamOrderWindow.TeamMember team_member, bool auto_play = false )
	{
		Members.Add( new CombatTeamMember( team_member, auto_play ) );
	}

	public int GetNumberToCreate()
	{
		return Mathf.Min( activeSize, Members.Count );
	}

	public CombatTeamMember GetNextInQueue()
	{
		return Members.Find( x => x.CurrentState == CombatTeamMember.State.Queued );
	}

	/// <summary>
	/// Brings the first queued member with this hero into combat as the given combatant.
	/// </summary>
	public void InitialiseMember( Archetype archetype, Combatant combatant, Performer performer, CombatantSlot slot )
	{
		CombatTeamMember member = Members.Find( x => x.CurrentState == CombatTeamMember.State.Queued && x.Archetype == archetype );
		if ( member == null )
		{
			APPDebug.LogError( APPDebug.Category.Combat, "No queued team member for " + archetype.name );
			return;
		}
		member.Combatant = combatant;
		member.Performer = performer;
		member.Slot = slot;
		member.CurrentState = CombatTeamMember.State.Active;
	}

	public CombatTeamMember GetFirstActiveMember()
	{
		return Members.Find( x => x.CurrentState == CombatTeamMember.State.Active );
	}

	public List<CombatTeamMember> GetActiveMembers()
	{
		return Members.FindAll( x => x.CurrentState == CombatTeamMember.State.Active );
	}

	public List<CombatTeamMember> GetDeadMembers()
	{
		return Members.FindAll( x => x.CurrentState == CombatTeamMember.State.Dead );
	}

	public List<CombatTeamMember> GetPlayerControlledHeroes()
	{
		return Members.FindAll( x => x.CurrentState == CombatTeamMember.State.Active && !x.AutoPlay );
	}

	public List<CombatTeamMember> GetAutoPlayHeroes()
	{
		return Members.FindAll( x => x.CurrentState != CombatTeamMember.State.Dead && x.AutoPlay );
	}

	public bool HasAutoPlayHeroes()
	{
		return GetAutoPlayHeroes().Count > 0;
	}

	public int GetNumberPlayerControlledHeroes()
	{
		return GetPlayerControlledHeroes().Count;
	}

	public bool IsPlayerControlled( CombatTeamMember member )
	{
		return member != null && !member.AutoPlay;
	}

	public bool IsPlayerControlled( Combatant combatant )
	{
		return IsPlayerControlled( GetMember( combatant ) );
	}

	public CombatTeamMember GetMember( Combatant combatant )
	{
		return combatant == null ? null : Members.Find( x => x.Combatant == combatant );
	}

	public CombatTeamMember GetMember( Performer performer )
	{
		return performer == null ? null : Members.Find( x => x.Performer == performer );
	}

	public bool IsMember( Combatant combatant )
	{
		return GetMember( combatant ) != null;
	}

	/// <summary>
	/// The team is beaten once every member has fallen (dying counts: Game.Update waits for the death animations of a beaten side).
	/// </summary>
	public bool IsDead()
	{
		return Members.TrueForAll( x => x.CurrentState == CombatTeamMember.State.Dead || x.CurrentState == CombatTeamMember.State.Dying );
	}

	public bool IsWaitingForDeathAnimation( Performer performer )
	{
		CombatTeamMember member = GetMember( performer );
		return member != null && member.CurrentState == CombatTeamMember.State.Dying;
	}

	public bool IsWaitingForDeathAnimation()
	{
		return Members.Exists( x => x.CurrentState == CombatTeamMember.State.Dying );
	}

	/// <summary>
	/// Health left across the whole team in percent: the dead count as empty, the queued as full.
	/// </summary>
	public int GetTeamHealthPercent()
	{
		int current = 0;
		int max = 0;
		foreach ( CombatTeamMember member in Members )
		{
			HealthComponent health = member.Combatant != null ? member.Combatant.GetComponent<HealthComponent>() : null;
			if ( health != null )
			{
				current += member.CurrentState == CombatTeamMember.State.Dead ? 0 : Mathf.Max( 0, health.CurrentHealth );
				max += health.MaxHealth;
			}
			else
			{
				int full = member.Archetype.Health;
				current += member.CurrentState == CombatTeamMember.State.Dead ? 0 : full;
				max += full;
			}
		}
		return max > 0 ? ( current * 100 ) / max : 0;
	}

	/// <summary>
	/// Moves the first fighting member behind the other fighting members.
	/// </summary>
	public void CycleActiveMemberOrder()
	{
		List<CombatTeamMember> active = GetActiveMembers();
		if ( active.Count > 1 )
		{
			Members.Remove( active[ 0 ] );
			Members.Insert( Members.IndexOf( active[ active.Count - 1 ] ) + 1, active[ 0 ] );
		}
	}

	/// <summary>
	/// Puts every member back in the queue, ready for the next fight.
	/// </summary>
	public void ResetQueue()
	{
		Members.ForEach( x => x.Reset() );
	}

	public void SwapArchetypeForCombatant( Combatant combatant, Archetype archetype )
	{
		CombatTeamMember member = GetMember( combatant );
		if ( member != null )
		{
			member.Archetype = archetype;
		}
	}
}
