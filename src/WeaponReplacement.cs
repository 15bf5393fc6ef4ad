/*
 * Pairs a base weapon with its replacement, each an on-demand object.
 */
using System;
using UnityEngine;

[Serializable]
public class WeaponReplacement
{
    public OnDemandGameObject onDemandBaseWeapon;
    public OnDemandGameObject onDemandReplacementWeapon;
}
