// Stand-in for UnityEngine.Events (Unity engine): UnityAction delegates and UnityEvent, which keeps its listeners and calls them on Invoke;
// persistent listeners (a method of a scene object, as the inspector wires one) are serialized, so a copy calls the copied object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	[Serializable]
	public abstract class UnityEventBase
	{
		// Listeners added from code are never serialized, so a copied event starts without them.
		[NonSerialized] List<Delegate> calls;

		[Serializable]
		class PersistentCall
		{
			public Object target;
			public string methodName;
			public string stringArgument; // a call given a fixed string in the inspector, else empty
			public bool intMode; public int intArgument; // a call given a fixed int in the inspector
		}

		[SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

		List<Delegate> Calls { get { return calls ?? (calls = new List<Delegate>()); } }

		protected void AddCall(Delegate call) { if (call != null) Calls.Add(call); }
		protected void RemoveCall(Delegate call) { Calls.RemoveAll(c => c.Equals(call)); }

		// Listeners added or removed while the event runs take effect from the next Invoke.
		protected Delegate[] PrepareInvoke() { return Calls.ToArray(); }

		public void RemoveAllListeners() { Calls.Clear(); }

		/// <summary>As the editor's UnityEventTools.AddPersistentListener: the call's object (an engine object) and method are kept by name.</summary>
		protected void AddPersistentCall(Delegate call, string argument = null, int? number = null)
		{
			m_PersistentCalls.Add(new PersistentCall { target = (Object)call.Target, methodName = call.Method.Name, stringArgument = argument, intMode = number.HasValue, intArgument = number ?? 0 });
		}

		protected void InvokePersistent(object[] args)
		{
			foreach (PersistentCall call in m_PersistentCalls.ToArray())
				if (call.target != null)
				{
					object[] a = call.intMode ? new object[] { call.intArgument } : string.IsNullOrEmpty(call.stringArgument) ? args : new object[] { call.stringArgument };
					call.target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
						.First(m => m.Name == call.methodName && m.GetParameters().Length == a.Length).Invoke(call.target, a);
				}
		}
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { AddCall(call); }
		public void RemoveListener(UnityAction call) { RemoveCall(call); }
		public void AddPersistentListener(UnityAction call) { AddPersistentCall(call); }
		/// <summary>As the editor's UnityEventTools.AddStringPersistentListener: the call is made with that string.</summary>
		public void AddStringPersistentListener(UnityAction<string> call, string argument) { AddPersistentCall(call, argument); }
		/// <summary>As the editor's UnityEventTools.AddIntPersistentListener: the call is made with that int.</summary>
		public void AddIntPersistentListener(UnityAction<int> call, int argument) { AddPersistentCall(call, null, argument); }

		public void Invoke()
		{
			InvokePersistent(new object[0]);
			foreach (Delegate call in PrepareInvoke())
				((UnityAction)call)();
		}
	}

	[Serializable]
	public abstract class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { AddCall(call); }
		public void RemoveListener(UnityAction<T0> call) { RemoveCall(call); }
		public void AddPersistentListener(UnityAction<T0> call) { AddPersistentCall(call); }

		public void Invoke(T0 arg0)
		{
			InvokePersistent(new object[] { arg0 });
			foreach (Delegate call in PrepareInvoke())
				((UnityAction<T0>)call)(arg0);
		}
	}
}
