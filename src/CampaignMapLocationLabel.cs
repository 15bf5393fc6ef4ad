/*
 * Shows a map location's title, with lock icons while locked or a star count while unlocked.
 */
using UnityEngine;
using TMPro;

public class CampaignMapLocationLabel : MonoBehaviour
{
    public TextMeshProUGUI locationTitle;
    public GameObject leftLock;
    public GameObject rightLock;
    public GameObject starsGroup;
    public TextMeshProUGUI starsAmount;
    public Color completeColor;
    public Color incompleteColor;

    public void Init(string title, bool unlocked)
    {
        locationTitle.text = title;
        SetLocked(!unlocked);
    }

    public void SetLocked(bool locked)
    {
        leftLock.SetActive(locked);
        rightLock.SetActive(locked);
        starsGroup.SetActive(!locked);
    }

    public void SetStars(int num, int total)
    {
        // Since num >= total counts as complete, 3 of 3 shows "3/3" in completeColor, 2 of 3 shows
        // "2/3" in incompleteColor, and a total of 0 counts as complete.
        starsAmount.color = (num >= total) ? completeColor : incompleteColor;
        starsAmount.text = string.Format("{0}/{1}", num, total);
    }

    public void HideStars()
    {
        starsGroup.SetActive(false);
    }
}
