/*
 * Shows a guild's crest from GuildUI's lists of background sprites, matching borders, background
 * colours and icons. Assigning Guild clamps the guild's three crest indices into range and passes
 * them to Set. The icon changes only when its on-demand reference is loaded; otherwise an error is
 * logged and the previous icon stays.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuildCrest : MonoBehaviour
{
    public Image bg;
    public Image bgBorder;
    public Image icon;

    public GuildCrest()
    {
    }

    public Guild Guild
    {
        set
        {
            // Out-of-range stored values snap to the nearest valid entry; for example, crestBG 7
            // with five backgrounds becomes 4.
            int _bg_i = Mathf.Clamp(value.crestBG, 0, Singleton<GuildUI>.Instance.crestBackgrounds.Count - 1);
            int _bg_color_i = Mathf.Clamp(value.crestBGColor, 0, Singleton<GuildUI>.Instance.crestBackgroundColours.Count - 1);
            int _icon_i = Mathf.Clamp(value.crestIcon, 0, Singleton<GuildUI>.Instance.crestIcons.Count - 1);
            Set(_bg_i, _bg_color_i, _icon_i);
        }
    }

    public void Set(int bg_i, int bg_color_i, int icon_i)
    {
        bg.sprite = Singleton<GuildUI>.Instance.crestBackgrounds[bg_i];
        bgBorder.sprite = Singleton<GuildUI>.Instance.crestBackgroundBorders[bg_i];
        bg.color = Singleton<GuildUI>.Instance.crestBackgroundColours[bg_color_i];
        if(Singleton<GuildUI>.Instance.crestIcons[icon_i].IsLoaded)
        {
            icon.sprite = Singleton<GuildUI>.Instance.crestIcons[icon_i].GetReference();
        }
        else
        {
            APPDebug.LogError("OnDemandReference is not loaded for guid crest");
        }
    }
}
