/*
 * A ScriptableObject holding string values that Restrict can extend with given entries and return
 * as a copy.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class UserDefinedEnum : ScriptableObject
{
    public List<string> Enum;

    static Dictionary<string, UserDefinedEnum> _Enums = new Dictionary<string, UserDefinedEnum>();
    public static UserDefinedEnum GetEnum( string s )
    {
        UserDefinedEnum ude = null;

        return ude;
    }

    /// <summary>
    /// Wraps current in a one-item list and turns a null result into an empty list.
    /// </summary>
    public static List<string> Restrict( string s, string current, bool sort )
    {
        var list = Restrict( s, new List<string>() { current }, sort );

        if( list != null )
        {
            return list;
        }

        return new List<string>();
    }

    /// <summary>
    /// Returns null when GetEnum yields nothing for s. Otherwise it appends each non-null entry of
    /// current that is missing from the stored list, sorts the list if asked, and returns a copy.
    /// </summary>
    public static List<string> Restrict( string s, List<string> current, bool sort )
    {
        if( GetEnum( s ) == null ) 
        {
            return null;
        }

        foreach( var c in current )
        {
            if( !GetEnum( s ).Enum.Contains( c ) && c != null )
            {
                GetEnum( s ).Enum.Add( c );
            }
        }

        if( sort )
        {
            GetEnum( s ).Enum.Sort();
        }

        return new List<string>( GetEnum( s ).Enum );
    }
}
