/*
 * A single mailbox row that shows a message's localised title, an unread alert and an expiry
 * countdown. Clicking it opens the message in a MessageScroll. For Generic and Evil messages,
 * closing the scroll calls MailBoxUI.Read. For Gift messages, pressing the button calls
 * MailBoxUI.Collect and then removes this row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class MailButton : MonoBehaviour
{
    public Image BG;
	public Image alert;
	public GameObject expiry;
	public TextMeshProUGUI expiryTime;
    /// <summary>
    /// Write-only through Message; a null value keeps the old title text.
    /// </summary>
    private MailBoxUI.Message message;

    public Text TitleText;

    public MailBoxUI.Message Message
    {
        set
        {
            this.message = value;
            
			if (message != null)
			{
                TitleText.text = message.title.Localise();
				// The raw key is stored on the TextTag alongside the localised text.
				TitleText.GetComponent<TextTag>().Tag = message.title;
            }
        }
    }

	private ActivationController activation = new ActivationController();

	void Awake() {
		// The alert is shown while the message is unread, and the expiry block while it has
		// seconds left. LateUpdate applies both each frame.
		activation.Add(alert.gameObject, ()=> {return message != null && !message.read;});
		activation.Add(expiry, ()=> {return message != null && message.secondsLeft > 0;});
	}

	void LateUpdate()
	{
		activation.Update();

		if (message != null && message.secondsLeft>0) {
			// For example, 3700 seconds left becomes a one-hour, one-minute, forty-second TimeSpan
			// for formatting.
			TimeSpan time = TimeSpan.FromSeconds(message.secondsLeft);
			expiryTime.text = RealtimeManager.TimeSpanToString(time);
		}
	}

    public void OpenMail()
    {
        // Clearing the selection keeps the clicked row from staying selected.
        EventSystem.current.SetSelectedGameObject(null);
        if (message != null)
        {
            switch (message.messageType)
            {
            case MessageScroll.EMessageType.Generic:
                MessageScroll.Show("MB_CLOSE".Localise(), message, () => Singleton<MailBoxUI>.Instance.Read(message.id), message.messageType);
                break;
            case MessageScroll.EMessageType.Gift:
                MessageScroll.Show("MB_COLLECT".Localise(), message, () =>
                {
                    Singleton<MailBoxUI>.Instance.Collect(message.id);

                    // The gift row is removed right after Collect starts its request, not after
                    // the server replies.
                    Destroy(gameObject);
                }, message.messageType);
                break;
            case MessageScroll.EMessageType.Evil:
                MessageScroll.Show("MB_CLOSE".Localise(), message, () => Singleton<MailBoxUI>.Instance.Read(message.id), message.messageType);
                break;
            }
        }
    }
}
