// Part of the engine stand-in (no Unity type): the vector and rotation arithmetic that Transform and RectTransform need,
// written against the fields of Vector2/Vector3/Quaternion.
using System;

namespace UnityEngine
{
	internal static class CoreMath
	{
		public static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }
		public static Vector3 Add(Vector3 a, Vector3 b) { return V(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 Sub(Vector3 a, Vector3 b) { return V(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 Mul(Vector3 a, Vector3 b) { return V(a.x * b.x, a.y * b.y, a.z * b.z); }
		public static Vector3 Div(Vector3 a, Vector3 b) { return V(Safe(a.x, b.x), Safe(a.y, b.y), Safe(a.z, b.z)); }
		static float Safe(float a, float b) { return b == 0f ? 0f : a / b; }
		public static Vector3 Cross(Vector3 a, Vector3 b) { return V(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
		public static Vector3 Normalize(Vector3 a)
		{
			float m = (float)Math.Sqrt(a.x * a.x + a.y * a.y + a.z * a.z);
			return m > 1e-5f ? V(a.x / m, a.y / m, a.z / m) : V(0f, 0f, 0f);
		}

		public static readonly Quaternion Identity = new Quaternion(0f, 0f, 0f, 1f);

		public static Quaternion Mul(Quaternion a, Quaternion b)
		{
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}

		public static Quaternion Inverse(Quaternion q)
		{
			float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
			if (n == 0f) return Identity;
			return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
		}

		public static Vector3 Rotate(Quaternion q, Vector3 v)
		{
			Vector3 u = V(q.x, q.y, q.z);
			Vector3 t = Cross(u, v);
			t = V(2f * t.x, 2f * t.y, 2f * t.z);
			Vector3 c = Cross(u, t);
			return V(v.x + q.w * t.x + c.x, v.y + q.w * t.y + c.y, v.z + q.w * t.z + c.z);
		}

		public static Quaternion AngleAxis(float degrees, Vector3 axis)
		{
			Vector3 n = Normalize(axis);
			double h = degrees * Math.PI / 360.0;
			float s = (float)Math.Sin(h);
			return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
		}

		// Unity's convention: rotate about Z, then X, then Y.
		public static Quaternion Euler(Vector3 e)
		{
			return Mul(Mul(AngleAxis(e.y, V(0f, 1f, 0f)), AngleAxis(e.x, V(1f, 0f, 0f))), AngleAxis(e.z, V(0f, 0f, 1f)));
		}

		public static Vector3 ToEuler(Quaternion q)
		{
			double sx = 2.0 * (q.w * q.x - q.y * q.z);
			double x = Math.Asin(Math.Max(-1.0, Math.Min(1.0, sx)));
			double y = Math.Atan2(2.0 * (q.w * q.y + q.x * q.z), 1.0 - 2.0 * (q.x * q.x + q.y * q.y));
			double z = Math.Atan2(2.0 * (q.w * q.z + q.x * q.y), 1.0 - 2.0 * (q.x * q.x + q.z * q.z));
			return V(Deg(x), Deg(y), Deg(z));
		}

		static float Deg(double r)
		{
			double d = r * 180.0 / Math.PI;
			d %= 360.0;
			if (d < 0) d += 360.0;
			return (float)d;
		}

		public static Quaternion LookRotation(Vector3 forward, Vector3 up)
		{
			Vector3 z = Normalize(forward);
			// A zero forward gives identity without any log here; Unity also logs that the look
			// rotation viewing vector is zero.
			if (z.x == 0f && z.y == 0f && z.z == 0f) return Identity;
			Vector3 x = Normalize(Cross(up, z));
			if (x.x == 0f && x.y == 0f && x.z == 0f) x = Normalize(Cross(V(1f, 0f, 0f), z));
			Vector3 y = Cross(z, x);
			float m00 = x.x, m01 = y.x, m02 = z.x, m10 = x.y, m11 = y.y, m12 = z.y, m20 = x.z, m21 = y.z, m22 = z.z;
			float tr = m00 + m11 + m22;
			if (tr > 0f)
			{
				float s = (float)Math.Sqrt(tr + 1f) * 2f;
				return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
			}
			if (m00 > m11 && m00 > m22)
			{
				float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
				return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
			}
			if (m11 > m22)
			{
				float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
				return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
			}
			float s2 = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
			return new Quaternion((m02 + m20) / s2, (m12 + m21) / s2, 0.25f * s2, (m10 - m01) / s2);
		}
	}
}
