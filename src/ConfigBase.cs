using System.Collections.Generic;
using Newtonsoft.Json;




public abstract class ConfigBase
{
	/// <summary>
	/// The ConfigType property is used only when the ConfigResource is being loaded from disk.
	/// It's used to tell Unity what class to instantiate the config from.
	/// </summary>
	public string configType;

    // Note: Since all our config classes muyst subclass [this], we can use this to get the type.
    // This is more robust than doing a string and then causing conversion issues if one of the classes are renamed
    public ConfigBase()
    {
        // Stores the runtime class name, so a subclass records its own name rather than
        // ConfigBase.
        configType = GetType().Name;
    }

    //-------------------------------------------------------
    /// <summary>
    /// Saves a ConfigResource to an id (for storage and identification).
    /// Returns the id.
    /// </summary>
    /// <param name="thing"></param>
    /// <returns></returns>
    public static string Save(IConfigResource thing)
    {
		// Null maps to an empty string, which Load treats as "no reference" and turns back into
		// null.
		return (thing == null ? string.Empty : thing.Id);
	}

    //-------------------------------------------------------
    /// <summary>
    /// Loads an ConfigResource from an id
    /// Logs an error if the id cannot be found
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public static T Load<T>(string id) where T : class
    {
		// IF the id is empty, this returns null
		if (id != string.Empty)
        {
            T t = ConfigResourceManager.Instance.GetResource<T>(id);
            if (t == null)
            {
                APPDebug.LogError("Couldn't find object of type " + typeof(T) + " with id " + id);
            }
            return t;
        }
        return null;
    }

    //-------------------------------------------------------
    /// <summary>
    /// Saves a list of ConfigResource out to an array of ids (for storage and identification).
    /// Returns an array of ids.
    /// </summary>
    /// <param name="things"></param>
    /// <returns></returns>
    public static List<string> Save<T>(List<T> things) where T : class
    {
        List<string> ids = new List<string>();
        foreach (T t in things)
        {
            // Items that are not IConfigResource are dropped, so the result can be shorter than
            // the input and the positions may not line up.
            IConfigResource thing = t as IConfigResource;
            if (thing != null)
            {
                ids.Add(Save(thing));
            }
        }
        return ids;
    }

    //-------------------------------------------------------
    /// <summary>
    /// Loads a list of ConfigResource from an array of ids.
    /// Ids that cannot be found are skipped.
    /// 
    /// Warning: Performance wise, this can be slow. If we end up with large numbers of these references, we may wish to optimise.
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>
    public static List<T> Load<T>(List<string> ids) where T : class
    {
        List<T> result = new List<T>();
        // A null list throws here; an empty list gives an empty result.
        if (ids.Count > 0)
        {
            foreach (string id in ids)
            {
                // Unlike the single-id Load, missing ids are skipped without logging.
                T t = ConfigResourceManager.Instance.GetResource<T>(id);
                if (t != null)
                {
                    result.Add(t);
                }
            }
        }
        return result;
    }
}
