using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class ToastNotifier : MonoBehaviour
{
    public static ToastNotifier Instance;

    private List<ToastNotificationBase> Messages;

    [FormerlySerializedAs("MissionToastPrefab")]
    public ToastNotificationObjective toastPrefab;

    public bool PopFromRight;

    public float Padding = 10f;

    private bool OneAtATime = true;

    private void Awake()
    {
        Instance = this;
        Messages = new List<ToastNotificationBase>();
    }

    private void LateUpdate()
    {
    }

    public bool HasMessagesReadyToDisplay()
    {
        foreach (ToastNotificationBase message in Messages)
        {
            if (message.IsValidToDisplay())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// With OneAtATime, a new toast pops in only when none is active; the next one is the first
    /// valid, inactive entry in list order.
    /// </summary>
    private void Update()
    {
        bool flag = false;
        foreach (ToastNotificationBase message in Messages)
        {
            if (message.IsActive())
            {
                message.UpdateToast();
                flag = true;
            }
        }
        if (OneAtATime)
        {
            if (!flag)
            {
                foreach (ToastNotificationBase message2 in Messages)
                {
                    if (message2.IsValidToDisplay() && !message2.IsActive())
                    {
                        message2.PopIn();
                        break;
                    }
                }
            }
        }
        else
        {
            foreach (ToastNotificationBase message3 in Messages)
            {
                if (message3.IsValidToDisplay() && !message3.IsActive())
                {
                    message3.PopIn();
                }
            }
        }
        // Stacked layout: each active toast eases to a slot below the previous one, spaced by
        // height plus Padding.
        if (!OneAtATime)
        {
            float num = 0f;
            foreach (ToastNotificationBase message4 in Messages)
            {
                if (message4.IsActive())
                {
                    message4.transform.localPosition = Vector3.Lerp(message4.transform.localPosition, new Vector3(0f, num, 0f), Time.deltaTime * 10f);
                    num -= message4.Content.rect.height + Padding;
                }
            }
        }
        // Backwards loop so removals do not shift unvisited entries.
        for (int num2 = Messages.Count - 1; num2 >= 0; num2--)
        {
            if (Messages[num2].IsFinished())
            {
                UnityEngine.Object.Destroy(Messages[num2].gameObject);
                Messages.RemoveAt(num2);
            }
        }
    }

    public void AddToast(ObjectiveBase objective, int prev_value, int new_value)
    {
        // Initial stacked offset sums every valid toast, active or not, so it can differ from the
        // slot Update eases toward.
        float num = 0f;
        if (!OneAtATime)
        {
            foreach (ToastNotificationBase message in Messages)
            {
                if (message.IsValidToDisplay())
                {
                    num -= message.Content.rect.height + Padding;
                }
            }
        }
        if ((bool)toastPrefab)
        {
            // Reuses a toast for the same objective Id that has not begun popping out, so repeated
            // progress updates one notice.
            ToastNotificationBase toastNotificationBase = Messages.Find(delegate (ToastNotificationBase x)
            {
                ToastNotificationObjective toastNotificationObjective = x as ToastNotificationObjective;
                return (bool)toastNotificationObjective && toastNotificationObjective.Objective.Id == objective.Id && toastNotificationObjective.CanBeAmmended();
            });
            if ((bool)toastNotificationBase)
            {
                (toastNotificationBase as ToastNotificationObjective).Ammend(objective, prev_value, new_value);
                return;
            }
            GameObject gameObject = UnityEngine.Object.Instantiate(toastPrefab.gameObject);
            // worldPositionStays false keeps the prefab's local layout under the notifier.
            gameObject.transform.SetParent(base.transform, worldPositionStays: false);
            gameObject.transform.localPosition = new Vector3(0f, num, 0f);
            ToastNotificationObjective component = gameObject.GetComponent<ToastNotificationObjective>();
            if ((bool)component)
            {
                component.PopFromRight = PopFromRight;
                component.Initialise(objective, prev_value, new_value);
                Messages.Add(component);
            }
        }
    }
}
