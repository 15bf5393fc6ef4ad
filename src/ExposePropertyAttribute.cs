/*
 * Empty marker attribute that may be applied only to properties.
 */
using UnityEngine;
using System;

[AttributeUsage(AttributeTargets.Property)]
public class ExposePropertyAttribute : Attribute
{
}
