// Stand-in for PlayMaker's graph classes (HutongGames.PlayMaker Fsm, FsmState, FsmTransition): plain data a host fills in code.
using System;
using System.Linq;

namespace HutongGames.PlayMaker
{
	/// <summary>An edge: on event EventName go to the state named ToState.</summary>
	[Serializable]
	public class FsmTransition
	{
		public string EventName { get; set; }
		public string ToState { get; set; }

		public FsmTransition() { }
		public FsmTransition(string eventName, string toState)
		{
			EventName = eventName;
			ToState = toState;
		}
	}

	[Serializable]
	public class FsmState
	{
		FsmTransition[] transitions = new FsmTransition[0];

		public string Name { get; set; }
		public FsmTransition[] Transitions
		{
			get { return transitions; }
			set { transitions = value ?? new FsmTransition[0]; }
		}

		public FsmState() { }
		public FsmState(string name, params FsmTransition[] transitions)
		{
			Name = name;
			Transitions = transitions;
		}
	}

	[Serializable]
	public class Fsm
	{
		FsmState[] states = new FsmState[0];
		FsmTransition[] globalTransitions = new FsmTransition[0];
		string activeStateName;

		public string Name { get; set; } = "FSM";
		public string StartState { get; set; }

		public FsmState[] States
		{
			get { return states; }
			set { states = value ?? new FsmState[0]; }
		}

		/// <summary>Transitions that leave any state.</summary>
		public FsmTransition[] GlobalTransitions
		{
			get { return globalTransitions; }
			set { globalTransitions = value ?? new FsmTransition[0]; }
		}

		/// <summary>The state this graph is in when it follows events itself (Event); StartState until an event moves it.</summary>
		public string ActiveStateName { get { return activeStateName ?? StartState; } }

		/// <summary>Follows the transition for eventName out of the active state (its own first, then a global one); unknown events change nothing.</summary>
		public void Event(string eventName)
		{
			FsmState active = states.FirstOrDefault(s => s.Name == ActiveStateName);
			FsmTransition t = (active != null ? active.Transitions.FirstOrDefault(x => x.EventName == eventName) : null)
				?? globalTransitions.FirstOrDefault(x => x.EventName == eventName);
			if (t != null)
				activeStateName = t.ToState;
		}
	}
}
