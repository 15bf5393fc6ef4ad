using UnityEngine;

/// <summary>
/// The burst of coins shown over a combatant that wins gold (Globals.coinSprayPrefab). It follows its target and
/// throws one coin per gold piece, up to maxCoins, then removes itself.
/// </summary>
public class CoinSpray : MonoBehaviour
{
	public ParticleSystem coins;
	public int maxCoins = 20;
	public float lifetime = 2f;

	private Transform target;

	public void Spray(Transform follow_target, int amount)
	{
		target = follow_target;
		transform.position = target.position;

		if (coins)
		{
			coins.Emit(Mathf.Clamp(amount, 1, maxCoins));
		}

		Destroy(gameObject, lifetime);
	}

	void LateUpdate()
	{
		if (target)
		{
			transform.position = target.position;
		}
	}
}
