// Part of the engine stand-in (no Unity type): coroutines and Invoke for MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static partial class Engine
	{
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static bool inEndOfFrame;

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			// A null routine returns null here; Unity throws a NullReferenceException for it
			// instead.
			if (routine == null) return null;
			if (owner.destroyed || owner.owner == null || !owner.owner.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				return null;
			}
			var co = new Coroutine { owner = owner, routine = routine };
			co.stack.Push(routine);
			coroutines.Add(co);
			Advance(co);
			return co;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, string methodName, object value)
		{
			MethodInfo m = FindMethod(owner.GetType(), methodName, value != null, value);
			if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			IEnumerator routine;
			try
			{
				routine = (IEnumerator)m.Invoke(owner, m.GetParameters().Length == 1 ? new[] { value } : null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return null;
			}
			Coroutine co = StartCoroutine(owner, routine);
			if (co != null) co.methodName = methodName;
			return co;
		}

		internal static void StopCoroutine(MonoBehaviour owner, object routineOrName)
		{
			foreach (Coroutine co in coroutines)
				if (co.owner == (object)owner && (routineOrName == (object)co || routineOrName == co.routine || (routineOrName is string && (string)routineOrName == co.methodName)))
					co.done = true;
		}

		internal static void StopAllCoroutines(MonoBehaviour owner)
		{
			foreach (Coroutine co in coroutines)
				if (co.owner == (object)owner)
					co.done = true;
		}

		// Runs the coroutine until its next yield (nested IEnumerators run in place) or its end.
		static void Advance(Coroutine co)
		{
			while (!co.done)
			{
				IEnumerator top = co.stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					co.done = true;
					return;
				}
				if (co.done) return;
				if (!more)
				{
					co.stack.Pop();
					if (co.stack.Count == 0)
					{
						co.done = true;
						ResumeWaiters(co);
					}
					continue;
				}
				object current = top.Current;
				var nested = current as IEnumerator;
				if (nested != null)
				{
					co.stack.Push(nested);
					continue;
				}
				co.waitFor = current;
				co.yieldFrame = Time.frameCount;
				co.yieldedAtEnd = inEndOfFrame;
				var seconds = current as WaitForSeconds;
				if (seconds != null) co.resumeAt = Time.time + seconds.seconds;
				var realtime = current as WaitForSecondsRealtime;
				if (realtime != null) co.resumeAt = Time.realtimeSinceStartup + realtime.seconds;
				return;
			}
		}

		// A coroutine waiting on another goes on as soon as that one ends.
		static void ResumeWaiters(Coroutine finished)
		{
			foreach (Coroutine w in coroutines.ToList())
				if (!w.done && w.waitFor == (object)finished)
				{
					w.waitFor = null;
					Advance(w);
				}
		}

		static bool Ready(Coroutine co, bool endOfFrame)
		{
			object w = co.waitFor;
			if (w is WaitForEndOfFrame)
				return endOfFrame && (co.yieldFrame < Time.frameCount || !co.yieldedAtEnd);
			if (endOfFrame) return false;
			var child = w as Coroutine;
			if (child != null) return child.done;
			var op = w as AsyncOperation;
			if (op != null) return op.isDone;
			if (co.yieldFrame >= Time.frameCount) return false;
			if (w is WaitForSeconds) return Time.time >= co.resumeAt;
			if (w is WaitForSecondsRealtime) return Time.realtimeSinceStartup >= co.resumeAt;
			// Any other yielded value resumes on the frame after its yield; Unity gives
			// WaitForFixedUpdate its own timing, resuming after the next FixedUpdate.
			return true;
		}

		static void RunCoroutines(bool endOfFrame)
		{
			inEndOfFrame = endOfFrame;
			foreach (Coroutine co in coroutines.ToList())
			{
				if (co.done) continue;
				if (co.owner.destroyed || !co.owner.owner.activeInHierarchy)
				{
					co.done = true;
					continue;
				}
				if (Ready(co, endOfFrame))
				{
					co.waitFor = null;
					Advance(co);
				}
			}
			inEndOfFrame = false;
			coroutines.RemoveAll(c => c.done);
		}

		// ---- Invoke ----

		sealed class InvokeEntry
		{
			public MonoBehaviour owner;
			public string method;
			public float due, repeat;
			public bool cancelled;
		}

		static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();

		internal static void Invoke(MonoBehaviour owner, string methodName, float time, float repeatRate)
		{
			invokes.Add(new InvokeEntry { owner = owner, method = methodName, due = Time.time + time, repeat = repeatRate });
		}

		internal static void CancelInvoke(MonoBehaviour owner, string methodName)
		{
			foreach (InvokeEntry e in invokes)
				if (e.owner == (object)owner && (methodName == null || e.method == methodName))
					e.cancelled = true;
			invokes.RemoveAll(e => e.cancelled);
		}

		internal static bool IsInvoking(MonoBehaviour owner, string methodName)
		{
			return invokes.Any(e => !e.cancelled && e.owner == (object)owner && (methodName == null || e.method == methodName));
		}

		static void RunInvokes()
		{
			foreach (InvokeEntry e in invokes.ToList())
			{
				if (e.cancelled || Time.time < e.due) continue;
				if (e.owner.destroyed)
				{
					e.cancelled = true;
					continue;
				}
				if (e.repeat > 0f)
					e.due += e.repeat;
				else
					e.cancelled = true;
				if (!CallMessage(e.owner, e.method))
					Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called.");
			}
			invokes.RemoveAll(e => e.cancelled);
		}
	}
}
