/*
 * Scene component whose only data, locationName, is written to and read from a LocationConfig
 * record through the config interface. On Awake, any config patches for that record type are
 * applied, and the record is keyed by a serialized ConfigId.
 */
using UnityEngine;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class Location : MonoBehaviour, IConfigResource
{
    public string locationName;

    /// <summary>
    /// Replaces whatever o referenced with a fresh LocationConfig carrying the current name.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        o = new LocationConfig();

        LocationConfig data = o as LocationConfig;

        data.locationName = locationName;
    }

    public void LoadConfig(object o)
    {
        LocationConfig data = o as LocationConfig;

        locationName = data.locationName;
    }

    #region IConfigManager implementation
    /// <summary>
    /// Null until a ConfigId has been assigned, for example by ResetId.
    /// </summary>
    public string Id { get { return configId == null ? null : configId.Value; } }

    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so a new instance gets
    /// its own id.
    /// </summary>
    private void Reset()
    {
        this.ResetId();
    }
    #endregion

    private class LocationConfig : ConfigBase
    {
        public string locationName;
    }

    void Awake()
    {
        this.ApplyConfigPatches();
    }

    #region IDesignConfigManager implementation
    public void ApplyConfigPatches()
    {
        // Patching is skipped when no ConfigPatchManager instance exists.
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<LocationConfig>(this, false);
        }
    }
    #endregion

    [SerializeField]
    private ConfigId configId;
}
