/*
 * Describes what a buff targets. TargetType picks one kind, and only the matching field below is
 * read. The inspector hides the other fields through the Is* predicates. GetTag turns the chosen
 * value into an upper-case tag, and ToString gives a readable label.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[System.Serializable]
public class BuffType
{
	#region private members
	#endregion

	#region public members
	public bool IsCardType()
	{
		return TargetType == EBuffType.CardType;
	}
	
	public bool IsAttackType()
	{
		return TargetType == EBuffType.AttackType;
	}
	
	public bool IsDefenseType()
	{
		return TargetType == EBuffType.DefenseType;
	}
	
	public bool IsElement()
	{
		return TargetType == EBuffType.Element;
	}

	public bool IsCardSpeed()
	{
		return TargetType == EBuffType.CardSpeed;
	}

	/// <summary>
	/// HasStatusEffectApplied reuses the StatusEffect field, so the inspector shows that field for
	/// both kinds.
	/// </summary>
	public bool IsStatusEffect()
	{
		return TargetType == EBuffType.StatusEffect 
			|| TargetType == EBuffType.HasStatusEffectApplied;
	}

	/// <summary>
	/// Limits the inspector's CardSpeed choices to the values of the user-defined CardSpeeds list.
	/// </summary>
	private List<string> RestrictCardSpeeds()
	{
		return UserDefinedEnum.Restrict("CardSpeeds", CardSpeed, false);
	}

	/// <summary>
	/// Values are upper-cased enum or string names, and HasStatusEffectApplied gets a HAS_ prefix
	/// before the effect name. When AttackType or DefenseType is None, the case breaks out and
	/// falls through to the empty string at the end.
	/// </summary>
	public string GetTag()
	{
		switch(TargetType)
		{
		case EBuffType.CardType:
			return CardType.ToString().ToUpper();
		case EBuffType.AttackType:
			if (AttackType != Card.ECardAttackType.None)
			{
				return AttackType.ToString().ToUpper();
			}
			break;
		case EBuffType.DefenseType:
			if (DefenseType != Card.ECardDefenseType.None)
			{
				return DefenseType.ToString().ToUpper();
			}
			break;
		case EBuffType.Element:
			return Element.ToString().ToUpper();
		case EBuffType.CardSpeed:
			return CardSpeed.ToUpper();
		case EBuffType.StatusEffect:
			return StatusEffect.ToString().ToUpper();
		case EBuffType.HasStatusEffectApplied:
			return "HAS_" + StatusEffect.ToString().ToUpper();
		}
		return string.Empty;
	}

	public enum EBuffType
	{
		CardType,
		AttackType,
		DefenseType,
		Element,
		CardSpeed,
		StatusEffect,
		HasStatusEffectApplied
	}

	/// <summary>
	/// Only the field that matches this value counts. The other fields keep whatever they hold, but
	/// GetTag and ToString ignore them.
	/// </summary>
	public EBuffType TargetType;

	[AdvancedInspector.Inspect("IsCardType")]
	public Card.ECardType CardType;
	
	[AdvancedInspector.Inspect("IsAttackType")]
	public Card.ECardAttackType AttackType;
	
	[AdvancedInspector.Inspect("IsDefenseType")]
	public Card.ECardDefenseType DefenseType;
	
	[AdvancedInspector.Inspect("IsElement")]
	public Card.ECardElement Element;
	
	[AdvancedInspector.Inspect("IsCardSpeed")]
	[AdvancedInspector.Restrict("RestrictCardSpeeds")]
	public string CardSpeed;

	[AdvancedInspector.Inspect("IsStatusEffect")]
	public Card.ECardEffect StatusEffect;
	
	/// <summary>
	/// Unlike GetTag, this keeps the original casing and prints None values too, for example
	/// "AttackType - None".
	/// </summary>
	public override string ToString()
	{
		string ret = string.Empty;
		switch (TargetType)
		{
		case EBuffType.CardType:
			ret += "CardType - " + CardType; 
			break;
		case EBuffType.AttackType:
			ret += "AttackType - " + AttackType; 
			break;
		case EBuffType.DefenseType:
			ret += "DefenseType - " + DefenseType; 
			break;
		case EBuffType.Element:
			ret += "Element - " + Element; 
			break;
		case EBuffType.CardSpeed:
			ret += "Card Speed - " + CardSpeed; 
			break;
		case EBuffType.StatusEffect:
			ret += "Status Effect - " + StatusEffect; 
			break;
		case EBuffType.HasStatusEffectApplied:
			ret += "Has Status Effect Applied - " + StatusEffect;
			break;
		}
		return ret;
	}

	#endregion
}
