/*
 * A member row that opens the member editor when tapped. Each frame, the row is enabled and shows
 * its edit icon only if the info panel has a guild, may edit this member, and the member is not
 * the local player.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuildMemberButton : GuildMemberInfoBase
{
    public Button button;
    public GameObject editIcon;

    public void OnTapMember()
    {
        if (GuildMember != null && infoUI && infoUI.Guild != null)
        {
            infoUI.EditMember(GuildMember);
        }
    }

    private void LateUpdate()
    {
        bool canInteract = false;
        if (GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember)
            && (GuildMember.playerId != Singleton<Session>.Instance.PlayerId))
        {
            canInteract = true;
        }

        button.interactable = canInteract;
        editIcon.SetActive(canInteract);
    }
}
