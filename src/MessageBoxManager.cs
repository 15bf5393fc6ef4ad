/*
 * Queues message boxes and shows them one at a time on the current canvas. Enqueue builds the
 * box's data, instantiates the prefab inactive and unparented, and stores it. Update later moves
 * the oldest box onto the canvas once none is active. A box frees the slot by being destroyed,
 * because Unity then compares the stored reference as null.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

public class MessageBoxManager : Singleton<MessageBoxManager>
{
	public GameObject ui;

	/// <summary>
	/// The box now on screen; null when none is shown or once its GameObject has been destroyed.
	/// </summary>
	private GameObject activeMessageBox = null;
	Queue<GameObject> data = new Queue<GameObject>();

	public bool IsShowingMessage()
	{
		return activeMessageBox != null;
	}

	/// <summary>
	/// Acts only when the box's data allows dismissal, and dismisses by invoking the Button on the
	/// box's own GameObject, so it takes the same path as a real click.
	/// </summary>
	public void DismissActiveMessageBox()
	{
		if (activeMessageBox)
		{
			MessageBox box = activeMessageBox.GetComponent<MessageBox>();

			if (box.BoxData.canDismiss)
			{
				Button button = box.GetComponent<Button>();

				if (button)
				{
					button.onClick.Invoke();
				}
			}
		}
	}

	/// <summary>
	/// Checked in order: the front-end canvas, then the game's main canvas, then any Canvas in the
	/// scene. While it is null, Update leaves boxes queued.
	/// </summary>
	public Canvas Canvas
	{
		get 
		{ 
			if (FrontEnd.Instance)
			{
				return FrontEnd.Instance.FrontEndCanvas;
			}
			else if (Game.Instance)
			{
				return Game.Instance.MainCanvas;
			}

			return FindObjectOfType<Canvas>(); 
		}
	}

	public GameObject Enqueue(string message, bool can_dismiss, List<MessageBox.ButtonData> desired_buttons, Func<bool> auto_dismiss = null, GameObject prefab = null, GameObject custom_content = null)
	{
		// Wraps the fixed text in a delegate so both overloads share one path.
		return Enqueue(() => { return message; }, can_dismiss, desired_buttons, auto_dismiss, prefab, custom_content);
	}

	public GameObject Enqueue(Func<string> message, bool can_dismiss, List<MessageBox.ButtonData> desired_buttons, Func<bool> auto_dismiss = null, GameObject prefab = null, GameObject custom_content = null)
	{
		MessageBox.Data boxData = new MessageBox.Data()
		{
			message = message,
			buttonsAndMessages = desired_buttons,
			customContent = custom_content,
			autoDismiss = auto_dismiss,
			canDismiss = can_dismiss
		};

		GameObject newMessage = Instantiate(prefab != null ? prefab : ui);

		newMessage.GetComponent<MessageBox>().BoxData = boxData;
		newMessage.SetActive(false);

		data.Enqueue(newMessage);

		return newMessage;
	}

	void Update()
	{
		if (activeMessageBox == null)
		{
			if (data.Count > 0)
			{
				if (Canvas != null)
				{
					activeMessageBox = data.Peek();

					if (activeMessageBox != null)
					{
						activeMessageBox.transform.SetParent(Canvas.transform, false);
						activeMessageBox.SetActive(true);
					}

					// Dequeued even if the peeked box was destroyed while waiting, so that box is
					// dropped and the next one gets its turn on a later frame.
					data.Dequeue();
				}
			}
		}
	}
}
