/*
 * Tracks a combatant's health and drives its health bar. A SensitiveInt holds current health as
 * bytes XORed with a per-instance random mask and a Session protection byte. Each read decodes,
 * checks against a plain copy, and sends "Failure" to the Session's StateMachine on a mismatch.
 * ModifyHealth applies buffs and shields, clamps through RawModifyHealth, and reports the change
 * to missions, quests, brags, golden monsters and limit-break cards. Heal, damage and shield
 * totals build up during the frame and become floaters in LateUpdate, while Update eases a display
 * value toward real health to animate the bar.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// A sensitive value class - will ensure that all values stored are heavily scrambled in memory.
/// As this class should be used in place of native types anywhere information could be potential monetary value (i.e. health), minimize the time values are decompressed.
/// It also attempts to checksum the decompressed variables - a mismatch could indicate a memory hack
/// </summary>
public abstract class SensitiveValue<T>
{
    /// <summary>
    /// Plain copy used only to check each decoded value. valueBytes holds the masked bytes,
    /// randomBytes the per-instance mask, and workingBytes a scratch buffer that is zeroed after
    /// each use.
    /// </summary>
    T value;
    byte[] workingBytes;
    byte[] valueBytes;
    byte[] randomBytes;

    protected abstract byte[] GetBytes(T value);
    protected abstract T FromBytes(byte[] bytes);
    protected abstract bool Consistent(T lhs, T rhs);

    /// <summary>
    /// Each byte is stored as randomBytes[i] XOR protection byte i XOR the plain byte. Decoding
    /// repeats the same two XORs, which cancel, so it only matches while GetProtectionByte returns
    /// the same byte for each index.
    /// </summary>
    public SensitiveValue(T t)
    {
        value = t;
        workingBytes = GetBytes(t);
        valueBytes = new byte[workingBytes.Length];
        randomBytes = new byte[workingBytes.Length];

        for (int i = 0; i < workingBytes.Length; i++)
        {                        
            randomBytes[i] = (byte)(UnityEngine.Random.value * 255.0f);
            byte r1 = (byte)(randomBytes[i] ^ Singleton<Session>.Instance.GetProtectionByte(i));
            valueBytes[i] = (byte)(r1 ^ workingBytes[i]);
            workingBytes[i] = 0; // erase the bytes again as we go
        }
    }

    /// <summary>
    /// Decodes into workingBytes, converts, zeroes the scratch bytes, and on a mismatch with the
    /// plain copy raises "Failure" on the Session state machine; the decoded value is returned
    /// either way.
    /// </summary>
    T GetValue()
    {
        for (int i = 0; i < workingBytes.Length; i++)
        {
            byte r1 = (byte)(randomBytes[i] ^ Singleton<Session>.Instance.GetProtectionByte(i));
            workingBytes[i] = (byte)(r1 ^ valueBytes[i]);
        }

        T chk = FromBytes(workingBytes);

        for (int i = 0; i < workingBytes.Length; i++)
        {
            workingBytes[i] = 0;
        }

        if (Consistent(chk, this.value) == false)
        {
            Singleton<Session>.Instance.GetComponent<StateMachine>().SendEvent("Failure");
        }

        return chk;
    }

    /// <summary>
    /// Keeps the existing random mask and takes a fresh array from GetBytes, whose length must
    /// match the mask's; that holds for a fixed-size type such as int.
    /// </summary>
    public void SetValue(T input)
    {
        this.value = input;
        workingBytes = GetBytes(this.value);
        for (int i = 0; i < workingBytes.Length; i++)
        {
            byte r1 = (byte)(randomBytes[i] ^ Singleton<Session>.Instance.GetProtectionByte(i));
            valueBytes[i] = (byte)(r1 ^ workingBytes[i]);
            workingBytes[i] = 0; // erase the bytes again as we go
        }
    }

    /// <summary>
    /// Every implicit read goes through GetValue, so each comparison or arithmetic step on a
    /// SensitiveInt decodes and checks it again.
    /// </summary>
    public static implicit  operator T(SensitiveValue<T> d)
    {
        return d.GetValue();
    }
}

/// <summary>
/// Stores an int as its four BitConverter bytes in the platform's byte order; two values are
/// consistent when they are equal.
/// </summary>
public class SensitiveInt : SensitiveValue<int>
{
    public SensitiveInt(int t) : base(t)
    {
    }

    protected override byte[]  GetBytes(int value)
    {
        return BitConverter.GetBytes(value);
    }

    protected override int FromBytes(byte[] bytes)
    {
        return BitConverter.ToInt32(bytes, 0);
    }

    protected override bool Consistent(int lhs, int rhs)
    {
        return lhs == rhs;
    }
}

public class HealthComponent : MonoBehaviour
{
    /// <summary>
    /// Made by ResetValues (from Awake or the MaxHealth setter) at MaxHealth, not in a field
    /// initializer: it draws on the engine's random generator and the Session, which a
    /// constructor may not call.
    /// </summary>
    SensitiveInt _CurrentHealth;
    int baseHealth = 0;
    /// <summary>
    /// Displayed health, eased toward the real value in Update and rounded for the bar and text.
    /// </summary>
    float _DelayedHealthValue = 0;

    Material CachedHealthMaterial;
    int maxHealthOffset = 0;
    public static float TextBounceScale = 1.2f;
    public static float HealthChangeSpeed = 2.0f;

    [HideInInspector]
    public int PreviewHealthDelta = 0;

    Combatant Combatant;
    bool flash;

    public Combatant WhoKilled { get; set; }

    /// <summary>
    /// Changing the offset clamps current health into 0..MaxHealth, but the display value catches
    /// up only through Update. With base 100, health 80 and an offset of -30, health drops to 70.
    /// </summary>
    public int MaxHealthOffset
    {
        get
        {
            return maxHealthOffset;
        }
        set
        {
            maxHealthOffset = value;

            _CurrentHealth.SetValue(Mathf.Clamp(_CurrentHealth, 0, MaxHealth));
        }
    }

    public int CurrentHealth
    {
        get
        {
            return (int)_CurrentHealth;
        }
    }

    /// <summary>
    /// baseHealth + maxHealthOffset, floored at 1 so no division by MaxHealth is by zero; base 0
    /// with offset -5 gives 1. Setting it replaces baseHealth and calls ResetValues, which refills
    /// health to the new maximum.
    /// </summary>
    public int MaxHealth
    {
        get
        {
            int max = baseHealth + maxHealthOffset;
            if (max <= 0)
            {
                max = 1;
            }
            return max;
        }
        set
        {
            baseHealth = value;
            ResetValues();
        }
    }

    /// <summary>
    /// Remaining health as a percent of starting max
    /// </summary>
    public float HealthPercent
    {
        // Divides by MaxHealth as it is now, offset included; 30 of 120 gives 0.25.
        get
        {
            return (int)_CurrentHealth / (float)MaxHealth;
        }
    }


    /// <summary>
    /// ResetValues must run here, before anything reads health, because every property goes through
    /// _CurrentHealth.
    /// </summary>
    void Awake()
    {
        ResetValues();
        this.Combatant = this.GetComponent<Combatant>();
    }
    /// <summary>
    /// Caches the health bar's original material so Update can switch between it and null while
    /// health changes.
    /// </summary>
    void Start()
    {
        CachedHealthMaterial = this.Combatant.UI.HealthBarFill.material;
    }

    /// <summary>
    /// Makes a new SensitiveInt with a fresh random mask and sets both real and displayed health to
    /// MaxHealth.
    /// </summary>
    public void ResetValues()
    {
        _CurrentHealth = new SensitiveInt(MaxHealth);
        _DelayedHealthValue = MaxHealth;
    }

    public void DebugFullyHeal()
    {
    }
    public void DebugSetAlmostDead()
    {
    }

    /// <summary>
    /// The value is stored unclamped. With immediate set the bar jumps to it; otherwise Update
    /// animates toward it.
    /// </summary>
    public void SetHealth(int health, bool immediate = true)
    {
        _CurrentHealth.SetValue(health);
        if (immediate)
        {
            _DelayedHealthValue = _CurrentHealth;
        }
    }

    /// <summary>
    /// Each frame the display value moves Time.deltaTime * HealthChangeSpeed of the way to real
    /// health; at 60 fps and speed 2, 100 heading for 40 becomes 98. While its rounded value
    /// changes, the bar material alternates each frame between the cached one and null, and the
    /// text holds at TextBounceScale.
    /// </summary>
    void Update()
    {
        int LastDelayedValue = (int)Mathf.Round(_DelayedHealthValue);
        if (_DelayedHealthValue != _CurrentHealth)
        {
            _DelayedHealthValue = Mathf.Lerp(_DelayedHealthValue, _CurrentHealth, Time.deltaTime * HealthChangeSpeed);
        }

        bool Changing = LastDelayedValue != (int)Mathf.Round(_DelayedHealthValue);


        if (this.Combatant && this.Combatant.UI)
        {
            if (Changing)
            {
                flash = !flash;
                if (flash)
                {
                    this.Combatant.UI.HealthBarFill.material = CachedHealthMaterial;
                }
                else
                {
                    this.Combatant.UI.HealthBarFill.material = null;
                }
            }
            else
            {
                this.Combatant.UI.HealthBarFill.material = null;
            }

            int healthDisplay = (int)Mathf.Round(_DelayedHealthValue);
            this.Combatant.UI.HealthBarText.text = healthDisplay.ToString();

            // The fill uses the rounded display value, not real health, and the preview fill is
            // always set transparent here.
            float healthFill = (float)healthDisplay / (float)MaxHealth;
            this.Combatant.UI.HealthBarPreviewFill.color = Color.clear;
            this.Combatant.UI.HealthBarFill.fillAmount = healthFill;
            if (Changing)
            {
                this.Combatant.UI.HealthBarText.transform.localScale = new Vector3(TextBounceScale, TextBounceScale, TextBounceScale);
            }
            else
            {
                this.Combatant.UI.HealthBarText.transform.localScale = Vector3.Lerp(this.Combatant.UI.HealthBarText.transform.localScale, Vector3.one, Time.deltaTime * 30f);
            }
        }
    }

    void LateUpdate()
    {
        DisplayHealthChange();
    }

    /// <summary>
    /// Emits at most one heal, one damage and one shield floater per frame, carrying the totals
    /// built up since the last call, then zeroes them; heal and damage can both show in one frame.
    /// </summary>
    public void DisplayHealthChange()
	{
        if(HealChangeThisFrame > 0)
        {
            CombatantLog.CreateFloater(Game.FloatyTextType.Heal, this.Combatant, HealChangeThisFrame.ToString());
        }
        if(DamageChangeThisFrame > 0)
        {
            CombatantLog.CreateFloater(Game.FloatyTextType.Damage, this.Combatant, DamageChangeThisFrame.ToString());
        }

        HealChangeThisFrame = 0;
        DamageChangeThisFrame = 0;

        if(ShieldChangeThisFrame > 0)
        {
            CombatantLog.CreateFloater(Game.FloatyTextType.ShieldDamage, this.Combatant, ShieldChangeThisFrame.ToString());
        }
        ShieldChangeThisFrame = 0;
    }

    int HealChangeThisFrame = 0;
    int DamageChangeThisFrame = 0;
    int ShieldChangeThisFrame = 0;

    /// <summary>
    /// Clamps to 0..MaxHealth without buffs, shields or reporting, and plays the death animation
    /// when the result is 0 and a performer exists.
    /// </summary>
    public void RawModifyHealth(int delta)
    {
        _CurrentHealth.SetValue(Mathf.Clamp(_CurrentHealth + delta, 0, MaxHealth));
        if (_CurrentHealth <= 0)
        {
            if (this.Combatant != null && this.Combatant.Performer != null)
            {
                // DIE!
                this.Combatant.Performer.PlayDeathAnimation();
            }
        }
    }

    /// <summary>
    /// A negative delta is damage and a positive one healing. It returns the real change in health,
    /// which after clamping and shields can be smaller than asked; when the action debugger keeps
    /// the target alive it returns the buffed delta with health untouched. Healing a dead combatant
    /// returns 0.
    /// </summary>
    public int ModifyHealth(int delta, List<string> modifier_types, Combatant damage_dealer, bool ignore_shields, HealthModifier source_effect = null)
    {
	    int prev_health = _CurrentHealth;
	
        // reject healing on a dead combatant
	    if (delta > 0 && !IsAlive())
	       return 0; 
        
        if (delta < 0 && this.Combatant)
        {
            // Buffs may change the damage amount before any shield sees it.
            delta = this.Combatant.GetDamageWithBuffs(delta, modifier_types, source_effect);
        }

        if (delta < 0)
        {
            if (ActionDebugger.IsActive() && ActionDebugger.Instance.ShouldKeepAlive(this.Combatant))
            {
				DamageChangeThisFrame += -delta;
                return delta;
            }

            BroadcastMessage("OnDamaged", SendMessageOptions.DontRequireReceiver);
     
            // if we have the pierce modifier then soak through shields
            if (modifier_types.Contains("PIERCE"))
            {
                ignore_shields = true;
            }

            if (!ignore_shields)
            {
                // Each active shield in turn changes delta by reference and returns the amount it
                // took, and the loop stops once delta is no longer negative; -50 against a shield
                // that takes 30 leaves -20 for health.
                foreach(Shield s in this.Combatant.GetActiveEffectsOfType<Shield>(false))
                {
                    int delta_absorbed = s.Absorb(ref delta, modifier_types);
                    
					ShieldChangeThisFrame += delta_absorbed;

                    // inform limit break cards that we did/took damage
                    if (this.Combatant.LimitBreakCard && delta_absorbed > 0)
                    {
                        DamageCharge dmg_charge = this.Combatant.LimitBreakCard.GetComponent<DamageCharge>();
                        if (dmg_charge)
                        {
                            dmg_charge.OnShieldDamageTaken(delta_absorbed);
                        }
                    }

                    if (damage_dealer && damage_dealer.LimitBreakCard && delta_absorbed > 0)
                    {
                        DamageCharge dmg_charge = damage_dealer.LimitBreakCard.GetComponent<DamageCharge>();
                        if (dmg_charge)
                        {
                            dmg_charge.OnShieldDamageDealt(delta_absorbed);
                        }
                    }

                    if (delta >= 0)
                        break;
                }
            }

		    // The damage floater counts damage left after shields but before clamping, so overkill
		    // is included.
		    DamageChangeThisFrame += -delta;
        }
        

        RawModifyHealth(delta);

		// Kill bookkeeping runs only when a player-team attacker takes health from positive to
		// zero. Modifier strings are matched against upper-cased ECardEffect names, so "FIRE"
		// matches a member whose name upper-cases to FIRE.
		if (prev_health > 0 && _CurrentHealth <= 0 && Singleton<DungeonFlow>.Instance.PlayerTeam.IsMember(damage_dealer))
		{
			IEnumerable<Card.ECardEffect> types = Enum.GetValues(typeof(Card.ECardEffect)).Cast<Card.ECardEffect>();
			IEnumerable<string> names = types.Select(x => x.ToString().ToUpperInvariant());
			IEnumerable<string> matchedNames = names.Intersect(modifier_types);
			if(matchedNames != null)
			{
				List<Card.ECardEffect> matchedEffects = new List<Card.ECardEffect>();
				foreach(Card.ECardEffect effect in types)
				{
					if(matchedNames.Contains(effect.ToString().ToUpperInvariant()))
						matchedEffects.Add(effect);
				}
			
				Singleton<BragManager>.Instance.OnArchetypeKilledByEffect(this.Combatant, matchedEffects);
			}
			Singleton<MissionManager>.Instance.OnKill(damage_dealer, this.Combatant);
			Singleton<QuestManager>.Instance.OnKill(damage_dealer, this.Combatant);
		}

		// Measured from real health before and after, so clamping shows here: 10 health taking 25
		// damage gives -10.
		int HealthChange = _CurrentHealth - prev_health;
		if(HealthChange > 0)
		{
			HealChangeThisFrame += HealthChange;
		}

		// For a player-team source, missions and quests hear of damage when the change is
		// negative; a zero or positive change is reported as a heal.
		if(Singleton<DungeonFlow>.Instance.PlayerTeam.IsMember(damage_dealer))
		{
			if(HealthChange < 0)
			{
				Singleton<MissionManager>.Instance.OnDealDamage(damage_dealer, -HealthChange, this.Combatant);
				Singleton<QuestManager>.Instance.OnDealDamage(damage_dealer, -HealthChange, this.Combatant);
			}
			else
			{
				Singleton<MissionManager>.Instance.OnHeal(damage_dealer, HealthChange, this.Combatant);
				Singleton<QuestManager>.Instance.OnHeal(damage_dealer, HealthChange, this.Combatant);
			}
		}
        
        // GoldenMonster receives the health actually lost; for a heal this is negative and yields
        // no gold.
        GoldenMonster gm = GetComponent<GoldenMonster>();
        if(gm)
        {
            gm.OnDamaged(-HealthChange, damage_dealer);
        }

		// Limit-break cards hear of health damage here, apart from the shield damage reported
		// inside the shield loop.
		if(this.Combatant.LimitBreakCard && HealthChange < 0)
		{
			DamageCharge dmg_charge = this.Combatant.LimitBreakCard.GetComponent<DamageCharge>();
			if(dmg_charge) 
			{
                dmg_charge.OnDamageTaken(-HealthChange);
			}
		}

		if(damage_dealer && damage_dealer.LimitBreakCard && HealthChange < 0)
		{
			DamageCharge dmg_charge = damage_dealer.LimitBreakCard.GetComponent<DamageCharge>();
			if(dmg_charge) 
			{
                dmg_charge.OnDamageDealt(-HealthChange);
			}
		}

        // WhoKilled is set only on the killing blow, when health goes from positive to zero.
        if(prev_health > 0 && !IsAlive())
        {
            WhoKilled = damage_dealer;
        }
		return HealthChange;
    }
    
	public bool IsAlive()
	{
		return _CurrentHealth > 0;
	}
	
    public bool Resurrecting
    {
        get; set;
    }

    /// <summary>
    /// Resurrecting is set from outside this class and keeps a combatant at zero health counted
    /// here; CombatantUI reads it to show the resurrect text.
    /// </summary>
    public bool IsAliveOrResurrecting()
    {
        return _CurrentHealth > 0 || Resurrecting;
    }
}
