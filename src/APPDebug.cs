/*
 * Sends game logging to the Unity console through one static switch. Every Log and LogWarning
 * overload checks enabled before calling Debug. LogError overloads call Debug whatever enabled
 * holds, so errors still appear when logging is off. Category overloads put a prefix on the
 * message through Format, and context overloads pass a Unity object along with the message.
 */
using UnityEngine;

/// <summary>
/// The game's logger. Messages go to the Unity console with their category in front; plain and
/// warning messages are written only while Enabled is set, errors always.
/// </summary>
public static class APPDebug
{
	/// <summary>
	/// Used only as a printed tag: Format writes the member's name and nothing filters on it, so
	/// adding a member needs no other change.
	/// </summary>
	public enum Category
	{
		Any,
		ARCHETYPE,
		Automation,
		CMD,
		COMMANDS,
		COMMS,
		ClusterCommunication,
		Combat,
		Commands,
		Config,
		Content,
		DEFAULT,
		Danny,
		Data,
		Default,
		ERROR,
		GUILD,
		Gameplay,
		General,
		GoldConversion,
		Guild,
		HTTP,
		INFO,
		IO,
		LOG,
		Logic,
		Mission,
		Network,
		NetworkRequest,
		Onboarding,
		Online,
		RPC,
		RestAPI,
		SERVER,
		SERVER_CONNECTIVITY,
		Server,
		ServerRequestDebug,
		Shop,
		UI,
		general,
		network,
	}

	/// <summary>
	/// Starts true, so logging is on until something sets Enabled to false; the one flag is shared
	/// by every caller.
	/// </summary>
	private static bool enabled = true;

	public static bool Enabled
	{
		get { return enabled; }
		set { enabled = value; }
	}

	public static void Log( object message )
	{
		if ( enabled )
		{
			Debug.Log( message );
		}
	}

	public static void Log( object message, Object context )
	{
		if ( enabled )
		{
			Debug.Log( message, context );
		}
	}

	public static void Log( Category category, object message )
	{
		if ( enabled )
		{
			Debug.Log( Format( category, message ) );
		}
	}

	public static void Log( Category category, object message, Object context )
	{
		if ( enabled )
		{
			Debug.Log( Format( category, message ), context );
		}
	}

	public static void LogWarning( object message )
	{
		if ( enabled )
		{
			Debug.LogWarning( message );
		}
	}

	public static void LogWarning( Category category, object message )
	{
		if ( enabled )
		{
			Debug.LogWarning( Format( category, message ) );
		}
	}

	public static void LogError( object message )
	{
		Debug.LogError( message );
	}

	public static void LogError( object message, Object context )
	{
		Debug.LogError( message, context );
	}

	public static void LogError( Category category, object message )
	{
		Debug.LogError( Format( category, message ) );
	}

	public static void LogError( Category category, object message, Object context )
	{
		Debug.LogError( Format( category, message ), context );
	}

	private static string Format( Category category, object message )
	{
		// Concatenating an enum prints its member name: Category.Network with "timeout" gives
		// "[Network] timeout", and a null message gives "[Network] ".
		return "[" + category + "] " + message;
	}
}
