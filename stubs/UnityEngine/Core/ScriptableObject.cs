// Stand-in for UnityEngine.ScriptableObject (Unity engine): a data object outside any scene; CreateInstance sends OnEnable.
using System;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

		public static ScriptableObject CreateInstance(Type type)
		{
			var so = (ScriptableObject)Activator.CreateInstance(type, true);
			Engine.PrepareNew(so);
			Engine.Register(so);
			return so;
		}
	}
}
