// Stand-in for UnityEngine.AnimationCurve and Keyframe (Unity engine): keys evaluated by linear interpolation.
using System;

namespace UnityEngine
{
	public struct Keyframe
	{
		public float time, value, inTangent, outTangent;
		public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
		public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
	}

	[Serializable]
	public class AnimationCurve
	{
		Keyframe[] m_Keys;

		public AnimationCurve() { m_Keys = new Keyframe[0]; }
		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

		/// <summary>A copy of the keys, sorted by time; setting it replaces them.</summary>
		public Keyframe[] keys
		{
			get { return (Keyframe[])m_Keys.Clone(); }
			set
			{
				m_Keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
				Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
			}
		}

		public int length { get { return m_Keys.Length; } }
		public Keyframe this[int index] { get { return m_Keys[index]; } }

		public int AddKey(float time, float value) { return AddKey(new Keyframe(time, value)); }
		public int AddKey(Keyframe key)
		{
			var list = new System.Collections.Generic.List<Keyframe>(m_Keys);
			int i = list.FindIndex(k => k.time > key.time);
			if (i < 0) i = list.Count;
			list.Insert(i, key);
			m_Keys = list.ToArray();
			return i;
		}

		/// <summary>The curve's value at time: linear between keys, held at the first/last key outside them, 0 with no keys.</summary>
		public float Evaluate(float time)
		{
			if (m_Keys.Length == 0) return 0f;
			if (time <= m_Keys[0].time) return m_Keys[0].value;
			for (int i = 1; i < m_Keys.Length; i++)
			{
				Keyframe b = m_Keys[i];
				if (time <= b.time)
				{
					Keyframe a = m_Keys[i - 1];
					float span = b.time - a.time;
					return span <= 0f ? b.value : a.value + (b.value - a.value) * ((time - a.time) / span);
				}
			}
			return m_Keys[m_Keys.Length - 1].value;
		}

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
		}
	}
}
