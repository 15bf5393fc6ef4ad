/*
 * Defines the serializable guild data exchanged as JSON: player and member records, booster card
 * requests with their donations, join requests, messages, and the Guild itself. Guild answers its
 * permission questions by finding a member by playerId and comparing EGuildPosition values, where
 * a lower value means a higher rank. SetMembers merges an incoming list into the existing members,
 * and SortMembers orders them by rank and then by name. Enum fields marked with
 * StringEnumConverter travel as names rather than numbers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// Declaration order is the rank order, with Leader lowest and Member highest. Permission checks
/// and sorting compare these values with &lt; and &gt;, so reordering them changes who may do what.
/// </summary>
public enum EGuildPosition
{
    Leader,
    CoLeader,
    Elder,
    Member,
}

/// <summary>
/// Serialized by name on Guild.accessType and sent with ToString when a guild is created or edited,
/// so renaming a value changes what goes over the wire.
/// </summary>
public enum EGuildAccess
{
    Open,
    Approval,
    Closed,
}

[Serializable]
public class PlayerInfo
{
    public string playerId;
    public string name;
    public int    fameLevel;
    public int    arenaScore;
    public string language;
    public int    giftPoints;

    public PlayerInfo() {}

    /// <summary>
    /// Fills the record from a Player, but takes arenaScore from the Pit singleton rather than from
    /// the player. giftPoints starts at 0 and language is left null.
    /// </summary>
    public PlayerInfo( string player_id, Player player )
    {
        playerId = player_id;
        name = player.PlayerName;
        fameLevel = player.FameLevel;
        arenaScore = Singleton<Pit>.Instance.Score;
        giftPoints = 0;
    }

}

[Serializable]
public class GuildMember : PlayerInfo
{
    public EGuildPosition position;

    public GuildMember() {}
    /// <summary>
    /// A new member starts at Member, the lowest rank.
    /// </summary>
    public GuildMember( string player_id, Player player ) : base( player_id, player)
    {
        position = EGuildPosition.Member;
    }    

    /// <summary>
    /// Copies everything except playerId and position, so a merge refreshes the cached details but
    /// keeps the member's current rank.
    /// </summary>
    public void CopyFromCache( GuildMember m )
    {
        name = m.name;
        fameLevel = m.fameLevel;
        arenaScore = m.arenaScore;
        language = m.language;
        giftPoints = m.giftPoints;
    }
}

[Serializable]
public class GuildBoosterCardRequest
{
    public string id;

    public long chatTimeStamp;
    public long timeStamp;

    /// <summary>
    /// Stored as the element's name in JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public Card.ECardElement element;

    // the player who made this request
    public string playerId;

    // people that have donated
    public List<GuildBoosterCardDonation> donations = new List<GuildBoosterCardDonation>();

    public GuildBoosterCardRequest() {}

    /// <summary>
    /// Searches the donations linearly and is true when any donation carries the given playerId.
    /// </summary>
    public bool HasDonated( string id )
    {
        GuildBoosterCardDonation d = donations.Find( x => x.playerId == id );
        return d != null;
    }
}

[Serializable]
public class GuildJoinRequest
{
    public string playerId;
    public string playerName;
    public long chatTimeStamp;

    public GuildJoinRequest() {}
}

[Serializable]
public class GuildBoosterCardDonation
{
    public string boosterId;
    public string playerId;
    public bool collected = false;

    public GuildBoosterCardDonation() {}
    public GuildBoosterCardDonation( string p, string b )
    {
        playerId = p;
        boosterId = b;
    }
}

[Serializable]
public class GuildMessage
{
    public long timeStamp;
    public string content;
    public string id;

    // the player who sent this message
    public string playerId;


    public GuildMessage() {}
}

[Serializable]
public class Guild
{
    public List<GuildMember> members;
    public List<GuildBoosterCardRequest> boosterCardRequests = new List<GuildBoosterCardRequest>();
    public List<GuildMessage> messages = new List<GuildMessage>();
    public string name;
    public string motto;
    public string id;


    public int crestBG;      // want an index here and not the actual sprite
    public int crestIcon;
    public int crestBGColor;
    public string language;

    public int minFameLevel;

    [JsonConverter(typeof(StringEnumConverter))]
    public EGuildAccess accessType;

    public int arenaScore;

    // used when the member list isn't available
    public int membersCount;

    public List<GuildJoinRequest> joinRequests;
    public bool lateDeclarer;


    /// <summary>
    /// The JSON deserializer also uses this parameterless constructor, so a guild whose JSON has no
    /// members field still gets an empty list. Crest indices are drawn only when a GuildUI instance
    /// exists, each in [0, Count) because the int overload of Random.Range excludes its upper
    /// bound. Without a GuildUI they stay 0.
    /// </summary>
    public Guild() 
    {
        minFameLevel = UnityEngine.Random.Range(1, 40);
        members = new List<GuildMember>();
        language = "English";
        minFameLevel = 0;
        accessType = EGuildAccess.Open;

        if(Singleton<GuildUI>.Instance)
        {
            crestBG      = UnityEngine.Random.Range(0, Singleton<GuildUI>.Instance.crestBackgrounds.Count);
            crestIcon    = UnityEngine.Random.Range(0, Singleton<GuildUI>.Instance.crestIcons.Count);
            crestBGColor = UnityEngine.Random.Range(0, Singleton<GuildUI>.Instance.crestBackgroundColours.Count);
        }
    }

    public Guild( string guild_name ) : this()
    {
        name = guild_name;
    }

    /// <summary>
    /// Copies only the user-editable settings. id, members, requests, messages, scores and counts
    /// stay as they are.
    /// </summary>
    public void CopyEditableData( Guild source )
    {
        name 		 = source.name;
        motto 		 = source.motto;
        crestBG      = source.crestBG;
        crestIcon    = source.crestIcon;
        crestBGColor = source.crestBGColor;
        language     = source.language;
        minFameLevel = source.minFameLevel;
        accessType   = source.accessType;
    }

    /// <summary>
    /// Falls back to the serialized membersCount when no member list is loaded. For example, an
    /// empty list with membersCount 12 returns 12.
    /// </summary>
    public int GetMemberCount()
    {
        return members.Count > 0 ? members.Count : membersCount;
    }

    /// <summary>
    /// Merges by playerId: a member already in the list gets its cached fields refreshed, and an
    /// unknown one is appended as the same object. Members missing from l are not removed. If l
    /// repeats an id, the first copy is added and the later ones only update it.
    /// </summary>
    public void SetMembers( List<GuildMember> l )
    {
        foreach( GuildMember m in l )
        {
            // m is cleared at the end of each iteration so we 
            // need to copy it
            GuildMember copy = m;

            GuildMember inList = members.Find( x => x.playerId == copy.playerId );
            if( inList != null )
            {
                // copy over local properties
                inList.CopyFromCache( copy );
            }
            else
            {
                members.Add( copy );
            }
        }

        SortMembers();
    }

    /// <summary>
    /// Sorts by rank with Leader first, then by name using culture-sensitive string.CompareTo. A
    /// null member or a null name compares as equal, and since List.Sort is unstable such pairs end
    /// up in no fixed order.
    /// </summary>
    public void SortMembers()
    {
        if( members != null )
        {
            members.Sort(
                delegate( GuildMember x, GuildMember y )
                {
                    if ( x != null && y != null )
                    {
                        if( x.position == y.position ) 
                        {
                            if( x.name != null && y.name != null )
                                return x.name.CompareTo(y.name);
                                else return 0;
                        }

                        if( x.position < y.position ) return -1;
                        return 1;
                    }
                    else return 0;
                }
            );
        }
    }

    /// <summary>
    /// Changes only the local list; nothing is sent to the server.
    /// </summary>
    public void AddMember( EGuildPosition position, string player_id, Player player )
    {
        GuildMember mem = new GuildMember( player_id, player );
        mem.position = position;
        members.Add( mem );
    }

    /// <summary>
    /// Removes by reference, so a different object carrying the same playerId is left in place.
    /// </summary>
    public void RemoveMember( GuildMember member )
    {
        members.Remove( member );
    }

    /// <summary>
    /// True only for a Leader or CoLeader of this guild; a non-member gets false.
    /// </summary>
    public bool CanEdit( string player_id )
    {
        GuildMember m = members.Find( x => x.playerId == player_id );
        return ( m != null && ( m.position == EGuildPosition.Leader || m.position == EGuildPosition.CoLeader ) );
    }

    /// <summary>
    /// The editor must be a Leader or CoLeader and must strictly outrank the target. A CoLeader (1)
    /// can edit an Elder (2) or a Member (3) but not another CoLeader, and a Leader (0) can edit
    /// everyone except itself.
    /// </summary>
    public bool CanEdit( string editing_player_id, string edited_player_id )
    {
        GuildMember m = members.Find( x => x.playerId == editing_player_id );
        GuildMember editee = members.Find( x => x.playerId == edited_player_id );

        if( m == null || editee == null )
        {
            return false;
        }
        else
        {
            // lowest tier members don't get to edit
            if( m.position == EGuildPosition.Member || m.position == EGuildPosition.Elder )
                return false;

            return ( m != null && editee != null && m.position < editee.position );
        }
    }

    public bool CanMessageAll( string player_id )
    {
        GuildMember m = members.Find( x => x.playerId == player_id );
        return ( m != null && ( m.position == EGuildPosition.Leader || m.position == EGuildPosition.CoLeader ) );
    }

    /// <summary>
    /// True for any rank above Member, that is Leader, CoLeader or Elder.
    /// </summary>
    public bool CanInvite( string player_id )
    {
        GuildMember m = members.Find( x => x.playerId == player_id );
        return ( m != null && m.position != EGuildPosition.Member );
    }

    public bool IsGuildMember( string player_id )
    {
        GuildMember m = members.Find( x => x.playerId == player_id );
        return ( m != null );
    }

    /// <summary>
    /// The local player's own id always maps to the localised "you" string, even when that player
    /// is not a member. Ids not found in the list give "???".
    /// </summary>
    public string PlayerIdToName( string player_id )
    {
        if( player_id == Singleton<Session>.Instance.PlayerId ) return StringExtension.Localise("GUILD_CHAT_YOU");// "You";

        GuildMember m = members.Find( x => x.playerId == player_id );
        if( m != null ) return m.name;
        return "???";
    }

    /// <summary>
    /// Non-members read as 0 points, and SetGiftPoints and AddGiftPoints quietly ignore ids that
    /// are not in the list.
    /// </summary>
    public int GetGiftPoints( string player_id )
    {
        GuildMember m = members.Find( x => x.playerId == player_id );
        if( m != null ) return m.giftPoints;
        return 0;
    }

    public void SetGiftPoints( string player_id, int pts )
    {
        GuildMember m = members.Find( x => x.playerId == player_id );
        if( m != null ) m.giftPoints = pts;
    }

    public void AddGiftPoints( string player_id, int pts )
    {
        GuildMember m = members.Find( x => x.playerId == player_id );
        if( m != null ) m.giftPoints += pts;
    }

    public void SetPosition( string player_id, EGuildPosition pos )
    {
        GuildMember m = members.Find( x => x.playerId == player_id );
        if( m != null )m.position = pos;
    }

    public GuildMember GetMember( string player_id )
    {
        return members.Find( x => x.playerId == player_id );
    }

    /// <summary>
    /// Each position maps to its own localisation key. Any value other than the first three,
    /// including an out-of-range cast, falls through to the last key.
    /// </summary>
    public static string GetRankName( EGuildPosition position )
    {
        if( position == EGuildPosition.Leader ) 		return StringExtension.Localise("GUILD_POSITION_MASTER");
        			else if( position == EGuildPosition.CoLeader) 	return StringExtension.Localise("GUILD_POSITION_CAPTAIN");
        			else if( position == EGuildPosition.Elder ) 	return StringExtension.Localise("GUILD_POSITION_OFFICER");
        			else 											return StringExtension.Localise("GUILD_POSITION_SCOUT");//"Member";
    }
}
