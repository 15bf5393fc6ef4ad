using UnityEngine;

/// <summary>
/// This is to track a team member - I think the performer doesnt have enough data in it
/// </summary>
public class CombatTeamMember
{
	//Used for threads / multiple people joining the dungeon
    public enum State
    {
        Queued,
        Active,
        Dying,
        Dead
    }

    public State CurrentState;
    public bool AutoPlay;
    public Archetype Archetype;

    //If you set the combatant manually, make sure you change the performer
    public Combatant Combatant;
	public Performer Performer;

    public CombatantSlot Slot;

	public CombatTeamMember(TeamOrderWindow.TeamMember team_member, bool auto_play)
	{
        CurrentState = State.Queued;
        this.Archetype = team_member.Archetype;
        AutoPlay = auto_play;
        // Combatant and Performer stay unset until the member is brought into combat.
        Combatant = null;
    }

    public void Reset()
    {
        CurrentState = State.Queued;
        Combatant = null;
        Performer = null;
        Slot = null;
    }

    public void SetDying()
    {
        // Dying is valid only from Active.
        if (CurrentState == State.Active)
        {
            CurrentState = State.Dying;
        }
        else
        {
            APPDebug.LogError(string.Format("Team member {0} being set as dying but isnt active ({1})", Archetype.name, CurrentState));
        }
    }

    public void SetDead()
    {
        // Dead is valid only from Dying, so SetDying must be called first.
        if (CurrentState == State.Dying)
        {
            CurrentState = State.Dead;
        }
        else
        {
            APPDebug.LogError(string.Format("Team member {0} being set as dead but isnt dying ({1})", Archetype.name, CurrentState));
        }
    }
}
