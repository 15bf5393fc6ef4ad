/*
 * Holds an interval and an integer limit as a config resource, keeping the inspector-facing
 * TimeSpan and the serialized seconds value in step.
 */
using System;
using UnityEngine;

public class TimeIntervalLimit : MonoBehaviour, ISerializationCallbackReceiver, IConfigResource
{
    [NonSerialized]
    [AdvancedInspector.Inspect]
	public TimeSpan interval;
    [HideInInspector]
    [SerializeField]
	public double intervalSeconds;
    public int limit;

    [SerializeField]
    private ConfigId configId = null;

    private class TimeIntervalLimitConfig : ConfigBase
    {
        public double intervalSeconds = 0.0f;
        public int limit = 0;
    }

    /// <summary>
    /// Unity does not serialize TimeSpan, so the interval is stored as seconds and rebuilt after
    /// deserialization.
    /// </summary>
    public void OnBeforeSerialize()
    {
        intervalSeconds = interval.TotalSeconds;
    }

    public void OnAfterDeserialize()
    {
        interval = TimeSpan.FromSeconds(intervalSeconds);
    }

    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new TimeIntervalLimitConfig();
        }

        var config = o as TimeIntervalLimitConfig;
        config.intervalSeconds = intervalSeconds;
        config.limit = limit;
    }

    public void LoadConfig(object o)
    {
        var config = o as TimeIntervalLimitConfig;
        intervalSeconds = config.intervalSeconds;
        limit = config.limit;

        // Rebuilding here keeps interval matching the seconds just loaded from config, since no
        // Unity deserialization runs on this path.
        this.OnAfterDeserialize();
    }

    /// <summary>
    /// Null until a ConfigId is assigned, as ResetId does when Unity resets the component.
    /// </summary>
    public string Id { get { return this.configId == null ? null : this.configId.Value; } }

    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    private void Reset()
    {
        this.ResetId();
    }

    private void Awake()
    {
        this.ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
   
    }
}
