/*
 * Shows the milestone rewards panel that MilestoneRewardsController fills in right after
 * instantiating it, setting Milestones, Controller, Score, MaxScore and CountingScore before Start
 * runs. Start builds one row per milestone, scrolls the row strip so the first unreached milestone
 * is centred within bounds, sizes the frame and progress bar to the strip, and writes a
 * mode-specific subtitle. Update keeps the rows transparent until all of their graphics report
 * ready and sizes the progress bar from Controller.GetProgress. Each write to CountingScore calls
 * Refresh, which ticks off rows whose score the counter has reached.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MilestoneRewardsUI : MonoBehaviour
{
    /// <summary>
    /// Chooses the Pit or Catacombs wording and which info and rank items are shown.
    /// </summary>
    public enum Mode
    {
        Pit,
        Catacombs,
    }

    public Mode GameMode { get; set; }
    
    public TextMeshProUGUI title;
    public TextMeshProUGUI subTitle;
    public TextMeshProUGUI score;
    public Image progress;
    public Transform milestoneContainer;
    public Transform milestoneContentContainer;
    public GameObject milestonePrefab;
    public Button bankRewards;
    public Button continueButton;
    public Button backButton;
    public Button dimmerButton;
    public GameObject alertBadge;
    public GameObject titleContainer;
    /// <summary>
    /// Row backgrounds cycle through these by index modulo the list length.
    /// </summary>
    public List<Color> milestoneBackgroundTints;
    public ScrollRect scroll;
    public RectTransform frameRect;
    public RectTransform progressRect;
    public GameObject infoItems;
    public GameObject rankItems;

    public List<MilestoneReward> Milestones { get; set; }
    public MilestoneRewardsController Controller { get; set; }

    CanvasGroup milestoneContainerCanvas;
    /// <summary>
    /// Rows whose graphics have not finished loading; the row content stays transparent while any
    /// remain.
    /// </summary>
    List<IOnDemandDisplayStatus> waitingForGraphics;
    float countingScore = 0.0f;
    
    /// <summary>
    /// Write-only: values above MaxScore are clamped, so with MaxScore 50 a write of 57.3 stores
    /// 50, and every write refreshes the rows.
    /// </summary>
    public float CountingScore
    {
        set
        {
            countingScore = value;
            if (countingScore > MaxScore)
            {
                countingScore = MaxScore;
            }
            Refresh();
        }
    }
    
    public int Score { get; set; }
    
    public int MaxScore { get; set; }
    
    /// <summary>
    /// Loops backwards so RemoveAt does not skip entries; alpha eases toward 1 once all rows are
    /// ready and toward 0 otherwise, moving about a third of the gap per frame at 60 fps.
    /// </summary>
    void Update()
    {
        if (milestoneContainerCanvas && waitingForGraphics != null)
        {
            for (int i = waitingForGraphics.Count - 1; i >= 0; i--)
            {
                if (waitingForGraphics[i].isReadyToDisplay)
                {
                    waitingForGraphics.RemoveAt(i);
                }
            }

            float alpha = waitingForGraphics.Count == 0 ? 1.0f : 0.0f;
            milestoneContainerCanvas.alpha =
                Mathf.Lerp(milestoneContainerCanvas.alpha, alpha, Time.deltaTime * 20.0f); // using deltaTime at x20 to force a quick lerp.
        }

        if (progress)
        {
            RectTransform parent_rect = progress.transform.parent as RectTransform;
            RectTransform rect = progress.transform as RectTransform;

            float max = parent_rect.sizeDelta.x;
            Vector2 size = rect.sizeDelta;
            // Bar width is the parent width times the progress, so a parent of 800 at progress 0.5
            // gives 400; the score text shows the counter truncated to an integer.
            size.x = max * Controller.GetProgress(countingScore);
            rect.sizeDelta = size;
            
            score.text = ((int)countingScore).ToString();
        }
    }

    /// <summary>
    /// Reached rows swap their title and points icon for a tick and are desaturated in Pit;
    /// unreached rows show the milestone score in Pit or a localised dungeon title in Catacombs.
    /// </summary>
    void Refresh()
    {
        if (Controller)
        {
            MilestoneRewardUI[] mrs = GetComponentsInChildren<MilestoneRewardUI>();

            for (int i = mrs.Length - 1; i >= 0; --i)
            {
                MilestoneRewardUI mr = mrs[i];
                
                if (countingScore >= mr.MilestoneReward.score)
                {
                    if (GameMode == Mode.Pit)
                        mr.SetDesaturation(mr.inactiveDesat);

                    mr.title.gameObject.SetActive(false);
                    mr.tick.gameObject.SetActive(true);
                    mr.pointsIcon.gameObject.SetActive(false);
                }
                else
                {
                    if (GameMode == Mode.Pit)
                    {
                        mr.title.text = string.Format("{0}", mr.MilestoneReward.score);
                        mr.pointsIcon.gameObject.SetActive(true);
                    }
                    else
                    {
                        mr.title.text = string.Format("Dungeon {0}".Localise("GAUNTLET_MILESTONE_TITLE"), mr.MilestoneReward.score);
                        mr.pointsIcon.gameObject.SetActive(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Needs Milestones set beforehand and adds a CanvasGroup when the content has none, so the
    /// fade in Update has something to drive.
    /// </summary>
    void Start()
    {
        waitingForGraphics = new List<IOnDemandDisplayStatus>();

        milestoneContainerCanvas = milestoneContentContainer.GetComponent<CanvasGroup>();
        if (milestoneContainerCanvas == null)
        {
            milestoneContainerCanvas = milestoneContentContainer.gameObject.AddComponent<CanvasGroup>();
        }
        
        RectTransform scroll_rect = null;
        
        for (int i = 0; i < Milestones.Count; ++i)
        {
            MilestoneReward m = Milestones[i];
            
            GameObject prefab = Instantiate(milestonePrefab);
            prefab.transform.SetParent(milestoneContainer, false);

            MilestoneRewardUI ui = prefab.GetComponent<MilestoneRewardUI>();
            waitingForGraphics.Add(ui);
            ui.MilestoneReward = m;
            ui.Populate();

            if (milestoneBackgroundTints.Count > 0)
            {
                (ui.background as Graphic).color = milestoneBackgroundTints[i % milestoneBackgroundTints.Count];
            }

            if (scroll_rect == null)
            {
                // The scroll target is the first row whose score is above Score, or the last row
                // when every milestone is reached.
                if (Score < m.score || i == Milestones.Count - 1)
                {
                    scroll_rect = prefab.transform as RectTransform;
                }
            }
        }

        if (scroll_rect)
        {
            RectTransform scroll_t = scroll.transform as RectTransform;
            RectTransform milestone_content_t = milestoneContentContainer.transform as RectTransform;
            RectTransform canvas_t = Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransform;

            // Add padding to stop centered item position going beyond the content bounds!
            int padding = (int)((canvas_t.rect.width - 2048) / (2 * milestone_content_t.localScale.x));
            LayoutGroup hlg = milestone_content_t.gameObject.GetComponent<LayoutGroup>();
            if (hlg)
            {
                hlg.padding.left += padding;
                hlg.padding.right += padding;
            }

            // Rebuild layout so we can do maths on the sizes somewhat easily!
            LayoutRebuilder.ForceRebuildLayoutImmediate(milestone_content_t);
            
            // Resize frame so it sits behind the visible milestones only.
            Vector2 size = frameRect.sizeDelta;
            size.x = (milestoneContainer.transform as RectTransform).sizeDelta.x + 10.0f; //add 10 for visual effect
            frameRect.sizeDelta = size;

            size = progressRect.sizeDelta;
            size.x = (milestoneContainer.transform as RectTransform).sizeDelta.x;
            progressRect.sizeDelta = size;
            
            // Magic position to bring the milestone into centre
            float position = scroll_rect.localPosition.x * milestone_content_t.localScale.x;

            // Clamp the scroll to the max bounds so we don't scroll too far!
            float halfScroll = ((milestone_content_t.rect.width * milestone_content_t.localScale.x) - scroll_t.rect.width) * 0.5f;
            if (halfScroll < 0.0f)
            {
                halfScroll = 0.0f;
            }
            if (position > halfScroll)
            {
                position = halfScroll;
            }
            else if (position < -halfScroll)
            {
                position = -halfScroll;
            }
            
            // Move the content underneath the view!
            Vector3 scroll_pos = milestone_content_t.localPosition;
            scroll_pos.x = -position;
            milestone_content_t.localPosition = scroll_pos;
        }
        
        // Runs the per-frame logic once so the bar and score text are correct before the first
        // frame is drawn.
        Update();

        if (Score == MaxScore)
        {
            subTitle.text = string.Empty;
        }
        else
        {
            // Finds the first milestone above Score by sorting the milestone scores together with
            // Score; milestones 10, 20, 30 with score 15 give next 20 ("next milestone in 5"), and
            // next stays 0 when none is higher.
            List<int> scores = new List<int>();
            
            Milestones.ForEach(x => { scores.Add(x.score);});
            
            scores.Add(Score);
            scores.Sort();

            int next = 0;
            for (int i = 0; i < scores.Count; ++i)
            {
                if (scores[i] > Score)
                {
                    next = scores[i];
                    break;
                }
            }

            if (GameMode == Mode.Pit)
            {
                if (next == 0)
                {
                    subTitle.text = string.Format("ARENA_CURRENT_SCORE".Localise(), Score);
                }
                else
                { 
                    subTitle.text = string.Format("Current Score: {0}. Next milestone in {1} points".Localise("ARENA_MILESTONES_UI_TITLE"), 
                        Score, 
                        next - Score);
                }
                rankItems.SetActive(true);
                infoItems.SetActive(false);
            }
            else
            {
                // In Catacombs the next milestone score is used as the dungeon number.
                subTitle.text = string.Format("Complete Dungeon {0} for next reward".Localise("GAUNTLET_MILESTONES_UI_TITLE"), next);
                rankItems.SetActive(false);
                infoItems.SetActive(true);

            }
        }

        // Applies reached or unreached state to the rows for the current counter.
        Refresh();
    }
}
