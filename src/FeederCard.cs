/*
 * Holds one booster card's settings and moves them to and from a FeederCardConfig record through
 * GetConfig and LoadConfig. On Awake it asks ConfigPatchManager, when one exists, to apply
 * FeederCardConfig patches to this component. GetExperienceFeedValue works out the experience a
 * feed gives, and GetFeedingCost gives its gold cost.
 */
using UnityEngine;

/// <summary>
/// A booster card: fed to a card to give it experience, for a gold cost. Config resource; the
/// player holds references to these, one per booster owned.
/// </summary>
public class FeederCard : MonoBehaviour, IConfigResource, ICardFeeder
{
	public string cardName;
	public Card.ECardRarity rarity;
	public Card.ECardElement Element;
	public int experienceFeedValue;
	public int feedingCost;
	public OnDemandSprite sprite;

	[SerializeField]
	private ConfigId configId;

	/// <summary>
	/// Mirrors the serialized fields except sprite, which never goes into config.
	/// </summary>
	protected class FeederCardConfig : ConfigBase
	{
		public string cardName;
		public Card.ECardRarity rarity;
		public Card.ECardElement element;
		public int experienceFeedValue;
		public int feedingCost;
	}

	public string Id
	{
		get { return configId == null ? null : configId.Value; }
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	public void GetConfig( ref ConfigBase o )
	{
		// o must be null or a FeederCardConfig, since the cast below yields null for any other
		// record.
		if ( o == null )
		{
			o = new FeederCardConfig();
		}

		FeederCardConfig config = o as FeederCardConfig;
		config.cardName = cardName;
		config.rarity = rarity;
		config.element = Element;
		config.experienceFeedValue = experienceFeedValue;
		config.feedingCost = feedingCost;
	}

	public void LoadConfig( object o )
	{
		FeederCardConfig config = o as FeederCardConfig;
		cardName = config.cardName;
		rarity = config.rarity;
		Element = config.element;
		experienceFeedValue = config.experienceFeedValue;
		feedingCost = config.feedingCost;
	}

	public void ApplyConfigPatches()
	{
		if ( Singleton<ConfigPatchManager>.Instance != null )
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<FeederCardConfig>( this, false );
		}
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so each new booster
	/// gets a fresh id.
	/// </summary>
	void Reset()
	{
		ResetId();
	}

	void Awake()
	{
		ApplyConfigPatches();
	}

	/// <summary>
	/// Experience given to card; a booster of the card's own (non-neutral) element gives more.
	/// </summary>
	public int GetExperienceFeedValue( Card card )
	{
		float matchingElementMultiplier = 1.0f;
		// A Neutral booster never gets the bonus, even on a Neutral card.
		if ( Element != Card.ECardElement.Neutral && Element == card.CardElement )
		{
			matchingElementMultiplier = Singleton<CardManager>.Instance.MatchingCardElementFeederScalar;
		}
		// The cast truncates: a value of 105 with a scalar of 1.5 gives 157.5, so 157.
		return (int)( experienceFeedValue * matchingElementMultiplier );
	}

	public int GetFeedingCost()
	{
		return feedingCost;
	}

	public string FeederName
	{
		get { return cardName.Localise(); }
	}

	public Card.ECardElement FeederElement
	{
		get { return Element; }
	}

	public Card.ECardRarity FeederRarity
	{
		get { return rarity; }
	}
}
