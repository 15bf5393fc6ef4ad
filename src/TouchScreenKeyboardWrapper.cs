/*
 * Opens the platform touch keyboard and, once it closes with done, passes the typed text to the
 * stored callback. While it is open, each Update trims the text to maxLength.
 */
using System;
using UnityEngine;

public class TouchScreenKeyboardWrapper : Singleton<TouchScreenKeyboardWrapper>
{
	public GameObject defaultInputDialog;

	private TouchScreenKeyboard keyboard;

	private Action<string> onDone;

	private int maxLength = -1;

	private void Update()
	{
		if (keyboard != null)
		{
			if (keyboard.active)
			{
				// The default of -1 means no limit.
				if (maxLength > -1 && keyboard.text.Length > maxLength)
				{
					keyboard.text = keyboard.text.Substring(0, maxLength);
				}
			}
			else
			{
				// If the keyboard closes without done, the callback is skipped; either way the
				// state is cleared so the next Activate starts fresh.
				if (keyboard.done)
				{
					if (onDone != null)
					{
						onDone(keyboard.text);
					}
				}
				keyboard = null;
				onDone = null;
			}
		}
	}

	/// <summary>
	/// A second call before the first keyboard closes replaces the stored callback and keyboard.
	/// </summary>
	public void Activate(Action<string> on_done, string title = "", int max_length = -1, GameObject ui_prefab = null)
	{
		onDone = on_done;
		keyboard = TouchScreenKeyboard.Open(string.Empty);
		maxLength = max_length;
	}
}
