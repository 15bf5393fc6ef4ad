/*
 * Each frame, copies the session player's gold and gem counts into two text labels, leaving them
 * unchanged while no player exists.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Serialization;

public class CurrenciesUI : MonoBehaviour
{
	public TextMeshProUGUI gold;

	[FormerlySerializedAs("keys")]
	public TextMeshProUGUI gems;

	void Start()
	{

	}

	void Update()
	{
		if(Singleton<Session>.Instance.Player)
		{
			this.gold.text = Singleton<Session>.Instance.Player.Gold.ToString();
			this.gems.text = Singleton<Session>.Instance.Player.Gems.ToString();
		}
	}
}
