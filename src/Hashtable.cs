using System;
using System.Collections.Generic;

/// <summary>
/// A Hashtable that server data is kept in on the device.
/// </summary>
public class Hashtable : System.Collections.Hashtable
{
	/// <summary>
	/// A piece of savegame: its header (such as its type) and its values.
	/// </summary>
	public class SavedHashtable
	{
		public Dictionary<string, string> header = new Dictionary<string, string>();
		public Hashtable values = new Hashtable();

		public void Set( string key, string value )
		{
			header[ key ] = value;
		}

		public bool HasKey( string key )
		{
			return header.ContainsKey( key ) || values.ContainsKey( key );
		}

		public string GetString( string key )
		{
			if ( header.ContainsKey( key ) )
			{
				return header[ key ];
			}
			return values.ContainsKey( key ) ? Convert.ToString( values[ key ] ) : null;
		}
	}
}
