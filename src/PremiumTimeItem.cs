/*
 * Describes one purchasable block of premium time: a duration with its unit, and a price in one
 * currency. The four values round-trip through a config object with the enums stored as names, and
 * config patches are applied in Awake. GetDurationInSeconds converts the duration into seconds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

public class PremiumTimeItem : MonoBehaviour, IConfigResource {

    public enum EDurationUnit {
        Days,
        Hours,
        Minutes,
    }

    public EDurationUnit unit;
    public int duration;
    public Globals.ECurrency currency;
    public int price;

    protected class PremiumTimeItemConfig : ConfigBase {

        /// <summary>
        /// StringEnumConverter makes the enum fields serialise as their names, so config files hold
        /// values such as "Hours" rather than numbers.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public EDurationUnit unit;
        public int duration;
        [JsonConverter(typeof(StringEnumConverter))]
        public Globals.ECurrency currency;
        public int price;
    }

    #region IConfigResource

    [SerializeField]
    ConfigId configId;

    public void GetConfig(ref ConfigBase o) {
        o = new PremiumTimeItemConfig();
        var config = o as PremiumTimeItemConfig;
        config.unit = unit;
        config.duration = duration;
        config.currency = currency;
        config.price = price;
    }

    public void LoadConfig(object o) {
        var config = o as PremiumTimeItemConfig;
        unit = config.unit;
        duration = config.duration;
        currency = config.currency;
        price = config.price;
    }

    public void ApplyConfigPatches() {
        if(Singleton<ConfigPatchManager>.Instance != null) {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<PremiumTimeItemConfig>(this, false);
        }
    }

    public string Id { get { return configId == null ? null : configId.Value; } }

    public void ResetId() {
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset() {
        ResetId();
    }
    #endregion

    void Awake() {
        ApplyConfigPatches();
    }

    public override string ToString() {
        return string.Format("{0} {1} Premium Time", duration, unit.ToString());
    }

    /// <summary>
    /// The product is computed in int before it is widened to long, so it must fit in an int. For
    /// example, 3 Hours gives 10800, and an unlisted unit returns duration unchanged.
    /// </summary>
    public long GetDurationInSeconds() {
        switch(unit) {
            case EDurationUnit.Days:
                return duration * 86400;
            case EDurationUnit.Hours:
                return duration * 3600;
            case EDurationUnit.Minutes:
                return duration * 60;
            default:
                return duration;
        }
    }
}
