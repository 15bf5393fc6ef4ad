/*
 * Turns damage from player-team attackers into player gold and shows it with a floater and an
 * impact effect. ModifyHealth passes in the health lost, and GetConfig puts the multiplier into a
 * private RewardConfig.
 */
using AdvancedInspector;
using UnityEngine;

[AdvancedInspector(InspectDefaultItems = true)]
public class GoldenMonster : MonoBehaviour, IConfigResource
{
	[SerializeField]
	ConfigId configId;
	
    public float DamageToGoldMultiplier = 0.1f;
	
	public void GetConfig(ref ConfigBase o)
	{
		o = new RewardConfig();
		
		RewardConfig config = o as RewardConfig;
		config.damageToGoldMultiplier = DamageToGoldMultiplier;
	}
	
	public void LoadConfig(object o)
	{	
	}
	
	/// <summary>
	/// Null until a ConfigId exists, either from serialization or from Reset when the component is
	/// reset in the editor.
	/// </summary>
	public string Id { get { return configId == null ? null : configId.Value; } }
	
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}
	
	void Reset()
	{
		ResetId();
	}
	
	public void OnDamaged(int damage, Combatant damage_dealer)
	{
		if(damage_dealer && Singleton<DungeonFlow>.Instance.PlayerTeam.IsMember(damage_dealer))
        {
            // Gold is damage times the multiplier, truncated toward zero: 25 damage at 0.1 gives 2
            // gold, and 9 damage gives 0, so nothing is added.
            int gold = (int)(damage * DamageToGoldMultiplier);
			if(gold > 0)
			{
				Singleton<Session>.Instance.Player.Gold += gold;
			}

            if(Game.Instance.GoldenMonsterImpact)
            {
                Combatant CC = this.GetComponent<Combatant>();
                if(CC && CC.Performer)
                {
                    // The floater and impact effect are created whenever an impact prefab and
                    // performer exist, even if the gold amount is 0.
                    CombatantLog.CreateFloater(Game.FloatyTextType.Gold, CC, gold.ToString());

                    Transform projectileTarget = CC.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
                    if (projectileTarget)
                    {
                        GameObject Go = GameObject.Instantiate(Game.Instance.GoldenMonsterImpact);
                        Go.transform.position = projectileTarget.position;
                    }
                }
            }
		}
	}
	
	private class RewardConfig : ConfigBase
	{
		public float damageToGoldMultiplier;
	}
}
