/*
 * Shows a scroll-styled popup with animated opening and closing. A static Show builds text and
 * reward content from a mailbox message, then hands it to a second Show. That Show instantiates
 * the scroll prefab on the canvas, skins it by message type, parents the content inside and calls
 * Open. Open and Close run timed iTween sequences, and the tweens report progress through the
 * OnUpdate callbacks. The Transitioning flag makes Close ignore calls until OnShown has run, and
 * OnClosed runs the close action and destroys the scroll.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using AdvancedInspector;
using System;

public class MessageScroll : MonoBehaviour, IBackButtonClosable
{
    public Action closeAction;

    /// <summary>
    /// Its values index ScrollSprites and BGSprites: Generic 0, Gift 1, Evil 2.
    /// </summary>
    public enum EMessageType
    {
        Generic,
        Gift,
        Evil
    }

    [Collection(typeof(EMessageType))]
	public Sprite[] ScrollSprites;

    [Collection(typeof(EMessageType))]
    public Sprite[] BGSprites;

    public Image LeftScroll;
    public Image RightScroll;
    public Image BG;

    public CanvasGroup CG;
    public RectTransform expander;
    public RectTransform content;
    public Image Signature;

    public Button button;
    public TextMeshProUGUI buttonText;
    public CanvasGroup buttonCG;

    public float contentMargin;
    public float FadeTime;
    public float ScrollPopUpTime;
    public float ScrollOpenTime;
    public float ShowOverlapAmount;
    public float HideOverlapAmount;

    public GameObject TextMessagePrefab;
    public GameObject RewardItemPrefab;
    public GameObject EvilMessagePrefab;

    bool Transitioning;

    public void Awake()
    {
        // Starts fully transparent so nothing shows before Open's fade-in.
        CG.alpha = 0f;
    }
    static string GetMessageString(string s)
    {
        if (s == "UI_SERVERS_SCHEDULED_FOR_MAINTENANCE" && Globals.Instance != null)
        {
            // The localised maintenance text gets the short time as {0} and the short date with "
            // UTC" appended as {1}.
            return string.Format(s.Localise(), Globals.Instance.maintenanceDateTime.ToShortTimeString(), Globals.Instance.maintenanceDateTime.ToShortDateString() + " UTC");
        }
        else
        {
            return s.Localise();
        }
    }

    public static void Show(string button_text, MailBoxUI.Message message, Action close_action = null, EMessageType message_type = EMessageType.Generic)
	{
        GameObject newMessageScroll = null;
         
        if (message_type == EMessageType.Evil)
        {
            newMessageScroll = Instantiate(Globals.Instance.messageScrollPrefab.EvilMessagePrefab);
        }
        else
        {
            newMessageScroll = Instantiate(Globals.Instance.messageScrollPrefab.TextMessagePrefab);
        }
        
        // A legacy Text in the prefab takes priority; the TextMeshPro text is used only when no
        // Text is found.
        Text subtext = newMessageScroll.GetComponentInChildren<Text>();

        if (subtext != null)
        {
            subtext.text = GetMessageString(message.text);
        }
        else
        {
            TextMeshProUGUI newText = newMessageScroll.GetComponentInChildren<TextMeshProUGUI>();

            if (newText != null)
            {
                newText.text = GetMessageString(message.text);
                newText.GetComponent<TextTag>().Tag = message.text;
            }
        }

        if (message.rewards != null && message.rewards.Count > 0)
        {
            LayoutGroup LeftscrollContent = null;
            
            // Each pass overwrites the result, so only the last direct child's LayoutGroup is
            // kept, and it may be null.
            foreach (Transform item in newMessageScroll.transform)
            {
                 LeftscrollContent = item.gameObject.GetComponentInChildren<LayoutGroup>();
            }
            if (LeftscrollContent)
            {
                foreach (var reward in message.rewards)
                {
                    GameObject newItem = Instantiate(Globals.Instance.messageScrollPrefab.RewardItemPrefab);
                    newItem.transform.SetParent(LeftscrollContent.transform, false);

                    TextMeshProUGUI newItemText = newItem.GetComponentInChildren<TextMeshProUGUI>();
                    Image newItemImage = newItem.GetComponentInChildren<Image>();

                    if (newItemText && newItemImage)
                    {
                        // The key is upper-cased into the localisation key, so "gold" looks up
                        // "MB_REWARD_GOLD", with the amount as {0}.
                        newItemText.text = string.Format(("MB_REWARD_" + reward.Key.ToUpper()).Localise(), reward.Value);

                        if (reward.Key == "gold")
                        {
                            // Gold and gems take the first two reward sprites; any other key keeps
                            // the prefab's image.
                            newItemImage.sprite = Globals.Instance.rewardUISprites[0];
                        }
                        else if (reward.Key == "gems")
                        {
                            newItemImage.sprite = Globals.Instance.rewardUISprites[1];
                        }
                    }
                    
                }
            }
        }

        Show(button_text, newMessageScroll, close_action, message_type);
        
    }

    public static void Show(string button_text, GameObject custom_content, Action close_action = null, EMessageType message_type = EMessageType.Generic)
    {
		// FrontEnd takes priority over Game.
		Canvas canvas = FrontEnd.Instance ? FrontEnd.Instance.FrontEndCanvas : Game.Instance.MainCanvas;

		if (canvas)
		{
            GameObject item = Instantiate(Globals.Instance.messageScrollPrefab.gameObject);
            item.transform.SetParent(canvas.transform, false);
            
            MessageScroll script = item.GetComponent<MessageScroll>();

            if (script)
            {
               script.closeAction = close_action;
               script.LeftScroll.sprite = script.ScrollSprites[(int)message_type];
               script.RightScroll.sprite = script.ScrollSprites[(int)message_type];
               script.BG.sprite = script.BGSprites[(int)message_type];
               
               script.buttonText.text = button_text;
               // The caller's content is moved under this scroll's content area, so it is
               // destroyed with the scroll.
               custom_content.transform.SetParent(script.content.transform, false);

               script.Open();
            }
		}
    }

    [Inspect]
    public void Open()
    {
        if (Application.isPlaying)
        {
            // Registered so the back button can close it.
            ButtonInputManager.Instance.AddUIToClose(this);
            Transitioning = true;

            // The scroll begins with zero width, below its resting spot by 768 units plus its own
            // height.
            expander.sizeDelta = new Vector2(0, expander.sizeDelta.y);
            expander.localPosition = new Vector3(0, -768f - expander.sizeDelta.y, 0);
            buttonCG.alpha = 0;
            
            iTween.ValueTo(gameObject, iTween.Hash("from", 0f, "to", 1f, "time", FadeTime, "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateFade"));

            // Each later step starts after the previous one, shortened by ShowOverlapAmount. With
            // FadeTime 0.2, ScrollPopUpTime 0.4, ScrollOpenTime 0.5 and overlap 0.5, the move
            // starts at 0.2, the opening at 0.4 and the button at 0.65 seconds. All tweens ignore
            // time scale, so they play while the game is paused.
            float currentTime = FadeTime;

            iTween.MoveTo(expander.gameObject, iTween.Hash("position", Vector3.zero, "islocal", true, "time", ScrollPopUpTime, "ignoretimescale", true, "delay", currentTime, "easetype", iTween.EaseType.easeOutCubic));

            currentTime += ScrollPopUpTime * ShowOverlapAmount;

            // Its completion calls OnShown, which clears Transitioning and lets Close run.
            iTween.ValueTo(gameObject, iTween.Hash("from", 0f, "to", 1f, "time", ScrollOpenTime, "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateOpening", "oncompletetarget", gameObject, "oncomplete", "OnShown", "delay", currentTime, "easetype", iTween.EaseType.easeOutBack));

            currentTime += ScrollOpenTime * ShowOverlapAmount;

            button.transform.localScale = Vector3.zero;
            iTween.ScaleTo(button.gameObject, iTween.Hash("scale", Vector3.one, "time", 0.15f, "ignoretimescale", true, "delay", currentTime, "easetype", iTween.EaseType.easeOutBack));
            iTween.ValueTo(gameObject, iTween.Hash("from", 0f, "to", 1f, "time", 0.15f, "delay", currentTime, "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateButtonFade"));
        }
    }

    [Inspect]
    public void Close()
    {
        // Does nothing while Open or another Close is still animating.
        if (Application.isPlaying && !Transitioning)
        {
            Transitioning = true;

            buttonCG.alpha = 0;

            Vector3 destination = new Vector3(0, -768f - expander.sizeDelta.y, 0);

            // The width collapses first. The move down starts at ScrollOpenTime ×
            // HideOverlapAmount. The fade starts after the move's full duration, and its end calls
            // OnClosed. With ScrollOpenTime 0.5, overlap 0.6 and ScrollPopUpTime 0.4, the move
            // starts at 0.3 seconds and the fade at 0.7.
            iTween.ValueTo(gameObject, iTween.Hash("from", 1f, "to", 0f, "time", ScrollOpenTime, "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateOpening", "delay", 0f, "easetype", iTween.EaseType.easeInBack));

            iTween.MoveTo(expander.gameObject, iTween.Hash("position", destination, "islocal", true, "time", ScrollPopUpTime, "ignoretimescale", true, "delay", ScrollOpenTime * HideOverlapAmount, "easetype", iTween.EaseType.easeInQuad));
            iTween.ValueTo(gameObject, iTween.Hash("from", 1f, "to", 0f, "time", FadeTime, "delay", ScrollPopUpTime + (ScrollOpenTime * HideOverlapAmount), "ignoretimescale", true, "onupdatetarget", gameObject, "onupdate", "OnUpdateFade", "oncompletetarget", gameObject, "oncomplete", "OnClosed"));
        }
    }

    void OnUpdateOpening(float f)
    {
        // The width is the content width plus a margin on each side, scaled by f. For content 600
        // and margin 20, f = 1 gives 640. easeOutBack can push f above 1, so the scroll briefly
        // overshoots.
        expander.sizeDelta = new Vector2((content.sizeDelta.x + (contentMargin * 2)) * f, expander.sizeDelta.y);
    }

    void OnUpdateFade(float f)
    {
        CG.alpha = f;
    }

    void OnUpdateButtonFade(float f)
    {
        buttonCG.alpha = f;
    }

    void OnShown()
    {
        Transitioning = false;
    }

    void OnClosed()
    {
        Transitioning = false;

        // The close action runs before the scroll is destroyed.
        if (closeAction != null)
        {
            closeAction.Invoke();
        }

        // Destroyed only while a Game or FrontEnd instance exists.
        if (Game.Instance || FrontEnd.Instance)
        {
            Destroy(gameObject);
        }
    }
}
