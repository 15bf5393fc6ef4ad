/*
 * Shared base for guild member rows. Setting GuildMember fills the name, fame, trophies, gift
 * points, rank star and rank title, and skips any label that is not assigned. It also tints the
 * background differently for the local player. Update re-applies only the rank star and title each
 * frame, so a position changed after assignment shows up without setting the member again.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class GuildMemberInfoBase : MonoBehaviour
{
    public Image bg;
    public Text playerName;
    public TextMeshProUGUI fameLevel;
    public TextMeshProUGUI trophies;
    public TextMeshProUGUI giftPoints;
    public TextMeshProUGUI rankTitle;
    public Image memberStars;

    public Color playerColor;
    public Color otherColor;

    /// <summary>
    /// Subclasses check edit rights through this panel and forward their edit actions to it.
    /// </summary>
    public GuildInfoUI infoUI { get; set; }

    protected GuildMember guildMember;
    public virtual GuildMember GuildMember
    {
        get
        {
            return guildMember;
        }
        set
        {
            guildMember = value;

            // Assigning null stores it but leaves the previously shown labels unchanged.
            if (guildMember != null)
            {
                playerName.text = guildMember.name;
                if (bg)
                {
                    bg.color = guildMember.playerId == Singleton<Session>.Instance.PlayerId ? playerColor : otherColor;
                }
                if (fameLevel)
                {
                    // The displayed fame is the stored value plus one, so a stored 0 shows as "1".
                    fameLevel.text = string.Format("{0}", guildMember.fameLevel + 1);
                }

                if (trophies)
                {
                    trophies.text = string.Format("{0}", guildMember.arenaScore);
                }

                if (giftPoints)
                {
                    giftPoints.text = string.Format("{0}", guildMember.giftPoints);
                }

                if (memberStars && Singleton<GuildUI>.Instance)
                {
                    // The member's position is cast to int and used as an index into
                    // GuildController.memberStars, so that array must follow the enum's order.
                    memberStars.sprite = Singleton<GuildController>.Instance.memberStars[(int)guildMember.position];
                }

                if (rankTitle)
                {
                    rankTitle.text = Guild.GetRankName(value.position);
                }
            }

        }
    }

    protected void Update()
    {
        if (guildMember != null)
        {
            if (memberStars && Singleton<GuildUI>.Instance)
            {
                memberStars.sprite = Singleton<GuildController>.Instance.memberStars[(int)guildMember.position];
            }

            if (rankTitle)
            {
                rankTitle.text = Guild.GetRankName(guildMember.position);
            }
        }
    }
}
