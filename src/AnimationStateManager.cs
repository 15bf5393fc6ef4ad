/*
 * Base for components that follow layer 0 of the attached Animator. Each Update compares the
 * current state's full-path hash with the last one seen and passes both to the subclass's
 * OnAnimationStateChanged. The state present at Awake becomes the idle state, and RegisterState
 * lets subclasses map hashes back to names.
 */
using UnityEngine;
using System.Collections.Generic;

// Enumerate Animation States

public abstract class AnimationStateManager : MonoBehaviour
{
	protected Animator Animator;
	protected int DefaultLayer;
	
	protected int CurrentAnimationStateID;
	protected int DefaultStateID;

	Dictionary<int,string> LookUpTable;

	/// <summary>
	/// Overrides must call this base, since it creates the table that RegisterState writes to.
	/// </summary>
	public virtual void Awake()
	{
		DefaultLayer = 0;

		Animator = GetComponent<Animator>();
		if(Animator)
		{
			DefaultStateID = CurrentAnimationStateID = Animator.GetCurrentAnimatorStateInfo(DefaultLayer).fullPathHash;
		}

		LookUpTable = new Dictionary<int, string>();
	}

	protected int RegisterState(string name)
	{
		int hash = Animator.StringToHash(name);

		if(LookUpTable.ContainsKey(hash))
		{
			// A duplicate keeps the first entry, but its hash is still returned.
			APPDebug.LogError("Registering state twice");
		}
		else
		{
			LookUpTable[hash] = name;
		}
			
		return hash;
	}

	protected string GetStateName(int state_id)
	{
		if(LookUpTable.ContainsKey(state_id))
		{
			return LookUpTable[state_id];
		}
		return state_id.ToString();
	}

	public virtual void Update()
	{
		if(!Animator)
		{
			return;
		}
		int tempCurrentState = Animator.GetCurrentAnimatorStateInfo(DefaultLayer).fullPathHash;
		
		if(CurrentAnimationStateID != tempCurrentState)
		{
			OnAnimationStateChanged(CurrentAnimationStateID,tempCurrentState);
			
			CurrentAnimationStateID = tempCurrentState;

		}
	}

	public virtual void LateUpdate()
	{

	}

	public virtual bool IsInState(int state)
	{
		// A state counts as not reached while a transition on the layer is running.
		if(Animator && CurrentAnimationStateID == state && !Animator.IsInTransition(DefaultLayer))
		{
			return true;
		}
		return false;
	}

	public virtual bool IsIdle()
	{
		return IsInState(DefaultStateID);
	}

	public virtual void SetTrigger(string trigger)
	{
		if(Animator)
		{
			Animator.SetTrigger(trigger);
		}
	}

	protected abstract void OnAnimationStateChanged(int prev_state, int new_state);
}
