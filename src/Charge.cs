/*
 * Base component for card charges. A Counter holds the raw progress, and subclasses feed it
 * through AddCharge, which skips disabled cards, scales by turn-speed modifiers and notifies
 * registered IChargeNotify listeners. The value is re-checked at Awake, in LateUpdate and in
 * UpdateValueFromCounter, and each check sends OnFullyCharged to the GameObject once the
 * normalized value reaches 1. GetConfig and LoadConfig copy start, end and level-up data to and
 * from a ChargeConfig, which subclasses extend. Level-up helpers rescale EndValue and build the
 * duration text.
 */
using UnityEngine;
using System.Collections.Generic;

using AdvancedInspector;
using System;

public abstract class Charge : MonoBehaviour, ICardLevelUp, IConfigResource
{
	public Counter ChargeCounter = new Counter();

	/// <summary>
	/// The normalized value as of the last check. LateUpdate compares against it, so the
	/// full-charge message fires only when the value has changed.
	/// </summary>
	private float _CurrentValue;
	protected Card _Card;
	public LevelUpData levelUpData;

	[SerializeField]
	private ConfigId configId;

	/// <summary>
	/// Created on first registration, so a charge with no listeners never allocates the list.
	/// </summary>
	private List<IChargeNotify> NotifyCallbacks;

	public abstract void ApplyConfigPatches();
	public abstract string GetDurationTag();

	[Inspect]
	public float StartValue { get { return ChargeCounter.StartValue; } set { ChargeCounter.StartValue = value; } }
	[Inspect]
	public float EndValue { get { return ChargeCounter.EndValue; } set { ChargeCounter.EndValue = value; } }
	/// <summary>
	/// Captured in Awake after config patches, so Extend grows from the patched end value rather
	/// than from later extended ones.
	/// </summary>
	public float BaseEndValue { get; set; }

	public virtual void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ChargeConfig();
		}

		ChargeConfig config = (o as ChargeConfig);

		config.startValue = StartValue;
		config.endValue = EndValue;
		config.levelUpData = levelUpData;
	}

	public virtual void LoadConfig(object o)
	{
		ChargeConfig data = (o as ChargeConfig);
		
		StartValue = data.startValue;
		EndValue = data.endValue;
		levelUpData = data.levelUpData;
	}

	/// <summary>
	/// Null until ResetId has assigned a ConfigId.
	/// </summary>
	public string Id { get { return configId == null ? null : configId.Value; } }

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	// make sure to assign an ID when first added
	void Reset()
	{
		ResetId();
	}

	// sanity
	void OnValidate()
	{
		if (levelUpData == null)
		{
			levelUpData = new LevelUpData();
		}
	}

	protected class ChargeConfig : ConfigBase
	{
		public float startValue;
		public float endValue;
		public LevelUpData levelUpData;
	}

	public float Value
	{
		get { return ChargeCounter.NormalizedValue; }
		set { ChargeCounter.NormalizedValue = value; }
	}

	public void AddItemToNotify(IChargeNotify notify)
	{
		if(NotifyCallbacks == null)
		{
			NotifyCallbacks = new List<IChargeNotify>( );
		}
		NotifyCallbacks.Add(notify);
	}

	public void AddCharge(float d)
	{
		// A disabled card gains no charge, and its listeners get no notification.
		if (_Card && _Card.IsDisabled())
		{
			return;
		}

		EffectTarget effectTarget = GetComponent<EffectTarget>();
        if (effectTarget)
        {
            List<TurnSpeedModifier> modifiers = effectTarget.GetActiveEffectsOfType<TurnSpeedModifier>(true);

            List<TurnSpeedModifier> applicableModifiers = new List<TurnSpeedModifier>();
            for (int i = 0; i < modifiers.Count; ++i)
            {
                TurnSpeedModifier modifier = modifiers[i];
                if (modifier != null)
                {
                    // Modifiers that use notches are left out here and do not scale continuous
                    // charge.
                    if (!modifier.UseNotches)
                    {
                        applicableModifiers.Add(modifier);
                    }
                }
            }

            // Example: d 1 with a combined factor of 0.5 adds only 0.5 before clamping.
            d *= TurnSpeedModifier.GetCombinedFactor(applicableModifiers);
        }

		ChargeCounter.Count(d);
		// Listeners are called even when the counter was already full and the clamp absorbed the
		// amount.
		SendNotificationToCallbacks(true);
	}

	protected virtual void SendNotificationToCallbacks(bool effective)
	{
		if(NotifyCallbacks != null)
		{
			for(int i = 0; i < NotifyCallbacks.Count; ++i)
			{
				NotifyCallbacks[i].OnChargeAdded(this, effective);
			}
		}
	}

	void Awake()
	{
		ApplyConfigPatches();
		// Order matters: patches must run first so StartValue and EndValue are final before the
		// counter is seeded and BaseEndValue is captured.
		ChargeCounter.CurrentValue = ChargeCounter.StartValue;
		_CurrentValue = ChargeCounter.NormalizedValue;
		BaseEndValue = EndValue;
		_Card = GetComponent<Card>();
		// A charge configured to start full announces itself immediately.
		if (Value >= 1.0f)
			SendMessage("OnFullyCharged", this, SendMessageOptions.DontRequireReceiver);
	}

	public void UpdateValueFromCounter()
	{
		// Refreshing the cached value here means the following LateUpdate sees no change and does
		// not send the message a second time.
		_CurrentValue = ChargeCounter.NormalizedValue;

		if (Value >= 1.0f)
			SendMessage("OnFullyCharged", this, SendMessageOptions.DontRequireReceiver);
	}

	protected virtual void LateUpdate()
	{
		if (_CurrentValue != Value)
		{
			if (Value >= 1.0f)
				SendMessage("OnFullyCharged", this, SendMessageOptions.DontRequireReceiver);

			_CurrentValue = Value;
		}
	}

	public override string ToString ()
	{
		// Example: Value 0.5 and EndValue 3 give "1.5/3.0".
		return (Value * EndValue).ToString("F1") + "/" + EndValue.ToString("F1");
	}

	public void ComputeLevelValues(int level)
	{
		float endValue = EndValue;
		endValue = levelUpData.ComputeLevelValue(level, endValue);
		EndValue = endValue;
	}

	public string GetLevelValueDescription(int level)
	{
		return levelUpData.ComputeLevelValue(level, EndValue).ToString();
	}

	public LevelUpData GetData()
	{
		return this.levelUpData;
	}

	public KeyValuePair<string, string> GetLevelUpDescription(int prev_level, int new_level)
	{
		ICardLevelUp level_up = this as ICardLevelUp;
		if (level_up != null)
		{
			string durationTag = GetDurationTag();
			// Subclasses returning an empty tag get the empty pair at the end.
			if (durationTag != string.Empty)
			{
				// A negative previous level shows only the new value. When the two formatted
				// values differ, the text joins the previous and new values with an arrow.
				// Otherwise only the previous value is shown.
				if (prev_level >= 0)
				{
					string prevValue = string.Format(durationTag.Localise(), level_up.GetLevelValueDescription(prev_level));
					string newValue = string.Format(durationTag.Localise(), level_up.GetLevelValueDescription(new_level));
					if (prevValue != newValue)
					{
						return new KeyValuePair<string, string>("DURATION".Localise(), string.Format(durationTag.Localise(), string.Format("{0} -> {1}", level_up.GetLevelValueDescription(prev_level), newValue)));
					}
					else
					{
						return new KeyValuePair<string, string>("DURATION".Localise(), string.Format(durationTag.Localise(), level_up.GetLevelValueDescription(prev_level)));
					}
				}
				else
				{
					return new KeyValuePair<string, string>("DURATION".Localise(), string.Format(durationTag.Localise(), level_up.GetLevelValueDescription(new_level)));
				}
			}
		}
		return new KeyValuePair<string, string>(string.Empty, string.Empty);
	}

    /// <summary>
    /// increases the end value by this modifier * BaseEndValue
    /// </summary>
    /// <param name="f"></param>
    public void Extend(float f)
    {
        // Example: BaseEndValue 4 and f 0.5 raise EndValue by 2. CurrentValue is unchanged, so the
        // normalized Value drops.
        this.EndValue += this.BaseEndValue * f;
    }
}
