/*
 * Gives a store item a lifetime measured from a server timestamp the shop records for the item's
 * Id, and reports whether that window is still open. The span is edited as a TimeSpan but stored
 * as seconds. That seconds value is what the config patch system reads and writes.
 */
using System;
using UnityEngine;

public class StoreItemDuration : MonoBehaviour, ISerializationCallbackReceiver, IConfigResource
{

    [System.NonSerialized]
    [AdvancedInspector.Inspect]
    public TimeSpan timeSpan;
    [HideInInspector]
    [SerializeField]
    public double totalSeconds;

    [SerializeField]
    private ConfigId configId = null;

    protected class StoreItemDurationConfig : ConfigBase
    {
        public double totalSeconds = 0.0f;
    }

    /// <summary>
    /// Unity does not serialize TimeSpan, so the span is mirrored into totalSeconds before saving
    /// and rebuilt from it after loading.
    /// </summary>
    public void OnBeforeSerialize()
    {
        this.totalSeconds = this.timeSpan.TotalSeconds;
    }

    public void OnAfterDeserialize()
    {
        this.timeSpan = TimeSpan.FromSeconds(this.totalSeconds);
    }

    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new StoreItemDurationConfig();
        }

        var config = o as StoreItemDurationConfig;
        config.totalSeconds = totalSeconds;
    }

    public virtual void LoadConfig(object o)
    {
        var config = o as StoreItemDurationConfig;
        totalSeconds = config.totalSeconds;
    }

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

    protected virtual void Awake()
    {
        this.ApplyConfigPatches();
    }

    public virtual void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<StoreItemDurationConfig>(this);
        }
    }

    public bool IsActive() {
        return GetSecondsLeft() > 0;
    }

    public int GetSecondsLeft()
    {
        int time_left_secs = 0;
        if (GetComponent<StoreItem>()!= null && Shop.Instance != null && Shop.Instance.StoreItemTimeStamps.ContainsKey(GetComponent<StoreItem>().Id))
        {
            // The stamp is divided by 1000 to match the server's seconds. With totalSeconds 3600,
            // server time 10000 and stamp 9000000, 1000 seconds have passed and 2600 remain. A
            // lapsed item, or one with no stamp, gives 0.
            time_left_secs = (int) (totalSeconds - (Shop.Instance.ServerTimeSeconds - (Shop.Instance.StoreItemTimeStamps[GetComponent<StoreItem>().Id]/1000)));
        }
        return Mathf.Max(0, time_left_secs);
    }

}
