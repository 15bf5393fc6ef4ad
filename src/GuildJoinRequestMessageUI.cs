/*
 * Displays one incoming guild join request and lets a member with invite rights accept or deny it.
 * Setting Request writes the localised message with the requester's name and rebinds both buttons.
 * Each button calls GuildController, and only when the call completes does it delete the stored
 * request and destroy this row. Update checks every frame whether the local player may invite, and
 * shows or hides both buttons together.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuildJoinRequestMessageUI : MonoBehaviour
{
    public Text text;
    public Button acceptButton;
    public Button denyButton;

    private GuildController.ChatItemJoinRequest request;
    public GuildController.ChatItemJoinRequest Request
    {
        set
        {
            request = value;
            text.text = string.Format("GUILD_SOCIAL_MESSAGES_INCOMING_REQUEST_TO_JOIN".Localise(), request.Request.playerName);

            // Listeners are cleared first so that reassigning Request does not leave the previous
            // request's handlers firing alongside the new ones.
            acceptButton.onClick.RemoveAllListeners();
            acceptButton.onClick.AddListener(() =>
            {
                Singleton<GuildController>.Instance.AcceptJoinRequest(Singleton<GuildController>.Instance.PlayerGuild, request.Request, delegate ()
                {
                    // Deletion and destruction happen only in the completion callback, so the row
                    // stays on screen until GuildController reports back.
                    Singleton<GuildController>.Instance.DeleteJoinRequest(request.Request);

                    Destroy(gameObject);
                });
            });

            denyButton.onClick.RemoveAllListeners();
            denyButton.onClick.AddListener(() =>
            {
                Singleton<GuildController>.Instance.DenyJoinRequest(Singleton<GuildController>.Instance.PlayerGuild, request.Request, delegate ()
                {
                    Singleton<GuildController>.Instance.DeleteJoinRequest(request.Request);

                    Destroy(gameObject);
                });
            });

            UpdateButtonActivation();
        }
        get
        {
            return request;
        }
    }


    private void Update()
    {
        UpdateButtonActivation();
    }

    private void UpdateButtonActivation()
    {
        // The buttons default to hidden, so with no player guild both stay inactive.
        bool active = false;

        if (Singleton<GuildController>.Instance.PlayerGuild != null)
        {
            if (Singleton<GuildController>.Instance.PlayerGuild.CanInvite(Singleton<Session>.Instance.PlayerId))
            {
                active = true;
            }
        }

        acceptButton.gameObject.SetActive(active);
        denyButton.gameObject.SetActive(active);
    }
}
