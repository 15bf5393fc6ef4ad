using UnityEngine;

/// <summary>
/// Marks a card effect that fires only when the card's PerkActivator has perked up.
/// </summary>
public class Perk : MonoBehaviour
{
}
