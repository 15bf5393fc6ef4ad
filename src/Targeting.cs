/*
 * Base for all targeting. It holds the mode, faction, cap, tag filter and caster shared by
 * subclasses, works out candidate combatants, and saves and loads these settings through a config,
 * with patches applied in Awake. Subclasses implement GetTargets, usually starting from
 * GetCombatantTargets and filtering with CategoryMatch, and may cache into CachedTargetList until
 * ClearCachedTargets. Caster must be set before targets are resolved, since GetCombatantTargets
 * reads it throughout. LateUpdate removes the component's GameObject after one active frame unless
 * a keep-alive component or a permanent effect is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public abstract class Targeting : MonoBehaviour, IConfigResource
{
    public enum ETargetMode
    {
        Self,
        Single,
        Multi,
        Splash,
        Random
    }

    public ETargetMode TargetMode;

    /// <summary>
    /// Inspect conditions name methods below, so SyncWith is shown only for random targeting and
    /// MaxTargets only when not synchronised.
    /// </summary>
    [Inspect("IsRandom")]
    public CombatantTargeting SyncWith;

    [Inspect("NotSelfTargetMode")]
    [FormerlySerializedAs("TargetType")]
    public ETargetFaction TargetFaction;

    [Inspect("ShowExcludeSelf")]
    public bool ExcludeSelf;

    [Inspect("NotSynchronised")]
    public int MaxTargets = -1;

    [HideInInspector]
    public Combatant Caster;
    public List<string> Tags;

    protected List<GameObject> CachedTargetList;

    [SerializeField]
    private ConfigId configId;

    /// <summary>
    /// Single-target enemy effects also become random while the caster has an active Bamboozle
    /// effect.
    /// </summary>
    public bool IsRandom() {
        if (TargetMode == ETargetMode.Random) {
            return true;
        }
        if (TargetMode == ETargetMode.Single && TargetFaction == ETargetFaction.Enemy) {
            if (Caster != null) {
                List<Bamboozle> active = Caster.GetActiveEffectsOfType<Bamboozle>(false);
                if (active.Count > 0) {
                    return true;
                }
            }
        }
        return false;
    }

    private bool NotSynchronised() {
        return !IsRandom() || SyncWith == null;
    }

    /// <summary>
    /// Null until a subclass fills the cache, and again after ClearCachedTargets.
    /// </summary>
    public List<GameObject> GetCachedTargets() {
        return CachedTargetList;
    }

    public abstract List<GameObject> GetTargets();

    public virtual void GetConfig(ref ConfigBase o) {
        if (o == null) {
            o = new TargetingConfig();
        }

        // Subclasses pass their derived config in, so this fills its shared fields. Tags is
        // copied, and a null list becomes an empty one. SyncWith and Caster are not saved.
        TargetingConfig c = o as TargetingConfig;

        c.targetFaction = TargetFaction;
        c.targetMode = TargetMode;
        c.tags = this.Tags == null ? new List<string>() : new List<string>(Tags);
        c.maxTargets = MaxTargets;
        c.excludeSelf = ExcludeSelf;
    }

    public virtual void LoadConfig(object o) {
        TargetingConfig c = o as TargetingConfig;

        TargetFaction = c.targetFaction;
        TargetMode = c.targetMode;
        // Copies the list, so later edits to Tags do not change the loaded config.
        Tags = new List<string>(c.tags);
        MaxTargets = c.maxTargets;
        ExcludeSelf = c.excludeSelf;
    }

    protected class TargetingConfig : ConfigBase
    {
        public ETargetFaction targetFaction;
        public ETargetMode targetMode;
        public List<string> tags;
        public int maxTargets;
        public bool excludeSelf;
    }

    public string Id {
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    public abstract void ApplyConfigPatches();

    protected virtual void Reset()
    {
        ResetId();
        // Setup empty list by default
        this.Tags = new List<string>();
    }

    public bool IsSameType(Targeting rhs) {
        // Ignores Tags and ExcludeSelf, so two components with different filters can still count
        // as the same type.
        return TargetMode == rhs.TargetMode &&
               TargetFaction == rhs.TargetFaction &&
               MaxTargets == rhs.MaxTargets &&
               GetType () == rhs.GetType ();
    }

    public virtual void OnValidate() {}

    void Awake()
    {
        ApplyConfigPatches();
        // After patches, Tags is made non-null because the tag checks read Tags.Count directly.
        if (Tags == null) {
            Tags = new List<string>();
        }
    }

    public bool NotSelfTargetMode ()
    {
        return TargetMode != ETargetMode.Self;
    }

    public bool ShowExcludeSelf ()
    {
        // ExcludeSelf is shown only for random ally targeting, though GetCombatantTargets applies
        // it to every ally mode.
        return TargetFaction == ETargetFaction.Ally && TargetMode == ETargetMode.Random;
    }

    protected bool CategoryMatch(GameObject g)
    {
        // if there's no categories, it means it
        // will hit everything
        if (Tags.Count == 0)
        {
            return true;
        }

        Tags tags = g.GetComponent<Tags>();
        if (tags != null)
        {
            // Any one shared name is enough: Tags {Fire, Ice} matches a target tagged {Ice}.
            if (Tags.Intersect(tags.Names).Count() > 0)
            {
                return true;
            }
        }
        return false;
    }

    void LateUpdate()
    {
        // Effects kept alive by a charge, a watched object, a shield or the permanent flag are
        // skipped; any other effect is finished and destroyed at the end of its first active
        // frame.
        if (GetComponent<DestroyOnCharge>() != null)
            return;
        if (GetComponent<DestroyOnGODestroyed>() != null)
            return;
        if (GetComponent<Shield>() != null)
            return;

        if (GetComponent<CardEffectBase>() != null)
        {
            if (GetComponent<CardEffectBase>().permanent == true)
                return;
        }
        CardEffectBase cardEffectBase = GetComponent<CardEffectBase>();
        if (cardEffectBase)
        {
            cardEffectBase.OnFinished();
        }

        Destroy(gameObject);
    }
    public bool IsValidTarget(Combatant caster, Combatant c)
    {
        if (TargetMode == ETargetMode.Self)
        {
            // Self mode accepts only the caster, whatever the faction setting.
            return c == caster;
        }
        // Same faction passes only for Ally; a different faction passes only for Enemy, and only
        // when the game allows that enemy to be targeted.
        if (caster.Faction == c.Faction)
        {
            if (TargetFaction == ETargetFaction.Ally)
            {
                return true;
            }
        }
        else if (TargetFaction == ETargetFaction.Enemy)
        {
            return Game.Instance.CanEnemyBeTargeted (caster, c);
        }
        return false;
    }
    public List<Combatant> GetPotentialCombatantTargets(Combatant caster)
    {
        if (TargetMode == ETargetMode.Self)
        {
            // With a null caster in Self mode the method falls through to an empty list; other
            // modes read caster.Faction and so need a caster.
            if (caster)
                return new List<Combatant>() { caster };
        }
        else
        {
            List<Combatant> combatants = new List<Combatant>();
            if (TargetFaction == ETargetFaction.Ally)
            {
                combatants.AddRange(Game.Instance.GetAllies(caster.Faction));
            }
            else
            {
                combatants.AddRange(Game.Instance.GetEnemies(caster.Faction));
            }

            List<Combatant> taunted = new List<Combatant>();

            foreach (Combatant c in combatants)
            {
                List<Taunt> list = c.GetActiveEffectsOfType<Taunt>(false);
                if (list.Count > 0)
                {
                    HealthComponent hc = c.GetComponent<HealthComponent>();
                    if (hc != null && hc.IsAlive())
                    {
                        taunted.Add(c);
                    }
                }
            }

            // If any candidate has an active Taunt and is alive, only those are offered; three
            // enemies with one living taunter yields just that one.
            if (taunted.Count > 0)
            {
                return taunted;
            }
            return combatants;
        }
        return new List<Combatant>();
    }

    public List<GameObject> GetCombatantTargets ()
    {
        List<GameObject> targets = new List<GameObject>();
        if (TargetMode == ETargetMode.Self)
        {
            targets.Add(Caster.gameObject);
        }
        else if (TargetFaction == ETargetFaction.Ally)
        {
            // Ally modes, in order: all allies, neighbours of the caster's current target, one
            // random ally, the current target when it is an ally, and otherwise the caster.
            if (TargetMode == ETargetMode.Multi)
            {
                targets = Game.Instance.GetAllies(Caster.Faction).Select(c =>c.gameObject).ToList();
            }
            else if (TargetMode == ETargetMode.Splash)
            {
                List<Combatant> neighbours = Game.Instance.GetNeighbours(Caster.TargetCombatant);
                foreach (Combatant n in neighbours)
                {
                    targets.Add(n.gameObject);
                }
            }
            else if (IsRandom())
            {
                // random target
                List<GameObject> allies = Game.Instance.GetAllies(Caster.Faction).Select(c =>c.gameObject).ToList();
                // Here IsRandom can only be true through Random mode, since the Bamboozle case
                // needs the enemy faction.
                if (ExcludeSelf)
                {
                    allies.RemoveAll(x => x == Caster.gameObject);
                }
                if (allies.Count > 0)
                {
                    targets = new List<GameObject>() {allies[UnityEngine.Random.Range(0, allies.Count)]};
                }
            }
            else if (Caster.TargetCombatant != null &&
                            Caster.TargetCombatant.Faction == Caster.Faction)
            {
                targets.Add(Caster.TargetCombatant.gameObject);
            }
            else
            {
                targets.Add(Caster.gameObject);
            }

            // Applied after every ally mode, so an ally Single that falls back to the caster ends
            // up with no target.
            if (ExcludeSelf)
            {
                targets.RemoveAll(x => x == Caster.gameObject);
            }
        }
        else if (TargetMode == ETargetMode.Multi)
        {
            targets = Game.Instance.GetEnemies(Caster.Faction).Select(c =>c.gameObject).ToList();
        }
        else if (TargetMode == ETargetMode.Splash)
        {
            List<Combatant> neighbours = Game.Instance.GetNeighbours(Caster.TargetCombatant);
            foreach (Combatant n in neighbours)
            {
                targets.Add(n.gameObject);
            }
        }
        else if (IsRandom())
        {
            // Random.Range with ints excludes the upper bound, so the index is always valid.
            List<GameObject> enemies = Game.Instance.GetEnemies(Caster.Faction).Select(c =>c.gameObject).ToList();
            if (enemies.Count > 0)
            {
                targets = new List<GameObject>() {enemies[UnityEngine.Random.Range(0, enemies.Count)]};
            }
        }
        else if (Caster.TargetCombatant != null &&
                        Game.Instance.CanEnemyBeTargeted(Caster, Caster.TargetCombatant))
        {
            targets.Add(Caster.TargetCombatant.gameObject);
        }
        else
        {
            // Used when there is no current target or it cannot be targeted; the list stays empty
            // if no enemy qualifies.
            Combatant enemy = Game.Instance.GetRandomEnemyWhoCanBeTargeted(Caster);

            if (enemy != null)
            {
                targets.Add(enemy.gameObject);
            }
        }
        return targets;
    }

    public void ClearCachedTargets()
    {
        // The next GetTargets call on a caching subclass rebuilds its list.
        CachedTargetList = null;
    }

    public enum ETargetFaction
    {
        Ally,
        Enemy
    }
}
