/*
 * Shows one player's name, fame level and trophy count on an invite row, and shows or hides the
 * row's invite button from the current guild's state. Setting Player fills the labels. Start and
 * Update both re-run the visibility check, so the button follows changes in guild size, minimum
 * fame or the local player's right to invite.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class GuildInviteButton : MonoBehaviour
{
    public Text playerName;
    public TextMeshProUGUI fameLevel;
    public TextMeshProUGUI trophies;
    public Button inviteButton;

    private PlayerInfo player;
    public PlayerInfo Player
    {
        get
        {
            return player;
        }
        set
        {
            player = value;
            this.playerName.text = player.name;
            if(fameLevel)
            {
                // Fame level is shown one higher than the stored value, so a stored 0 displays as
                // "1".
                fameLevel.text = string.Format("{0}", player.fameLevel + 1);
            }

            if(trophies)
            {
                trophies.text = string.Format("{0}", player.arenaScore);
            }
        }
    }

    private void Start()
    {
        UpdateButtonActivation();
    }

    private void Update()
    {
        UpdateButtonActivation();
    }

    private void UpdateButtonActivation()
    {
        // While there is no player guild or no player assigned, the button keeps whatever active
        // state it already had.
        if (Singleton<GuildController>.Instance.PlayerGuild != null && player != null)
        {
            // The button is hidden if the player is below the guild's minimum fame, if the guild
            // already has maximumSize members (e.g. 30 of 30), or if the local session player may
            // not invite.
            if (player.fameLevel < Singleton<GuildController>.Instance.PlayerGuild.minFameLevel ||
                Singleton<GuildController>.Instance.PlayerGuild.GetMemberCount() >= Singleton<GuildController>.Instance.maximumSize ||
                !Singleton<GuildController>.Instance.PlayerGuild.CanInvite(Singleton<Session>.Instance.PlayerId))
            {
                inviteButton.gameObject.SetActive(false);
            }
            else
            {
                inviteButton.gameObject.SetActive(true);
            }
        }
    }
}
