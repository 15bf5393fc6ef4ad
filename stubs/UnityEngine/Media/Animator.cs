// Stand-in for UnityEngine.Animator and its companions (Unity engine): holds the states played and the parameters set;
// there is no state graph, so states change only through Play/CrossFade (or a trigger the controller maps to a state); a layer
// starts in its first listed state, and a state's normalized time runs on with the clock (clips one second long). Each frame
// (after Update) the events of the clip a playing state runs fire once as the state's time passes theirs, sent to the components
// of the animator's object as Unity's animation events are (a method taking one gets the AnimationEvent).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Animator : Behaviour
	{
		readonly Dictionary<int, object> values = new Dictionary<int, object>();
		readonly Dictionary<int, AnimatorStateInfo> states = new Dictionary<int, AnimatorStateInfo>();
		readonly Dictionary<int, float> entered = new Dictionary<int, float>();
		readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
		readonly Dictionary<int, float> fired = new Dictionary<int, float>();
		readonly Dictionary<int, int> entries = new Dictionary<int, int>();

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
		public Avatar avatar { get; set; }
		public float speed { get; set; } = 1f;
		public bool applyRootMotion { get; set; }

		/// <summary>The controller's layers; an animator without a controller has none.</summary>
		public int layerCount { get { return runtimeAnimatorController != null ? runtimeAnimatorController.layers.Count : 0; } }
		public string GetLayerName(int layerIndex) { return ValidLayer(layerIndex) ? runtimeAnimatorController.layers[layerIndex] : null; }
		public float GetLayerWeight(int layerIndex) { float w; return layerWeights.TryGetValue(layerIndex, out w) ? w : (layerIndex == 0 ? 1f : 0f); }
		public void SetLayerWeight(int layerIndex, float weight) { layerWeights[layerIndex] = weight; }

		public AnimatorControllerParameter[] parameters
		{
			get { return runtimeAnimatorController != null ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0]; }
		}

		bool ValidLayer(int layer) { return layer >= 0 && layer < layerCount; }

		/// <summary>A stable hash of a state or parameter name (the CRC-32 of its UTF-8 bytes, as Unity uses).</summary>
		public static int StringToHash(string name) { return (int)Crc32.Compute(System.Text.Encoding.UTF8.GetBytes(name ?? "")); }

		public void SetFloat(string name, float value) { values[StringToHash(name)] = value; }
		public void SetFloat(int id, float value) { values[id] = value; }
		public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
		public float GetFloat(int id) { object v; return values.TryGetValue(id, out v) && v is float ? (float)v : 0f; }
		public void SetBool(string name, bool value) { values[StringToHash(name)] = value; }
		public void SetBool(int id, bool value) { values[id] = value; }
		public bool GetBool(string name) { return GetBool(StringToHash(name)); }
		public bool GetBool(int id) { object v; return values.TryGetValue(id, out v) && v is bool && (bool)v; }
		public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }

		/// <summary>Sets the trigger; when the controller maps it to a state (triggerStates), that state is entered at once and the trigger used up.</summary>
		public void SetTrigger(int id)
		{
			values[id] = true;
			if (runtimeAnimatorController == null) return;
			foreach (var entry in runtimeAnimatorController.triggerStates)
			{
				if (StringToHash(entry.Key) != id) continue;
				int dot = entry.Value.IndexOf('.');
				int layer = dot < 0 ? 0 : Math.Max(0, runtimeAnimatorController.layers.IndexOf(entry.Value.Substring(0, dot)));
				Play(entry.Value, layer, 0f);
				values[id] = false;
				return;
			}
		}
		public void ResetTrigger(string name) { values[StringToHash(name)] = false; }
		public void ResetTrigger(int id) { values[id] = false; }

		/// <summary>Enters a state at once. A name without a dot is taken in the layer's own path ("Base Layer.Idle").</summary>
		public void Play(string stateName) { Play(stateName, -1, 0f); }
		public void Play(string stateName, int layer) { Play(stateName, layer, 0f); }
		public void Play(string stateName, int layer, float normalizedTime)
		{
			int l = layer < 0 ? 0 : layer;
			string shortName = stateName;
			string fullPath = stateName;
			int dot = stateName.LastIndexOf('.');
			if (dot >= 0)
			{
				shortName = stateName.Substring(dot + 1);
				if (layer < 0 && runtimeAnimatorController != null)
					l = Math.Max(0, runtimeAnimatorController.layers.IndexOf(stateName.Substring(0, dot)));
			}
			else
				fullPath = (GetLayerName(l) ?? "Base Layer") + "." + stateName;
			Enter(l, new AnimatorStateInfo(StringToHash(fullPath), StringToHash(shortName), float.IsInfinity(normalizedTime) ? 0f : normalizedTime, speed));
		}
		public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f)
		{
			int l = layer < 0 ? 0 : layer;
			Enter(l, new AnimatorStateInfo(stateNameHash, stateNameHash, normalizedTime, speed));
		}

		void Enter(int layer, AnimatorStateInfo state)
		{
			states[layer] = state;
			entered[layer] = Time.time;
			fired[layer] = state.normalizedTime;
			int n;
			entries[layer] = entries.TryGetValue(layer, out n) ? n + 1 : 1;
		}

		/// <summary>Called by the frame loop on an active animator: for each layer whose state runs a clip (the controller's
		/// stateClips), the clip's events whose time the state's time has passed since the last frame are sent to the object's
		/// components, with the state and the clip (weight 1). A state entered by an event ends its old clip's events.</summary>
		internal void FireEvents()
		{
			if (runtimeAnimatorController == null || runtimeAnimatorController.stateClips.Count == 0) return;
			for (int l = 0; l < layerCount; l++)
			{
				AnimatorStateInfo info = GetCurrentAnimatorStateInfo(l);
				AnimationClip clip = null;
				foreach (var entry in runtimeAnimatorController.stateClips)
					if (info.IsName(entry.Key)) clip = entry.Value;
				float from, to = info.normalizedTime;
				if (clip == null || !fired.TryGetValue(l, out from)) continue;
				fired[l] = to;
				int count = entries[l];
				foreach (AnimationEvent e in clip.events)
				{
					if (e.time < from || e.time >= to) continue;
					var sent = new AnimationEvent { functionName = e.functionName, stringParameter = e.stringParameter, floatParameter = e.floatParameter,
						intParameter = e.intParameter, objectReferenceParameter = e.objectReferenceParameter, time = e.time, animatorStateInfo = info,
						animatorClipInfo = new AnimatorClipInfo { clip = clip, weight = 1f } };
					Engine.SendMessage(gameObject, e.functionName, sent, SendMessageOptions.RequireReceiver);
					if (destroyed || !isActiveAndEnabled || entries[l] != count) break;
				}
				if (destroyed || !isActiveAndEnabled) return;
			}
		}

		/// <summary>Without a graph to blend through, a cross-fade enters the state at once.</summary>
		public void CrossFade(string stateName, float transitionDuration) { Play(stateName, -1, 0f); }
		public void CrossFade(string stateName, float transitionDuration, int layer) { Play(stateName, layer, 0f); }
		public void CrossFade(string stateName, float transitionDuration, int layer, float normalizedTime) { Play(stateName, layer, normalizedTime); }

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			AnimatorStateInfo info;
			if (!states.ContainsKey(layerIndex) && ValidLayer(layerIndex))
			{
				string first = runtimeAnimatorController.states.Find(s => s.StartsWith(GetLayerName(layerIndex) + ".", StringComparison.Ordinal));
				if (first != null) Play(first, layerIndex, 0f);
			}
			if (!states.TryGetValue(layerIndex, out info)) return default(AnimatorStateInfo);
			return new AnimatorStateInfo(info.fullPathHash, info.shortNameHash, info.normalizedTime + (Time.time - entered[layerIndex]) * speed, speed);
		}
		public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return default(AnimatorStateInfo); }
		public bool IsInTransition(int layerIndex) { return false; }
		public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) { return new AnimatorClipInfo[0]; }
		public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) { return new AnimatorClipInfo[0]; }

		/// <summary>True when the controller lists the state (by full path "Layer.State" or by name within the layer).</summary>
		public bool HasState(int layerIndex, int stateID)
		{
			if (!ValidLayer(layerIndex)) return false;
			string layerName = runtimeAnimatorController.layers[layerIndex];
			foreach (string s in runtimeAnimatorController.states)
			{
				if (!s.StartsWith(layerName + ".", StringComparison.Ordinal)) continue;
				if (StringToHash(s) == stateID || StringToHash(s.Substring(layerName.Length + 1)) == stateID) return true;
			}
			return false;
		}
	}

	public struct AnimatorStateInfo
	{
		readonly int m_FullPath, m_Name;
		readonly float m_NormalizedTime, m_Speed;

		internal AnimatorStateInfo(int fullPath, int shortName, float normalizedTime, float speed)
		{
			m_FullPath = fullPath; m_Name = shortName; m_NormalizedTime = normalizedTime; m_Speed = speed;
		}

		public int fullPathHash { get { return m_FullPath; } }
		public int shortNameHash { get { return m_Name; } }
		public float normalizedTime { get { return m_NormalizedTime; } }
		public float length { get { return 1f; } }
		public float speed { get { return m_Speed; } }
		public bool loop { get { return false; } }
		public bool IsName(string name) { int h = Animator.StringToHash(name); return h == m_FullPath || h == m_Name; }
	}

	public struct AnimatorClipInfo
	{
		public AnimationClip clip { get; set; }
		public float weight { get; set; }
	}

	public enum AnimatorControllerParameterType
	{
		Float = 1,
		Int = 3,
		Bool = 4,
		Trigger = 9
	}

	public class AnimatorControllerParameter
	{
		public string name { get; set; } = "";
		public AnimatorControllerParameterType type { get; set; }
		public int nameHash { get { return Animator.StringToHash(name); } }
		public float defaultFloat { get; set; }
		public int defaultInt { get; set; }
		public bool defaultBool { get; set; }
	}

	/// <summary>A controller held as data: its layer names, state paths ("Layer.State"), parameters, clips, for each
	/// trigger the state ("Layer.State") it leads to, standing in for the state graph, and the clip a state runs.</summary>
	public class RuntimeAnimatorController : Object
	{
		public List<string> layers = new List<string> { "Base Layer" };
		public List<string> states = new List<string>();
		public Dictionary<string, string> triggerStates = new Dictionary<string, string>();
		public Dictionary<string, AnimationClip> stateClips = new Dictionary<string, AnimationClip>();
		public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
		public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
	}

	public class AnimatorOverrideController : RuntimeAnimatorController
	{
		public RuntimeAnimatorController runtimeAnimatorController { get; set; }
	}

	public class Avatar : Object
	{
		public bool isValid { get { return true; } }
		public bool isHuman { get; set; }
	}

	public class AnimationClip : Object
	{
		public float length { get; set; }
		public float frameRate { get; set; } = 60f;
		public bool isLooping { get; set; }
		public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
	}

	public class AnimationEvent
	{
		public string functionName { get; set; } = "";
		public string stringParameter { get; set; } = "";
		public float floatParameter { get; set; }
		public int intParameter { get; set; }
		public Object objectReferenceParameter { get; set; }
		public float time { get; set; }
		public AnimatorStateInfo animatorStateInfo { get; set; }
		public AnimatorClipInfo animatorClipInfo { get; set; }
	}

	/// <summary>CRC-32 (IEEE), used for Animator hashes and PNG chunks.</summary>
	internal static class Crc32
	{
		static readonly uint[] table = Build();

		static uint[] Build()
		{
			var t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				t[n] = c;
			}
			return t;
		}

		public static uint Compute(byte[] data) { return Compute(data, 0, data.Length); }
		public static uint Compute(byte[] data, int offset, int count)
		{
			uint c = 0xFFFFFFFFu;
			for (int i = offset; i < offset + count; i++)
				c = table[(c ^ data[i]) & 0xFF] ^ (c >> 8);
			return c ^ 0xFFFFFFFFu;
		}
	}
}
