// Stand-in for UnityEngine.Events (Unity engine): UnityAction delegates and UnityEvent, which keeps its listeners and calls them on Invoke.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	[Serializable]
	public abstract class UnityEventBase
	{
		// Listeners added from code are never serialized, so a copied event starts without them.
		[NonSerialized] List<Delegate> calls;

		List<Delegate> Calls { get { return calls ?? (calls = new List<Delegate>()); } }

		protected void AddCall(Delegate call) { if (call != null) Calls.Add(call); }
		protected void RemoveCall(Delegate call) { Calls.RemoveAll(c => c.Equals(call)); }

		// Listeners added or removed while the event runs take effect from the next Invoke.
		protected Delegate[] PrepareInvoke() { return Calls.ToArray(); }

		public void RemoveAllListeners() { Calls.Clear(); }
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { AddCall(call); }
		public void RemoveListener(UnityAction call) { RemoveCall(call); }

		public void Invoke()
		{
			foreach (Delegate call in PrepareInvoke())
				((UnityAction)call)();
		}
	}

	[Serializable]
	public abstract class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { AddCall(call); }
		public void RemoveListener(UnityAction<T0> call) { RemoveCall(call); }

		public void Invoke(T0 arg0)
		{
			foreach (Delegate call in PrepareInvoke())
				((UnityAction<T0>)call)(arg0);
		}
	}
}
