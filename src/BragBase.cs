/*
 * Base component for brags: it holds a serialized config id, applies config patches in Awake when
 * a ConfigPatchManager exists, and exposes empty virtual game-event hooks for subclasses to
 * override, which track failure through the shared Failed flag.
 */
using System.Collections.Generic;
using UnityEngine;

public class BragBase : MonoBehaviour, IConfigResource
{
	public class BragConfig : ConfigBase
	{
	}

	[SerializeField]
	private ConfigId configId;

	protected bool Failed;

	/// <summary>
	/// True unless a subclass has set Failed.
	/// </summary>
	public bool Completed => !Failed;

	public virtual string Description => string.Empty;

	public virtual string BattleLogText => TextTag.Localise();

	public virtual string TextTag => string.Empty;

	public void GetConfig(ref ConfigBase configBase)
	{
		configBase = new BragConfig();
		_ = configBase as BragConfig;
	}

	public void LoadConfig(object configBase)
	{
		_ = configBase as BragConfig;
	}

	public string Id => configId?.Value;

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so each new instance
	/// gets a fresh id.
	/// </summary>
	private void Reset()
	{
		ResetId();
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		// The cast to UnityEngine.Object uses Unity's null check, so a destroyed manager also
		// skips patching.
		if ((Object)Singleton<ConfigPatchManager>.Instance != (Object)null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BragConfig>(this, false);
		}
	}

	public virtual void OnCardUsed(Card card)
	{
	}

	public virtual void OnArchetypeChosen(Archetype archetype)
	{
	}

	public virtual void OnCheckArchetypeHealth()
	{
	}

	public virtual void OnArchetypeKilledByEffect(Combatant combatant, List<Card.ECardEffect> effects)
	{
	}

	public virtual void OnArchetypeResurrected(Combatant combatant)
	{
	}

	public virtual void OnTurnsElapsed(int turns)
	{
	}

	public virtual void OnBattleResolved()
	{
	}

	public virtual void OnBattleBegin()
	{
	}

	/// <summary>
	/// Clears Failed after every battle, whatever the mode or result; overrides that skip the base
	/// call keep it set.
	/// </summary>
	public virtual void OnBattleEnd(DungeonFlow.EGameMode gameMode, bool victory)
	{
		Failed = false;
	}

	public virtual void Redeem()
	{
	}
}
