/*
 * Keeps the narrator character sitting on top of the onboarding message box.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;

public class OnboardingMessageUI : MonoBehaviour
{
    public TextMeshProUGUI NarratorName;
    public TextMeshProUGUI MessageBody;
    public Button OkButton;
    public GameObject TapAnywhere;

    public RectTransform Character;
    public RectTransform MessageBox;

    public GameObject Container;
    public Image Dimmer;
    public Image NarratorIcon;
    public Image NarratorBanner;

    [HideInInspector]
    public List<GameObject> ExtraUIElementInstances;

    private void Start()
    {

    }

    /// <summary>
    /// Runs in LateUpdate, so it reads the box position and height after that frame's updates. The
    /// character is placed at the box position raised by the box height: a box at (0, -200) with
    /// height 150 puts it at (0, -50).
    /// </summary>
    private void LateUpdate()
    {
        if(MessageBox)
        {
            if(Character)
            {
                Vector3 p = MessageBox.localPosition;
                p += new Vector3(0, MessageBox.rect.height, 0);
                Character.localPosition = p;
            }
        }
    }
}
