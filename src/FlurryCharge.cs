using UnityEngine;

[AddComponentMenu("Card/FlurryCharge")]
public class FlurryCharge : Charge
{
	private bool Finished;
	/// <summary>
	/// This is a percentage from 0 to 100 and is multiplied by the owner's accuracy before being
	/// compared to a roll.
	/// </summary>
	public float chanceToHit; // this is a guarenteed hit when set to 100, assuming the card has the accuracy/agility modifiers implemented
	private bool[] Hits;	// this is tracked internally - if you use set block chance or other similar effects, it will effect how many you get

	public FlurryCharge() : base()
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new FlurryChargeConfig();
		}
		base.GetConfig(ref o);
		FlurryChargeConfig config = o as FlurryChargeConfig;
		config.chanceToHit = chanceToHit;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		FlurryChargeConfig data = o as FlurryChargeConfig;
		chanceToHit = data.chanceToHit;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<FlurryChargeConfig>(this, false);
		}
	}

	public void OnActionComplete(Combatant action_performer)
	{
		// This is set for any performer, not only the owner, so later notifications report the
		// charge as not effective.
		Finished = true;
		if (_Card != null && action_performer != null && action_performer == _Card.Owner)
		{
			// An early stop fills the meter to EndValue, which triggers OnFullyCharged, and then
			// ends the damage effects on this object.
			if( ChargeCounter.EndValue > ChargeCounter.CurrentValue  ) // we have stopped before completing our full count, so add the rest of our charges
			{
				AddCharge( ChargeCounter.EndValue - ChargeCounter.CurrentValue );
				DealDamageBase[] dd = GetComponents<DealDamageBase>( );
				for(int i = 0; i < dd.Length; ++i)
				{
					dd[i].Terminate(EStatusEffectDestroyMode.Terminate, string.Empty, null);
				}
			}
		}
	}

	public void CalculateHits(CardEffectBase effect, GameObject target )
	{
		// we have to convert our chanceToHit and assign to the bool array so that we can calculate how many uses the card gets
		int totalAmount = (int)Mathf.Round( ChargeCounter.EndValue );
		Hits = new bool[ totalAmount ];
		// accuracy/agility if we got them
		float accuracy = 1.0f;
		if(effect && effect.Owner)
		{
			accuracy = effect.Owner.GetAccuracy();
		}
		float agility = 0.0f;
		if(target)
		{
			Combatant ct = target.GetComponent<Combatant>();
			if(ct)
			{
				agility = ct.GetAgility();
			}
		}

		int numHits = 0;
		for(int i = 0; i < totalAmount; ++i)
		{
			Hits[i] = UnityEngine.Random.value*100 <= chanceToHit*accuracy; // numbers are 1-100
			// Agility is compared against a 0..1 roll, so 0.25 cancels roughly a quarter of the
			// hits regardless of accuracy.
			if(agility > UnityEngine.Random.value)
			{
				Hits[i] = false; // nope-nope-nope
			}
			if(Hits[i])
			{
				numHits++;
			}
		}
		// the average total % of how likely this card will hit, used for when flurry is combined with something else which uses it
		float hitChance = (float)numHits/(float)totalAmount;

		DealDamage dam = effect as DealDamage;
		if(dam)
		{
			dam.NotifyOfDamageChange(hitChance);
		}
	}

	public void OnFlurry()
	{
		AddCharge(1.0f);
	}

	public bool IsHit(int hit_i)
	{
		if(hit_i >= 0 && hit_i < Hits.Length)
		{
			return Hits[hit_i];
		}
		return false;
	}

	protected override void SendNotificationToCallbacks(bool effective)
	{
        // The counter is 1-based after each added unit, so charge n checks Hits[n-1].
        bool is_hit = IsHit((int)Mathf.Round(ChargeCounter.CurrentValue)-1);
        base.SendNotificationToCallbacks(!Finished && is_hit);
    }

	public override string GetDurationTag ()
	{
		return "FLURRY_DURATION";
	}

	class FlurryChargeConfig : Charge.ChargeConfig
	{
		public float chanceToHit;
	}
}
