/*
 * Queues and runs objective toasts. AddToast either amends an open toast for the same objective id
 * or creates a new one under this transform. Each Update ticks active toasts, starts waiting ones
 * and destroys finished ones. It shows one toast at a time, or stacks them vertically when
 * OneAtATime is off. Instance points to the most recently awakened notifier.
 */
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

    /// <summary>
    /// Starts true and is not changed here, so by default toasts are shown strictly one after
    /// another.
    /// </summary>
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

    private void Update()
    {
        bool anyActive = false;
        // Only active toasts are ticked; waiting ones do nothing until PopIn.
        foreach (ToastNotificationBase message in Messages)
        {
            if (message.IsActive())
            {
                message.UpdateToast();
                anyActive = true;
            }
        }
        if (OneAtATime)
        {
            // Starts the first valid, inactive toast in list order, so toasts play in the order
            // they were added.
            if (!anyActive)
            {
                foreach (ToastNotificationBase message in Messages)
                {
                    if (message.IsValidToDisplay() && !message.IsActive())
                    {
                        message.PopIn();
                        break;
                    }
                }
            }
        }
        else
        {
            foreach (ToastNotificationBase message in Messages)
            {
                if (message.IsValidToDisplay() && !message.IsActive())
                {
                    message.PopIn();
                }
            }
        }
        // Each active toast lerps to y, and the next one goes a height plus Padding lower. For
        // example, heights of 80 with padding 10 give 0, -90 and -180.
        if (!OneAtATime)
        {
            float y = 0f;
            foreach (ToastNotificationBase message in Messages)
            {
                if (message.IsActive())
                {
                    message.transform.localPosition = Vector3.Lerp(message.transform.localPosition, new Vector3(0f, y, 0f), Time.deltaTime * 10f);
                    y -= message.Content.rect.height + Padding;
                }
            }
        }
        // Walks backward so RemoveAt does not skip entries.
        for (int i = Messages.Count - 1; i >= 0; i--)
        {
            if (Messages[i].IsFinished())
            {
                UnityEngine.Object.Destroy(Messages[i].gameObject);
                Messages.RemoveAt(i);
            }
        }
    }

    public void AddToast(ObjectiveBase objective, int prev_value, int new_value)
    {
        float y = 0f;
        // The stacked starting offset is only needed when toasts are not shown one at a time.
        if (!OneAtATime)
        {
            foreach (ToastNotificationBase message in Messages)
            {
                if (message.IsValidToDisplay())
                {
                    y -= message.Content.rect.height + Padding;
                }
            }
        }
        if ((bool)toastPrefab)
        {
            ToastNotificationBase existingToast = Messages.Find(delegate (ToastNotificationBase x)
            {
                ToastNotificationObjective toastNotificationObjective = x as ToastNotificationObjective;
                // Matches on objective Id. A toast that is popping out or finished no longer
                // matches, so a new one is made.
                return (bool)toastNotificationObjective && toastNotificationObjective.Objective.Id == objective.Id && toastNotificationObjective.CanBeAmmended();
            });
            if ((bool)existingToast)
            {
                (existingToast as ToastNotificationObjective).Ammend(objective, prev_value, new_value);
                return;
            }
            GameObject toastObject = UnityEngine.Object.Instantiate(toastPrefab.gameObject);
            // worldPositionStays false keeps the prefab's local layout relative to the notifier.
            toastObject.transform.SetParent(base.transform, worldPositionStays: false);
            toastObject.transform.localPosition = new Vector3(0f, y, 0f);
            ToastNotificationObjective toast = toastObject.GetComponent<ToastNotificationObjective>();
            if ((bool)toast)
            {
                toast.PopFromRight = PopFromRight;
                toast.Initialise(objective, prev_value, new_value);
                Messages.Add(toast);
            }
        }
    }
}
