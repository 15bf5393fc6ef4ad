/*
 * Runs a state machine built from a PlayMaker FSM's states and transitions, while the FSM
 * component itself stays disabled. Start copies the graph into dictionaries and enters the start
 * state. SendEvent looks up the current state's transition and notifies every observer GameObject
 * through SendMessage, both of the event and of any state change that follows.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using AdvancedInspector;
using Newtonsoft.Json;

[RequireComponent(typeof(PlayMakerFSM))]
[AdvancedInspector(InspectDefaultItems = true)]
public class StateMachine : MonoBehaviour
{
	public class StateChange
	{
		public string FSM;
		public string From;
		public string To;
		public string EventTrigger;
		
		public StateChange(string fsm, string f, string t, string e)
		{
			FSM = fsm;
			From = f;
			To = t;
			EventTrigger = e;
		}
	}
	
	public PlayMakerFSM FSM;
	public string FinalState;
	
	public string CurrentState { get { return _CurrentStateName; } }
	public List<GameObject> Observers { get { return _Observers; } set { _Observers = value; } }
	/// <summary>
	/// Before Start has run, the graph is built anew on each read.
	/// </summary>
	public List<string> States { get { if(_Started) return _SM.Keys.ToList(); else {Dictionary<string, Dictionary<string, string>> finalSM = BuildStateMachine(); return finalSM.Keys.ToList(); } } }
	
	private List<GameObject> _Observers;
	private Dictionary<string, Dictionary<string, string>> _SM;
	private string _CurrentStateName;
	private Dictionary<string, string> _CurrentState;
	private bool _Started;
	
	void Reset()
	{
		FSM = GetComponent<PlayMakerFSM>();
		FSM.enabled = false;
	}
	
	/// <summary>
	/// Maps each state name to pairs of event and target. Global transitions are written after a
	/// state's own, so a global transition with the same event name wins.
	/// </summary>
	private Dictionary<string, Dictionary<string, string>> BuildStateMachine()
	{
		Dictionary<string, Dictionary<string, string>> sm = new Dictionary<string, Dictionary<string, string>>();
		
		foreach(FsmState state in FSM.Fsm.States)
		{
			Dictionary<string, string> transitions = new Dictionary<string, string>();

			foreach(FsmTransition t in state.Transitions)
			{
				transitions[t.EventName] = t.ToState;
			}
			
			foreach(FsmTransition t in FSM.Fsm.GlobalTransitions)
			{
				transitions[t.EventName] = t.ToState;
			}

			sm[state.Name] = transitions;
		}
		
		return sm;
	}
	
	void Awake()
	{
		_Observers = new List<GameObject>();
	}
	
	void Start()
	{
		_Started = true;
		
		_SM = BuildStateMachine();
		
		Observers.Add(gameObject);
		
		// The first notification carries empty from and event strings.
		SwitchToState(string.Empty, FSM.Fsm.StartState, string.Empty);
	}
	
	private void SwitchToState(string from, string to, string e)
	{
		_CurrentStateName = to;
		_CurrentState = _SM[to];
		
		foreach(GameObject g in Observers)
		{
			g.SendMessage("OnStateMachineStateChange", new StateChange(FSM.Fsm.Name, from, to, e), SendMessageOptions.DontRequireReceiver);
		}
	}
	
	public bool HasTransition(string e)
	{
		if(_CurrentState != null && _CurrentState.ContainsKey(e))
		{
			return true;
		}
		
		return false;
	}
	
	/// <summary>
	/// Observers hear the event before any transition, and even when no transition exists. Before
	/// Start, _CurrentState is null, so only the warning is logged.
	/// </summary>
	public void SendEvent(string e)
	{
		foreach(GameObject g in Observers)
		{
			g.SendMessage("OnStateMachineReceiveEvent", e, SendMessageOptions.DontRequireReceiver);
		}
		
		if(_CurrentState != null && _CurrentState.ContainsKey(e))
		{
			SwitchToState(_CurrentStateName, _CurrentState[e], e);
		}
		else
		{
			 APPDebug.LogWarning(APPDebug.Category.INFO, "State Machine: " + name + " has no transition for " + _CurrentStateName + " with event " + e);
		}
	}
	
	/// <summary>
	/// Must be run with StartCoroutine, and the event is sent only at the end of the current frame.
	/// </summary>
	public IEnumerator SendEventNextFrame(string e)
	{
		yield return new WaitForEndOfFrame();
		SendEvent(e);
	}
	
	void Update()
	{
		// Removes observers whose GameObjects were destroyed, since Unity treats destroyed objects
		// as equal to null.
		_Observers.RemoveAll(x => x == null);
	}
}
