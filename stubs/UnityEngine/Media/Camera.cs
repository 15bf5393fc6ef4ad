// Stand-in for UnityEngine.Camera and CameraClearFlags (Unity engine): nothing is drawn; the projection maths
// (viewport/screen points to the world) is real, from the camera's transform and the screen size.
using System;
using System.Linq;

namespace UnityEngine
{
	public enum CameraClearFlags
	{
		Skybox = 1,
		Color = 2,
		SolidColor = 2,
		Depth = 3,
		Nothing = 4
	}

	public class Camera : Behaviour
	{
		/// <summary>The first enabled camera tagged MainCamera, else the first enabled camera; null when there is none.</summary>
		public static Camera main
		{
			get
			{
				Camera[] cameras = FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
				return cameras.FirstOrDefault(c => c.tag == "MainCamera") ?? cameras.FirstOrDefault();
			}
		}

		public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public RenderTexture targetTexture { get; set; }
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;

		// Without a target texture the camera draws to a landscape 1920x1080 screen.
		public int pixelWidth { get { return targetTexture != null ? targetTexture.width : 1920; } }
		public int pixelHeight { get { return targetTexture != null ? targetTexture.height : 1080; } }
		public float aspect { get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } }

		/// <summary>Draws nothing.</summary>
		public void Render() { }

		/// <summary>The world point at viewport (x, y) in 0..1 and z world units in front of the camera.</summary>
		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float halfHeight = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * position.z;
			float halfWidth = halfHeight * aspect;
			var local = new Vector3((position.x * 2f - 1f) * halfWidth, (position.y * 2f - 1f) * halfHeight, position.z);
			return transform.position + transform.rotation * local;
		}

		/// <summary>The inverse of ViewportToWorldPoint: viewport (x, y) and z world units in front of the camera.</summary>
		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float halfHeight = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
			float halfWidth = halfHeight * aspect;
			if (halfHeight == 0f) return new Vector3(0.5f, 0.5f, local.z);
			return new Vector3((local.x / halfWidth + 1f) * 0.5f, (local.y / halfHeight + 1f) * 0.5f, local.z);
		}

		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			return ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));
		}

		/// <summary>The ray from the near plane through a viewport point.</summary>
		public Ray ViewportPointToRay(Vector3 position)
		{
			Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 direction = orthographic ? transform.rotation * Vector3.forward : origin - transform.position;
			return new Ray(origin, direction);
		}

		/// <summary>The ray from the near plane through a screen point (pixels; z is ignored).</summary>
		public Ray ScreenPointToRay(Vector3 position)
		{
			return ViewportPointToRay(new Vector3(position.x / pixelWidth, position.y / pixelHeight, 0f));
		}
	}
}
