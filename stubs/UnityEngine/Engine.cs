// The engine stand-in's own core (no Unity type): object registry, lifecycle, coroutines, Invoke, the frame loop and scenes.
// The start and the tests drive it through Engine.Step / Engine.Run.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Engine
	{
		internal static void Register(GameObject go) { throw new NotImplementedException(); }
		internal static Component AddComponent(GameObject go, Type type) { throw new NotImplementedException(); }
		internal static void SetActive(GameObject go, bool value) { throw new NotImplementedException(); }
		internal static void OnEnabledChanged(Behaviour b) { throw new NotImplementedException(); }
		internal static void OnParentChanged(Transform t) { }
		internal static void Destroy(Object obj, float delay) { throw new NotImplementedException(); }
		internal static void DestroyNow(Object obj) { throw new NotImplementedException(); }
		internal static void DontDestroyOnLoad(Object obj) { throw new NotImplementedException(); }
		internal static Object Instantiate(Object original, Transform parent) { throw new NotImplementedException(); }
		internal static Object Instantiate(Object original, Transform parent, Vector3 position, Quaternion rotation) { throw new NotImplementedException(); }
		internal static IEnumerable<Object> FindObjectsOfType(Type type) { throw new NotImplementedException(); }
		internal static GameObject Find(string name) { throw new NotImplementedException(); }
		internal static void SendMessage(GameObject go, string methodName, object value, SendMessageOptions options) { throw new NotImplementedException(); }
		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) { throw new NotImplementedException(); }
		internal static Coroutine StartCoroutine(MonoBehaviour owner, string methodName, object value) { throw new NotImplementedException(); }
		internal static void StopCoroutine(MonoBehaviour owner, object routineOrName) { throw new NotImplementedException(); }
		internal static void StopAllCoroutines(MonoBehaviour owner) { throw new NotImplementedException(); }
		internal static void Invoke(MonoBehaviour owner, string methodName, float time, float repeatRate) { throw new NotImplementedException(); }
		internal static void CancelInvoke(MonoBehaviour owner, string methodName) { throw new NotImplementedException(); }
		internal static bool IsInvoking(MonoBehaviour owner, string methodName) { throw new NotImplementedException(); }

		/// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, then end-of-frame destruction; Time moves by deltaTime.</summary>
		public static void Step(float deltaTime) { throw new NotImplementedException(); }
	}
}
