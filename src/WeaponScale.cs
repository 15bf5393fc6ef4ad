/*
 * Holds a per-family weapon scale modifier, which defaults to 1.
 */
using System;

[Serializable]
public class WeaponScale
{
    public string Family;
    public float ScaleModifier = 1f;
}
