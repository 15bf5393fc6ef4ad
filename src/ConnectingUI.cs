/*
 * Shows a shared "connecting" overlay while any caller has an unmatched Push, and turns it into a
 * download progress display while asset bundles are being fetched. Push and Pop keep a nesting
 * count: the first Push creates the widget, and the Pop that brings the count back to zero
 * destroys it. CancelAll drops the widget and the count at once. Update runs every frame, reads
 * the AssetBundleManager totals to track when a download began, and rewrites the widget's text,
 * size label and fill bar.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using AssetBundles;

public class ConnectingUI : Singleton<ConnectingUI>
{
    public GameObject       uiPrefab;

    private ConnectingWidget ui;
    /// <summary>
    /// Number of unmatched Push calls; it still rises when no canvas was found and no widget
    /// exists.
    /// </summary>
    private int stack;
    private bool downloading; //We won't display any download information until 0.5 seconds of downloading have occured
    /// <summary>
    /// Time the current download was first seen; Update sets it only on the step from not
    /// downloading to downloading.
    /// </summary>
    private DateTime downloadStart = DateTime.UtcNow;

    public bool Enabled { get; set; }

    protected override void Awake()
    {
        base.Awake();

        Enabled = true;
    }

    public bool IsShowing()
    {
        // True while calls are outstanding, even with no widget, or while a widget still exists.
        return stack > 0 || ui;
    }

    public void Push()
    {
        if (!Enabled)
            return;

        stack++;

        if (ui == null)
        {
            Canvas canvas = null;

            // The canvas is chosen in order: the front-end canvas, then the game's main canvas,
            // then any canvas in the scene.
            if (Singleton<FrontEnd>.Instance)
            {
                canvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
            }
            else if (Game.Instance)
            {
                canvas = Game.Instance.MainCanvas;
            }
            else
            {
                canvas = FindObjectOfType<Canvas>();
            }

            if (canvas != null)
            {
                GameObject uiGO = Instantiate(uiPrefab);
                uiGO.transform.SetParent(canvas.transform, false);
                ui = uiGO.GetComponent<ConnectingWidget>();
                ui.text.text = "FE_CONNECTING".Localise();
                ui.progress.fillAmount = 0.0f;
                ui.progress.transform.parent.gameObject.SetActive(false);
            }
        }
    }

    public void Pop()
    {
        if (!Enabled || stack <= 0)
            return;

        stack--;

        // Only the Pop that brings the count to zero destroys the widget; Pops at zero are stopped
        // by the guard above.
        if (stack <= 0 && ui != null)
        {
            Destroy(ui.gameObject);
            ui = null;
        }
    }

    /// <summary>
    /// Clears the overlay and the count without checking Enabled, unlike Push and Pop.
    /// </summary>
    public void CancelAll()
    {
        if (ui != null)
        {
            Destroy(ui.gameObject);
            ui = null;
        }
        stack = 0;
    }

    /// <summary>
    /// Formats a byte count with a 1024-based suffix and one decimal: for 1536, log base 1024 is
    /// about 1.06, so place is 1 and the result is 1.5KB; 1023 stays at place 0 as 1023.0B. Zero
    /// returns early because its logarithm is not finite.
    /// </summary>
    static string BytesToString(long byte_count)
    {
         string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
         if (byte_count == 0)
            return "0" + suf[0];

         long bytes = Math.Abs(byte_count);
         int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));

         if (place >= suf.Length)
            place = suf.Length - 1;

         double num = Math.Round(bytes / Math.Pow(1024, place), 1);
         return string.Format("{0:0.0}{1}", Math.Sign(byte_count) * num, suf[place]);   
    }

    private bool ShouldDisplayDownloadInfo()
    {
        if (AssetBundleManager.ManualDownloadSizeMode)
        {
            return true;
        }

        if (DateTime.UtcNow - downloadStart >= TimeSpan.FromSeconds(0.5))
        {
            return true;
        }

        return false;
    }

    private void Update()
    {
        // A positive total means a download is under way.
        if (AssetBundleManager.TotalDownloadSize > 0)
        {
            if (!downloading)
            {
                downloadStart = DateTime.UtcNow;
            }
            downloading = true;
        }
        else
        {
            downloading = false;
        }

        if (ui == null)
        {
            return;
        }

        if (downloading && ShouldDisplayDownloadInfo())
        {
            // Refreshes only when the bar is hidden or the new ratio is higher, so the fill never
            // moves backwards: at 30 of 100 bytes it becomes 0.3, and a later lower ratio leaves
            // it there.
            if (!ui.progress.transform.parent.gameObject.activeSelf ||
                ui.progress.fillAmount < (float)AssetBundleManager.DownloadedSize / AssetBundleManager.TotalDownloadSize)
            {
                ui.text.text = "FE_DOWNLOADING_SHORT".Localise();
                ui.sizeText.text = string.Format("{0} / {1}", BytesToString(AssetBundleManager.DownloadedSize), BytesToString(AssetBundleManager.TotalDownloadSize));
                ui.progress.transform.parent.gameObject.SetActive(true);
                ui.progress.fillAmount = (float)AssetBundleManager.DownloadedSize / AssetBundleManager.TotalDownloadSize;
            }
        }
        else
        {
            // Outside a shown download, the widget falls back to the connecting text with the bar
            // emptied and hidden.
            ui.text.text = "FE_CONNECTING".Localise();
            ui.progress.fillAmount = 0.0f;
            ui.progress.transform.parent.gameObject.SetActive(false);
        }
    }
}
