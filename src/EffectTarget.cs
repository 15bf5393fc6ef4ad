/*
 * Tracks the GameObjects of effects applied to this target. Destroyed entries are pruned every
 * frame and before each read. An optional parent lets typed queries also include the parent's
 * effects. Subclasses that override Update need to call the base method to keep the per-frame
 * pruning.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract class EffectTarget : MonoBehaviour
{
	public EffectTarget ParentEffectTarget;

	List<GameObject> _Effects = new List<GameObject>();
	
	protected virtual void Awake()
	{
		
	}

	protected virtual void Update()
	{
		for (int i=_Effects.Count-1; i>=0; --i)
		{
			if (_Effects[i] == null)
			{
				_Effects.RemoveAt(i);
			}
		}
	}

	public virtual void OnEffectAdded(GameObject g)
	{
		_Effects.Add(g);

		for (int i=_Effects.Count-1; i>=0; --i)
		{
			if (_Effects[i] == null)
			{
				_Effects.RemoveAt(i);
			}
		}
	}
	
	public virtual void OnEffectRemoved(CardEffectBase effect)
	{
		// List.Remove drops only the first matching entry, so an object added twice stays listed
		// once.
		_Effects.Remove(effect.gameObject);
	}
	
	public List<GameObject> GetActiveEffects()
	{
		for (int i=_Effects.Count-1; i>=0; --i)
		{
			if (_Effects[i] == null)
			{
				_Effects.RemoveAt(i);
			}
		}
		// This returns the internal list itself, so callers see later additions, and any changes
		// they make alter the tracked effects.
		return _Effects;
	}
	
	/// <summary>
	/// With include_parent, the query recurses up the parent chain, and the parent's effects are
	/// appended after this target's own.
	/// </summary>
	public List<T> GetActiveEffectsOfType<T>(bool include_parent) where T:CardEffectBase
	{
		for (int i=_Effects.Count-1; i>=0; --i)
		{
			if (_Effects[i] == null)
			{
				_Effects.RemoveAt(i);
			}
		}

		List<T> effects = new List<T>();
		for (int i=0; i<_Effects.Count; ++i)
		{
			GameObject g = _Effects[i];
			T[] list = g.GetComponents<T>();
			if (list.Length > 0)
			{
				effects.AddRange(list);
			}
		}

		if (include_parent && ParentEffectTarget)
		{
			effects.AddRange(ParentEffectTarget.GetActiveEffectsOfType<T>(include_parent));
		}

		return effects;
	}

	public bool IsActiveEffect(GameObject g)
	{
		for (int i=_Effects.Count-1; i>=0; --i)
		{
			if (_Effects[i] == null)
			{
				_Effects.RemoveAt(i);
			}
		}

		return _Effects.Contains(g);
	}
}
