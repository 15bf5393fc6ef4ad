// Stand-in for PlayMaker's PlayMakerFSM component (HutongGames PlayMaker): holds one Fsm graph as data.
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
	Fsm fsm = new Fsm();

	/// <summary>The graph; a host builds it in code. src/StateMachine.cs reads it and does the running.</summary>
	public Fsm Fsm
	{
		get { return fsm; }
		set { fsm = value ?? new Fsm(); }
	}
}
