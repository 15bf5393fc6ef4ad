// Stand-in for UnityEngine.RectTransformUtility (Unity engine): screen points onto a RectTransform's plane, by real ray-plane maths.
namespace UnityEngine
{
	public static class RectTransformUtility
	{
		/// <summary>The ray through a screen point: from the camera, or straight into the screen when there is none (an overlay canvas).</summary>
		static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
		{
			if (cam != null) return cam.ScreenPointToRay(screenPos);
			return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
		}

		/// <summary>Where the ray through screenPoint meets the rectangle's plane; false when it runs parallel to it or points away.</summary>
		public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
		{
			worldPoint = Vector3.zero;
			Ray ray = ScreenPointToRay(cam, screenPoint);
			Vector3 normal = rect.rotation * Vector3.back;
			float denominator = Vector3.Dot(ray.direction, normal);
			if (Mathf.Abs(denominator) < 1E-06f) return false;
			float distance = Vector3.Dot(rect.position - ray.origin, normal) / denominator;
			if (distance < 0f) return false;
			worldPoint = ray.GetPoint(distance);
			return true;
		}

		/// <summary>The same point in the rectangle's local space.</summary>
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = Vector2.zero;
			Vector3 world;
			if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out world)) return false;
			localPoint = rect.InverseTransformPoint(world);
			return true;
		}
	}
}
