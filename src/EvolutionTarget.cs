using UnityEngine;

/// <summary>
/// A part of a card that evolution can improve (a card effect); Card.evolutionLevels name these by
/// id. Subclasses say how an evolution roll turns into their value and how to describe it.
/// </summary>
public abstract class EvolutionTarget : MonoBehaviour
{
	/// <summary>
	/// Value reached at the given level when evolution rolled intermediate_result percent of it.
	/// </summary>
	public virtual int GetEvolutionFinalResult(float intermediate_result, int level)
	{
		return (int)intermediate_result;
	}

	/// <summary>
	/// Turns the evolution's min and max percentages into the gains they give on this target;
	/// without an override they are left as they are.
	/// </summary>
	public virtual void GetMinAndMaxEvoIncrease(ref int min_pct, ref int max_pct)
	{
	}

	public virtual string GetEvolveUpDescription(int min_pct, int max_pct)
	{
		GetMinAndMaxEvoIncrease(ref min_pct, ref max_pct);
		return string.Format("{0}% - {1}%", min_pct, max_pct);
	}
}
