/*
 * Defines a wildcard item whose rarity and gold sale amount can be replaced by config patches. On
 * Awake it asks ConfigPatchManager, if one exists, to apply WildcardConfig patches to this
 * instance. GetConfig and LoadConfig copy those two fields out to and in from a WildcardConfig,
 * and the Id comes from a serialized ConfigId that Reset regenerates.
 */
using UnityEngine;
using UnityEngine.Serialization;


public class Wildcard : MonoBehaviour, IConfigResource
{	
	public Card.ECardRarity rarity;
	public int saleGoldAmount;
	public string title;
	public string description;
	public OnDemandSprite sprite;

    [SerializeField]
    private ConfigId configId;

    /// <summary>
    /// Creates a WildcardConfig when passed null, so a caller can hand in an empty reference and
    /// get a filled one back. Title, description and sprite are not part of the config.
    /// </summary>
    public void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new WildcardConfig();
        }

        WildcardConfig config = configBase as WildcardConfig;

        config.rarity = rarity;
        config.saleGoldAmount = saleGoldAmount;
    }

    public void LoadConfig(object configBase)
    {
        WildcardConfig config = configBase as WildcardConfig;

        rarity = config.rarity;
        saleGoldAmount = config.saleGoldAmount;
    }

    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<WildcardConfig>(this, false);
        }
    }

    protected class WildcardConfig : ConfigBase
    {
        public Card.ECardRarity rarity;
        public int saleGoldAmount;
    }

    public string Id
    {
        get
        {
            // Returns null rather than throwing when no ConfigId has been assigned.
            return configId == null ? null : configId.Value;
        }
    }
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives each new
    /// instance a fresh id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    // Use this for initialization
    void Awake()
    {
        ApplyConfigPatches();
    }
}
