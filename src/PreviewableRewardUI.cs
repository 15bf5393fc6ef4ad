/*
 * Shows a reward preview when clicked. OnPointerClick plays the generic button sound and queues a
 * message box with a single OK button. The box's text is built from Title and Body, and its extra
 * content comes from the CreateCustomContent factory when one is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PreviewableRewardUI : RewardUI
{
	public string Title { get; set; }
	public string Body { get; set; }
	public Func<GameObject> CreateCustomContent { get; set; }
	public Button button;

	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{
	}

	public void OnPointerClick()
	{
		Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);

		if (CreateCustomContent != null)
		{
			// Both Title and Body give "Title:" followed by a blank line and Body; Title alone
			// gives just Title; otherwise the text is empty and the box shows only the custom
			// content. The factory is invoked on every click, so new content is created each time.
			if (Title != string.Empty && Body != string.Empty)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(
					string.Format("{0}:\n\n{1}", Title, Body),
					true,
					desired_buttons: new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(("FE_OK").Localise(), MessageBox.ButtonData.ButtonType.Generic) },
					auto_dismiss: null,
					prefab: null,
					custom_content: CreateCustomContent.Invoke());
			}
			else if (Title != string.Empty)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(
					Title,
					true,
					desired_buttons: new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(("FE_OK").Localise(), MessageBox.ButtonData.ButtonType.Generic) },
					auto_dismiss: null,
					prefab: null,
					custom_content: CreateCustomContent.Invoke());
			}
			else
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(
					string.Empty,
					true,
					desired_buttons: new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(("FE_OK").Localise(), MessageBox.ButtonData.ButtonType.Generic) },
					auto_dismiss: null,
					prefab: null,
					custom_content: CreateCustomContent.Invoke());
			}
		}
		else
		{
			// Without custom content, an empty Title means no message box is queued and only the
			// sound plays.
			if (Title != string.Empty && Body != string.Empty)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(
					string.Format("{0}:\n\n{1}", Title, Body),
					true,
					desired_buttons: new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(("FE_OK").Localise(), MessageBox.ButtonData.ButtonType.Generic) },
					auto_dismiss: null,
					prefab: null,
					custom_content: null);
			}
			else if (Title != string.Empty)
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(
					Title,
					true,
					desired_buttons: new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(("FE_OK").Localise(), MessageBox.ButtonData.ButtonType.Generic) },
					auto_dismiss: null,
					prefab: null,
					custom_content: null);
			}
		}
	}

	void OnDestroy()
	{

	}
}
