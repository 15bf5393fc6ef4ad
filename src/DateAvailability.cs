/*
 * Keeps an optional date window for a config resource and answers whether a server time falls
 * inside it. In the editor and at runtime the window lives in the DateTime fields. Unity and the
 * config system store it instead as milliseconds since the Unix epoch in start and end, and
 * OnBeforeSerialize and OnAfterDeserialize convert between the two forms. GetConfig and LoadConfig
 * copy the flags and millisecond values, and LoadConfig rebuilds the dates afterwards. Awake lets
 * ConfigPatchManager patch the values before use.
 */
using UnityEngine;
using AdvancedInspector;

public class DateAvailability : MonoBehaviour, ISerializationCallbackReceiver, IConfigResource
{
    /// <summary>
    /// StartDate, Inclusive.
    /// </summary> 
    public bool hasStartDate = false;

    /// <summary>
    /// Unity does not serialize this field; OnAfterDeserialize rebuilds it from start, and the
    /// inspector shows it only while HasStartDate returns true.
    /// </summary>
    [System.NonSerialized]
    [Inspect("HasStartDate")]
    public System.DateTime startDate;

    public bool hasEndDate = false;

    /// <summary>
    /// EndDate, Exclusive.
    /// </summary> 
    [System.NonSerialized]
    [Inspect("HasEndDate")]
    public System.DateTime endDate;

    // Needed for both serialization with Unity and JSON serialization.
    [HideInInspector]
    [SerializeField]
    public double start;
    [SerializeField]
    [HideInInspector]
    public double end;

    private bool HasStartDate() { return hasStartDate; }
    private bool HasEndDate() { return hasEndDate; }

    public void OnBeforeSerialize()
    {
        // Both dates become milliseconds since the epoch, with fractions kept in the double; a
        // startDate one day after the epoch gives start = 86,400,000.
        System.DateTime jan1st1970 = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);

        System.TimeSpan ts = startDate - jan1st1970;
        start = ts.TotalMilliseconds;

        ts = endDate - jan1st1970;
        end = ts.TotalMilliseconds;
    }

    public void OnAfterDeserialize()
    {
        System.DateTime jan1st1970 = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);

        // Reverses OnBeforeSerialize, so start = 86,400,000 becomes the epoch plus one day. Both
        // dates are rebuilt whether or not their flags are set.
        System.TimeSpan ts = System.TimeSpan.FromMilliseconds(start);
        startDate = jan1st1970 + ts;

        ts = System.TimeSpan.FromMilliseconds(end);
        endDate = jan1st1970 + ts;
    }

    /// <summary>
    /// Plain config copy of the window, where start and end are whole milliseconds since the epoch.
    /// </summary>
    private class DateAvailabilityConfig : ConfigBase
    {
        public bool hasStartDate;
        public long start;
        public bool hasEndDate;
        public long end;
    }
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new DateAvailabilityConfig();
        DateAvailabilityConfig config = o as DateAvailabilityConfig;
        config.hasStartDate = hasStartDate;
        // The cast drops fractional milliseconds, and a disabled bound is written as 0 rather than
        // its leftover value.
        config.start = hasStartDate ? (long)start : 0;
        config.hasEndDate = hasEndDate;
        config.end = hasEndDate ? (long)end : 0;        
    }

    public void LoadConfig(object o)
    {
        DateAvailabilityConfig config = o as DateAvailabilityConfig;

        this.hasStartDate = config.hasStartDate;
        this.start = config.start;
        
        this.hasEndDate = config.hasEndDate;
        this.end = config.end;
        
        // The copy above does not set the DateTime fields, so this rebuilds them from the loaded
        // milliseconds; without it, IsAvailable would compare against the old dates.
        this.OnAfterDeserialize();
    }

    public string Id
    {
        get { return configId == null ? null : configId.Value; }
    }
    
    public void ResetId()
    {
        // Replaces the id object and calls ResetValue on it; Unity runs Reset when the component
        // is added or reset in the editor.
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset()
    {
        ResetId();
    }

    void Awake()
    {
        ApplyConfigPatches();
    }

    [SerializeField]
    private ConfigId configId;

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<DateAvailabilityConfig>(this);
        }
    }

    /// <summary>
    /// Determines if the specified server_seconds is available.
    /// </summary>
    /// <returns>True if available</returns>
    /// <param name="server_seconds">The time since Jan 1st 1970, in seconds.</param>
    public bool IsAvailable(long server_seconds)
    {
        System.DateTime jan1st1970 = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
        
        // Seconds are scaled to milliseconds and added to the epoch, so server_seconds = 86,400
        // maps to the same instant as start = 86,400,000.
        System.TimeSpan ts = System.TimeSpan.FromMilliseconds(server_seconds * 1000);

        System.DateTime time = jan1st1970 + ts;

        // The start bound is inclusive, so a time exactly equal to startDate passes.
        if (hasStartDate && time < startDate)
        {
            // It is before the startDate, therefore it is not available.
            return false;
        }

        // The end bound is exclusive, so a time exactly equal to endDate is already unavailable.
        if (hasEndDate && time >= endDate)
        {
            // It is after the endDate, therefore it is not available.
            return false;
        }
        
        return true;
    }

    public int GetSecondsToEndDate(long server_seconds)
    {
        if (hasEndDate)
        {
            // end is in milliseconds, so server time is scaled up before subtracting and the
            // difference is scaled back down. For example, end = 10,000,000 and server_seconds =
            // 9,000 give 1,000. The result goes negative once the end has passed.
            return (int)((end - server_seconds * 1000) / 1000);
        }
        return 0;
    }
}
