/*
 * Describes one passive modifier aimed at a card type, an attack type or an element, selected by
 * PassiveBuffType. Only the field that matches the selected kind is shown in the inspector and
 * read by GetModifiers and ToString. The modifier's strength is BasePercent scaled by level
 * through LevelUpData.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

[System.Serializable]
public class PassiveBuffInfo
{
    public LevelUpData levelUpData;
    public float BasePercent = 0;

    public EPassiveBuffType PassiveBuffType;

    [Inspect("IsCardType")]
    public Card.ECardType CardType;

    [Inspect("IsAttackType")]
    public Card.ECardAttackType AttackType;

    [Inspect("IsElement")]
    public Card.ECardElement Element;

    public bool IsBuff = true;

    /// <summary>
    /// New instances start as Element buffs, with their LevelUpData tagged with the "PassiveBuff"
    /// category.
    /// </summary>
    public PassiveBuffInfo(Card.ECardElement element)
    {
        levelUpData = new LevelUpData();
        levelUpData.category = "PassiveBuff";
        this.Element = element;
        PassiveBuffType = EPassiveBuffType.Element;
    }

    bool IsCardType() { return PassiveBuffType == EPassiveBuffType.CardType; }
    bool IsAttackType() { return PassiveBuffType == EPassiveBuffType.AttackType; }
    bool IsElement() { return PassiveBuffType == EPassiveBuffType.Element;}

    public float GetPercent(int level)
    {
        // The level scaling is left entirely to LevelUpData, with BasePercent as the base value.
        return levelUpData.ComputeLevelValue(level, BasePercent);
    }

    public List<string> GetModifiers()
    {
        List<string> modifiers = new List<string>();

        // The list holds one entry, the upper-cased enum name of the targeted value. It stays
        // empty only if PassiveBuffType is outside the three listed kinds.
        switch (PassiveBuffType)
        {
            case EPassiveBuffType.CardType:
                modifiers.Add(CardType.ToString().ToUpper());
                break;
            case EPassiveBuffType.AttackType:
                modifiers.Add(AttackType.ToString().ToUpper());
                break;
            case EPassiveBuffType.Element:
                modifiers.Add(Element.ToString().ToUpper());
                break;
        }

        return modifiers;
    }

    public override string ToString()
    {
        // IsBuff only changes this label prefix.
        string s = IsBuff ? "Buff: " : "DeBuff: ";
        switch (PassiveBuffType)
        {
            case EPassiveBuffType.CardType:
                s += "CardType - " + CardType;
                break;
            case EPassiveBuffType.AttackType:
                s += "AttackType - " + AttackType;
                break;
            case EPassiveBuffType.Element:
                s += "Element - " + Element;
                break;
        }

        return s;
    }

    public enum EPassiveBuffType
    {
        CardType,
        AttackType,
        Element,        
    }
}
