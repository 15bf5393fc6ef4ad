using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// One step of a CardSequencer: when its trigger comes (card cast or charged, an action event named
/// SourceActionEvent, or SourceEffect finishing), it applies each of its target effects through
/// the sequencer.
/// </summary>
[System.Serializable]
public class CardSequenceElement
{
	public enum OutputTriggerType
	{
		ApplyEffects,
	}

	[HideInInspector]
	public CardSequencer Engine;

	public CardSequencer.TriggerType WhenToTrigger;
	public OutputTriggerType WhatToTrigger;

	// used when WhenToTrigger is ActionEvent
	public string SourceActionEvent;

	// used when WhenToTrigger is EffectFinished
	public Targeting SourceEffect;

	public List<Targeting> targetEffects = new List<Targeting>();

	public IEnumerable<Targeting> TargetEffects { get { return targetEffects; } }

	public void Init()
	{
		if (targetEffects == null)
		{
			targetEffects = new List<Targeting>();
		}
	}

	public void Fire()
	{
		switch (WhatToTrigger)
		{
			case OutputTriggerType.ApplyEffects:
				{
					foreach (Targeting effect in targetEffects)
					{
						if (effect)
						{
							Engine.ApplyEffectToTargets(effect.gameObject);
						}
					}
					break;
				}
		}
	}
}
