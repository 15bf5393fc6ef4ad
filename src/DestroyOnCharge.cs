using UnityEngine;

[AddComponentMenu("Card/Destroy On Charge")]
public class DestroyOnCharge : MonoBehaviour
{
	public void OnFullyCharged(Charge charge)
	{
		// sanity check to make sure the charge and us are on the same card
		if (charge.transform.parent == transform.parent)
		{
			CardEffectBase cardEffect = GetComponent<CardEffectBase>();
			if (cardEffect)
			{
                // The effect is told it has finished before the object is destroyed, so its
                // cleanup still runs.
                cardEffect.OnFinished();
			}
			Destroy(gameObject);
		}
	}
}
