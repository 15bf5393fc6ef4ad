/*
 * A charge fed by damage events. Each of the four handlers scales the damage by its own multiplier
 * and passes the result to AddCharge. Charge is added only once Start has cached the owning Card,
 * that card has an owner, and the owner has no active limit break. The four multipliers go to and
 * from the config alongside the base charge fields.
 */
using UnityEngine;

public class DamageCharge : Charge
{
	Card Owner;
	/// <summary>
	/// Each multiplier defaults to 1, so raw damage becomes charge unchanged.
	/// </summary>
	public float DamageTakenMultiplier = 1.0f;
	public float DamageDealtMultiplier = 1.0f;
	public float ShieldDamageTakenMultiplier = 1.0f;
	public float ShieldDamageDealtMultiplier = 1.0f;

	public DamageCharge() : base()
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new DamageChargeConfig();
		}
		base.GetConfig(ref o);
		DamageChargeConfig config = o as DamageChargeConfig;
		config.damageDealtMultiplier = DamageDealtMultiplier;
		config.damageTakenMultiplier = DamageTakenMultiplier;
		config.shieldDamageTakenMultiplier = ShieldDamageTakenMultiplier;
		config.shieldDamageDealtMultiplier = ShieldDamageDealtMultiplier;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		DamageChargeConfig data = o as DamageChargeConfig;

		DamageDealtMultiplier = data.damageDealtMultiplier;
		DamageTakenMultiplier = data.damageTakenMultiplier;
		ShieldDamageTakenMultiplier = data.shieldDamageTakenMultiplier;
		ShieldDamageDealtMultiplier = data.shieldDamageDealtMultiplier;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DamageChargeConfig>(this, false);
		}
	}

	void Start()
	{
		// Until this runs, Owner is null and every damage handler does nothing.
		Owner = GetComponent<Card>();
	}
	
	public void OnDamageTaken(float damage)
	{
		// Example: damage 20 with DamageTakenMultiplier 0.5 adds 10, before turn-speed scaling and
		// clamping.
		if (Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
		{
			AddCharge(damage * DamageTakenMultiplier);
		}
	}
	
	public void OnDamageDealt(float damage)
	{
		if (Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
		{
			AddCharge(damage * DamageDealtMultiplier);
		}
	}
	
	public void OnShieldDamageTaken(float damage)
	{
		if (Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
		{
			AddCharge(damage * ShieldDamageTakenMultiplier);
		}
	}
	
	public void OnShieldDamageDealt(float damage)
	{
		if (Owner && Owner.Owner && Owner.Owner.GetActiveLimitBreak() == null)
		{
			AddCharge(damage * ShieldDamageDealtMultiplier);
		}
	}

	public override string GetDurationTag ()
	{
		return string.Empty;
	}

	class DamageChargeConfig : Charge.ChargeConfig
	{
		public float damageTakenMultiplier;
		public float damageDealtMultiplier;
		public float shieldDamageTakenMultiplier;
		public float shieldDamageDealtMultiplier;
	}
}
