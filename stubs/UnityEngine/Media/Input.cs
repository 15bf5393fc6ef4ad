// Stand-in for UnityEngine.Input, Touch, TouchPhase, KeyCode and TouchScreenKeyboard (Unity engine): a device with no
// touches but those the host holds (Engine.Touch), no keys or buttons pressed but the keys the host taps (Engine.TapKey), and an on-screen keyboard that holds its text until someone sets it done.
using System;

namespace UnityEngine
{
	public enum TouchPhase
	{
		Began,
		Moved,
		Stationary,
		Ended,
		Canceled
	}

	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public Vector2 deltaPosition { get; set; }
		public TouchPhase phase { get; set; }
		public int tapCount { get; set; }
	}

	public enum KeyCode
	{
		None = 0,
		Backspace = 8,
		Tab = 9,
		Return = 13,
		Escape = 27,
		Space = 32,
		UpArrow = 273,
		DownArrow = 274,
		RightArrow = 275,
		LeftArrow = 276,
		Mouse0 = 323,
		Mouse1 = 324,
		Mouse2 = 325
	}

	public static class Input
	{
		public static bool multiTouchEnabled { get; set; } = true;
		internal static Touch[] touches = new Touch[0];
		public static int touchCount { get { return touches.Length; } }
		public static Vector3 mousePosition { get { return Vector3.zero; } }

		/// <summary>The touches the host holds down (Engine.Touch); another index is out of range (as in Unity).</summary>
		public static Touch GetTouch(int index)
		{
			if (index < 0 || index >= touches.Length) throw new ArgumentException("Index out of bounds.");
			return touches[index];
		}

		internal static KeyCode tapped;
		internal static int tappedAt = -10;

		public static bool GetKey(KeyCode key) { return GetKeyDown(key); }
		public static bool GetKeyDown(KeyCode key) { return key == tapped && Time.frameCount == tappedAt; }
		public static bool GetKeyUp(KeyCode key) { return key == tapped && Time.frameCount == tappedAt + 1; }
		public static bool GetMouseButton(int button) { return false; }
		public static bool GetMouseButtonDown(int button) { return false; }
		public static bool GetMouseButtonUp(int button) { return false; }
	}

	public static partial class Engine
	{
		/// <summary>Host: a tap of the key (e.g. the Android back key, Escape): down on the next frame, up on the frame after.</summary>
		public static void TapKey(KeyCode key) { Input.tapped = key; Input.tappedAt = Time.frameCount + 1; }

		/// <summary>Host: the fingers on the screen from now on, at these screen positions (none: all lifted).</summary>
		public static void Touch(params Vector2[] positions)
		{
			var touches = new Touch[positions.Length];
			for (int i = 0; i < positions.Length; i++)
				touches[i] = new Touch { fingerId = i, position = positions[i], phase = i < Input.touches.Length ? TouchPhase.Moved : TouchPhase.Began,
					deltaPosition = i < Input.touches.Length ? positions[i] - Input.touches[i].position : Vector2.zero, tapCount = 1 };
			Input.touches = touches;
		}
	}

	public enum TouchScreenKeyboardType
	{
		Default
	}

	public class TouchScreenKeyboard
	{
		/// <summary>Opens a keyboard holding text; it stays active and not done until done is set.</summary>
		public static TouchScreenKeyboard Open(string text) { return new TouchScreenKeyboard { text = text ?? "", active = true }; }
		public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType) { return Open(text); }

		public string text { get; set; }
		public bool active { get; set; }
		public bool done { get; set; }
		public bool wasCanceled { get; set; }
	}
}
