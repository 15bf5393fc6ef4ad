/*
 * A charge that fills with elapsed time. Each LateUpdate adds Time.deltaTime, unless the game
 * phase, the turn setting or the combatant's state stops it. The base LateUpdate then sends the
 * full-charge message. ChargeTurn chooses whose turn counts and is saved in the config.
 */
using UnityEngine;

[AddComponentMenu("Card/TimeCharge")]
public class TimeCharge : Charge
{
	public EChargeTurn ChargeTurn;
    public enum EChargeTurn
    {
        Both,
        Mine,
        Theirs
    }

	SynchronizedGame SynchronizedGameParent;
	Combatant CombatantParent;
	private Targeting Targeting;

	public TimeCharge() : base()
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TimeChargeConfig();
		}
		base.GetConfig(ref o);
		TimeChargeConfig config = o as TimeChargeConfig;
		config.chargeTurn = this.ChargeTurn;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		TimeChargeConfig data = o as TimeChargeConfig;
		ChargeTurn = data.chargeTurn;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<TimeChargeConfig>(this, false);
		}
	}

	void Start()
	{
		Targeting = GetComponent<Targeting>();
	}

	protected override void LateUpdate()
	{
		bool doTick = true;

		// Parents are looked up again each frame while both are missing, so a charge attached
		// before it is parented still finds them later.
		if (!SynchronizedGameParent && !CombatantParent)
		{
			SynchronizedGameParent = GetComponentInParent<SynchronizedGame>();
			CombatantParent = GetComponentInParent<Combatant>();
		}

		if (SynchronizedGameParent)
		{
			doTick = SynchronizedGameParent.IsInCardChargingPhase();
		}

		// When ChargeTurn is not Both, this check replaces the charging-phase result instead of
		// combining with it.
		if (Game.Instance.GameManager && ChargeTurn != EChargeTurn.Both && CombatantParent)
		{
			if ((Game.Instance.GameManager.IsFactionReadyToPlayCard(CombatantParent.Faction) &&                 // Is my turn and...
				 (ChargeTurn == EChargeTurn.Mine)) ||												// ...This charge belongs to me
				(!Game.Instance.GameManager.IsFactionReadyToPlayCard(CombatantParent.Faction) &&                // OR: Is their turn and...
				(ChargeTurn == EChargeTurn.Theirs)))												// ...This charge belongs to them
			{
				doTick = true;
			}
			else
			{
				doTick = false;
			}
		}

		if(doTick)
		{
			float addValue = 1.0f;
			if (CombatantParent != null && Targeting != null)
			{
                // With a Targeting component, charge stops while a player-controlled combatant's
                // faction is not ready to play a card.
                if (Game.Instance.GameManager && !Game.Instance.GameManager.IsFactionReadyToPlayCard(CombatantParent.Faction) &&
                    Singleton<DungeonFlow>.Instance.PlayerTeam.IsPlayerControlled(CombatantParent))
				{
					addValue = 0f;
				}
			}
			else if (CombatantParent != null && !Game.Instance.CanCombatantCharge(CombatantParent))
			{
				addValue = 0f;
			}
            
			// Example: EndValue 5 at 60 frames per second adds about 0.0167 per frame and fills in
			// 5 seconds.
			AddCharge(Time.deltaTime * addValue);
		}

		base.LateUpdate();
	}

	public override string GetDurationTag()
	{
		return "SECONDS_DURATION";
	}

	class TimeChargeConfig : Charge.ChargeConfig
	{
		public EChargeTurn chargeTurn;
	}
}
