/*
 * Member detail panel with kick, promote and demote actions. Awake registers each button with an
 * ActivationController together with a visibility condition. Update refreshes the base rank
 * display and then re-evaluates those conditions. Each action first checks a guild-war lock and,
 * if it is set, shows an OK message box. Otherwise it re-checks edit rights and asks
 * GuildController to change the member's position or to kick them, and it changes local state only
 * in the completion callback.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class GuildMemberInfo : GuildMemberInfoBase
{
    public Button kickButton;
    public Button demoteButton;
    public Button PromoteButton;
    private ActivationController activation;

    private void Awake()
    {
        activation = new ActivationController();

        // All three conditions require edit rights over this member and require that the member is
        // not the local player.
        activation.Add(kickButton.gameObject, () => infoUI && infoUI.CanEditMember(GuildMember) && (GuildMember.playerId != Singleton<Session>.Instance.PlayerId), false);
        // Demote is also hidden for a Leader and for a plain Member, because Member is the lowest
        // rank.
        activation.Add(demoteButton.gameObject, () => infoUI && infoUI.CanEditMember(GuildMember) && (GuildMember.playerId != Singleton<Session>.Instance.PlayerId)
            && GuildMember.position != EGuildPosition.Leader && GuildMember.position != EGuildPosition.Member, false);

        // Promote is also hidden for a Leader, because Leader is the top rank.
        activation.Add(PromoteButton.gameObject, () => infoUI && infoUI.CanEditMember(GuildMember) && (GuildMember.playerId != Singleton<Session>.Instance.PlayerId)
            && GuildMember.position != EGuildPosition.Leader, false);


        activation.Update();
    }

    private void Update()
    {
        // The base Update redraws the rank star and title from the member's current position, so a
        // rank changed by a callback appears on the next frame.
        base.Update();
        activation.Update();
    }

    private void LateUpdate()
    {
    }

    public void PromoteMember()
    {
        if (Singleton<GuildWarController>.Instance.ChangingMemberPositionForbidden)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("GW_GUILD_NO_PROMOTE_DEMOTE".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise())
            });
        }
        else if (GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember)
            && GuildMember.position != EGuildPosition.Leader)
        {
            // Promotion goes up one rank: Elder becomes CoLeader, CoLeader becomes Leader, and any
            // other non-Leader position becomes Elder. For example, a CoLeader maps to Leader and
            // takes the confirmation path below.
            EGuildPosition new_rank = EGuildPosition.Elder;
            if (GuildMember.position == EGuildPosition.Elder)
            {
                new_rank = EGuildPosition.CoLeader;
            }
            else if (GuildMember.position == EGuildPosition.CoLeader)
            {
                new_rank = EGuildPosition.Leader;
            }

            // Handing over leadership needs a yes/no confirmation. Choosing "no" does nothing.
            if (new_rank == EGuildPosition.Leader)
            {
                Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_REPLACE_LEADER_CONFIRM".Localise(), false, new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonDataAction("FE_YES".Localise(), delegate(MessageBox.ButtonData o)
                    {
                        Singleton<GuildController>.Instance.ChangeMemberPosition(new_rank, GuildMember.playerId, delegate()
                        {
                            GuildMember.position = new_rank;
                            if(Singleton<GuildController>.Instance.PlayerGuild != null)
                            {
                                // The local player's own entry is set to CoLeader while the
                                // promoted member becomes Leader, and then the editor is closed.
                                Singleton<GuildController>.Instance.PlayerGuild.SetPosition(Singleton<Session>.Instance.PlayerId, EGuildPosition.CoLeader);
                            }
                            infoUI.FinishEditingMember();
                        });
                    }),
                    new MessageBox.ButtonDataAction("FE_NO".Localise(), delegate(MessageBox.ButtonData o)
                    {
                    }, MessageBox.ButtonData.ButtonType.Cancel)
                });
            }
            else
            {
                // Other promotions change only the member's position. The editor stays open, and
                // the base Update refreshes the rank label.
                Singleton<GuildController>.Instance.ChangeMemberPosition(new_rank, GuildMember.playerId, delegate()
                {
                    GuildMember.position = new_rank;
                });
            }
        }
    }

    public void DemoteMember()
    {
        if (Singleton<GuildWarController>.Instance.ChangingMemberPositionForbidden)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("GW_GUILD_NO_PROMOTE_DEMOTE".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise())
            });
        }
        else if (GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember)
            && GuildMember.position != EGuildPosition.Leader)
        {
            // Demotion goes down one rank: CoLeader becomes Elder, and anything else becomes
            // Member. Leader is already excluded by the check above.
            EGuildPosition new_rank = EGuildPosition.Member;
            if (GuildMember.position == EGuildPosition.CoLeader)
            {
                new_rank = EGuildPosition.Elder;
            }

            Singleton<GuildController>.Instance.ChangeMemberPosition(new_rank, GuildMember.playerId, delegate()
            {
                GuildMember.position = new_rank;
            });
        }
    }

    public void KickMember()
    {
        // Kicking is gated by LeavingGuildForbidden, a different guild-war lock from the one used
        // for promotion and demotion.
        if (Singleton<GuildWarController>.Instance.LeavingGuildForbidden)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("GW_GUILD_NO_LEAVE".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise())
            });
        }
        else if (GuildMember != null && infoUI && infoUI.Guild != null && infoUI.CanEditMember(GuildMember))
        {
            // When the kick completes, the member is removed from the panel's guild, the editor is
            // closed and the list is rebuilt so that the row disappears.
            Singleton<GuildController>.Instance.KickMember(GuildMember.playerId, delegate ()
            {
                infoUI.Guild.RemoveMember(GuildMember);
                infoUI.FinishEditingMember();
                infoUI.RebuildMemberList();
            });
        }
    }
}
