/*
 * Wraps a combatant with its action and card-play positions and provides three comparison methods
 * that sort participants in ascending order.
 */
using UnityEngine;

public class SynchronizedGameParticipant
{
	public Combatant Combatant;
	/// <summary>
	/// With -1 as the default, these participants sort ahead of any participant given a
	/// non-negative order.
	/// </summary>
	public int ActionOrder = -1;
	public int CardPlayOrder = -1;
	
	public SynchronizedGameParticipant(Combatant c)
	{
		Combatant = c;
	}
	
	public int ComparePlayOrder(SynchronizedGameParticipant other)
	{
		if (other.CardPlayOrder > CardPlayOrder)
		{
			return -1;
		}
		else if (other.CardPlayOrder < CardPlayOrder)
		{
			return 1;
		}
		return 0;
	}
	
	public int CompareActionOrder( SynchronizedGameParticipant other )
	{
		if ( other.ActionOrder > ActionOrder )
		{
			return -1;
		}
		else if ( other.ActionOrder < ActionOrder )
		{
			return 1;
		}
		return 0;
	}
	
	public int CompareChargeOrder( SynchronizedGameParticipant other )
	{
		int otherBarValue = 0, otherNotches = 0;
		other.Combatant.GetChargeNotches(ref otherNotches, ref otherBarValue);
		// The order is notches minus bar value, and the smaller order comes first. Equal orders
		// fall back to CardPlayOrder. For example, 3 notches with bar 1 (order 2) precedes 4
		// notches with bar 1 (order 3).
		int otherOrder = otherNotches - otherBarValue;
		
		int thisBarValue = otherBarValue, thisNotches = otherNotches;
		Combatant.GetChargeNotches(ref thisNotches, ref thisBarValue);
		int thisOrder = thisNotches - thisBarValue;
		
		if ( thisOrder < otherOrder )
		{
			return -1;
		}
		else if ( thisOrder > otherOrder )
		{
			return 1;
		}
		if ( other.CardPlayOrder > CardPlayOrder )
		{
			return -1;
		}
		else if ( other.CardPlayOrder < CardPlayOrder )
		{
			return 1;
		}
		
		return 0;
	}
}
