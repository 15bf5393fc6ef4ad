/*
 * Shows a modal message with buttons described by a Data object, which must be assigned before
 * Start. Start builds Cancel buttons first and then the rest into the horizontal layout, each
 * routing its ButtonData through OnAction, which runs the button's action and, unless told
 * otherwise, destroys the box and any custom content. Update re-reads the message each frame and
 * closes the box once the autoDismiss condition returns true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MessageBox : MonoBehaviour
{
    public GameObject buttonPrefab;
    public TextMeshProUGUI body;
    public GameObject customContentContainer;
    public HorizontalLayoutGroup buttons;
    public Sprite cancelButtonSprite;
    public MessageBox.Data BoxData { get; set; }

    /// <summary>
    /// The message is a function so its text can change while the box is open; autoDismiss is
    /// polled every frame.
    /// </summary>
    public class Data
    {
        public List<MessageBox.ButtonData> buttonsAndMessages;
        public Func<string> message;
        public GameObject customContent;
        public Func<bool> autoDismiss;
        public bool canDismiss;
    }

    public class ButtonData
    {
        public enum ButtonType
        {
            Generic,
            Cancel,
        }

        public string text;
        public ButtonType buttonType;
        /// <summary>
        /// When false, the box stays open after the button's action runs.
        /// </summary>
        public bool dismissOnClick = true;

        public ButtonData(string t, ButtonType bt = ButtonType.Generic)
        {
            this.text = t;
            this.buttonType = bt;
        }

        public virtual void Execute() { }
    }

    /// <summary>
    /// Button that runs a delegate, passing itself, when pressed.
    /// </summary>
    public class ButtonDataAction : ButtonData
    {
        public Action<MessageBox.ButtonData> action;

        public ButtonDataAction(string t, Action<MessageBox.ButtonData> a, ButtonType bt = ButtonType.Generic) : base(t, bt)
        {
            action = a;
        }

        public override void Execute() { if (action != null) action(this); }
    }

    public void OnAction(ButtonData b)
    {
        b.Execute();

        if (b.dismissOnClick)
        {
            if (BoxData.customContent)
                Destroy(BoxData.customContent);

            Destroy(gameObject);
        }
    }

    void Update()
    {
        if (BoxData.autoDismiss != null && BoxData.autoDismiss())
        {
            if (BoxData.customContent)
                Destroy(BoxData.customContent);

            Destroy(gameObject);
        }
        else
            body.text = BoxData.message();
    }

    void Start()
    {
        APPDebug.Log(this.BoxData);
        body.text = BoxData.message();

        // An empty message hides the body so the box shows only buttons or custom content.
        if (body.text == string.Empty)
            body.gameObject.SetActive(false);

        if (BoxData.buttonsAndMessages == null)
            return;

        for (int i = 0; i < BoxData.buttonsAndMessages.Count; ++i)
        {
            // Cancel buttons are added first with the cancel sprite, so they come before the other
            // buttons in the layout whatever the list order.
            if (BoxData.buttonsAndMessages[i].buttonType == MessageBox.ButtonData.ButtonType.Cancel)
            {
                GameObject go = Instantiate(buttonPrefab);
                Image i1 = go.GetComponent<Image>();
                if (i1)
                    i1.sprite = cancelButtonSprite;
                go.transform.SetParent(buttons.transform, false);
                TextMeshProUGUI t = go.GetComponentInChildren<TextMeshProUGUI>();
                t.text = BoxData.buttonsAndMessages[i].text;
                var copy = BoxData.buttonsAndMessages[i];
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    OnAction(copy);
                });
            }
        }

        for (int i = 0; i < BoxData.buttonsAndMessages.Count; ++i)
        {
            if (BoxData.buttonsAndMessages[i].buttonType != MessageBox.ButtonData.ButtonType.Cancel)
            {
                GameObject go = Instantiate(buttonPrefab);
                go.transform.SetParent(buttons.transform, false);
                TextMeshProUGUI t = go.GetComponentInChildren<TextMeshProUGUI>();
                t.text = BoxData.buttonsAndMessages[i].text;
                var copy = BoxData.buttonsAndMessages[i];
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    OnAction(copy);
                });
            }
        }

        // With a single button and canDismiss set, tapping the box itself acts like that button.
        if (BoxData.canDismiss && BoxData.buttonsAndMessages.Count == 1)
        {
            var copy = BoxData.buttonsAndMessages[0];
            GetComponent<Button>().onClick.AddListener(() =>
            {
                OnAction(copy);
            });

            var canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup)
                canvasGroup.interactable = true;
        }

        if (BoxData.customContent)
        {
            // The custom content is moved into the container; OnAction and Update destroy it
            // together with the box.
            BoxData.customContent.transform.SetParent(customContentContainer.transform, false);
        }
    }
}
