// Stand-in for iTween, the tweening library: a tween sets its end values at once, calls onupdate with the end value and
// then oncomplete; delays and durations are not waited for, so there is never a running tween to stop.
using System;
using System.Collections;
using UnityEngine;

public static class iTween
{
	public enum EaseType
	{
		linear,
		easeInQuad,
		easeOutQuad,
		easeInOutQuad,
		easeInCubic,
		easeOutCubic,
		easeInOutSine,
		easeInBack,
		easeOutBack
	}

	/// <summary>Pairs of key and value into a Hashtable.</summary>
	public static Hashtable Hash(params object[] args)
	{
		var table = new Hashtable(args.Length / 2);
		for (int i = 0; i + 1 < args.Length; i += 2)
			table[args[i]] = args[i + 1];
		return table;
	}

	public static void ValueTo(GameObject target, Hashtable args)
	{
		object to = args["to"];
		if (to is int || to is float || to is double || to is long)
			to = Convert.ToSingle(to);
		Finish(target, args, to);
	}

	public static void MoveTo(GameObject target, Hashtable args)
	{
		Vector3 position = (Vector3)args["position"];
		if (IsLocal(args))
			target.transform.localPosition = position;
		else
			target.transform.position = position;
		Finish(target, args, null);
	}

	public static void RotateTo(GameObject target, Hashtable args)
	{
		Vector3 rotation = (Vector3)args["rotation"];
		if (IsLocal(args))
			target.transform.localEulerAngles = rotation;
		else
			target.transform.eulerAngles = rotation;
		Finish(target, args, null);
	}

	public static void ScaleTo(GameObject target, Hashtable args)
	{
		target.transform.localScale = (Vector3)args["scale"];
		Finish(target, args, null);
	}

	public static void ScaleTo(GameObject target, Vector3 scale, float time)
	{
		ScaleTo(target, Hash("scale", scale, "time", time));
	}

	/// <summary>Scales from the given scale back to the current one, which is where it ends.</summary>
	public static void ScaleFrom(GameObject target, Hashtable args)
	{
		Finish(target, args, null);
	}

	/// <summary>A punch shakes the scale and settles back where it was.</summary>
	public static void PunchScale(GameObject target, Hashtable args)
	{
		Finish(target, args, null);
	}

	public static void PunchScale(GameObject target, Vector3 amount, float time)
	{
		PunchScale(target, Hash("amount", amount, "time", time));
	}

	public static void Stop(GameObject target)
	{
	}

	public static void StopByName(GameObject target, string name)
	{
	}

	static bool IsLocal(Hashtable args)
	{
		return args.ContainsKey("islocal") && (bool)args["islocal"];
	}

	/// <summary>onupdate with the end value (ValueTo only), then oncomplete; a name is sent as a message to the
	/// callback's target object, else to the tweened one.</summary>
	static void Finish(GameObject target, Hashtable args, object endValue)
	{
		if (endValue != null)
			Call(args["onupdate"], args["onupdatetarget"] as GameObject ?? target, endValue);
		Call(args["oncomplete"], args["oncompletetarget"] as GameObject ?? target, null);
	}

	static void Call(object callback, GameObject receiver, object value)
	{
		var action = callback as Action<object>;
		if (action != null)
		{
			action(value);
			return;
		}
		var method = callback as string;
		if (method != null && receiver != null)
			receiver.SendMessage(method, value, SendMessageOptions.DontRequireReceiver);
	}
}
