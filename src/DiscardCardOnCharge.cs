/*
 * A card effect that discards its card when a charge reports full. Because Charge delivers
 * OnFullyCharged with SendMessage, only a charge on this same GameObject can trigger it. Config
 * handling adds nothing beyond the base effect fields.
 */
using UnityEngine;

[AddComponentMenu("Card/Discard Card On Charge")]
public class DiscardCardOnCharge : CardEffectBase
{
	public void OnFullyCharged(Charge charge)
	{
		// sanity check to make sure the charge and us are on the same card
		if (charge.transform.parent == transform.parent)
		{
            APPDebug.Log("DiscardCardOnCharge " + charge + " " + this);

			GetComponentInParent<Combatant>().DiscardCard(GetComponentInParent<Card>());
		}
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new DiscardCardOnChargeConfig();
		}
		base.GetConfig(ref o);
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DiscardCardOnChargeConfig>(this, false);
		}
	}

	protected class DiscardCardOnChargeConfig : CardEffectBase.CardEffectBaseConfig
	{
	}
}
