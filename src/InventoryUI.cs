using UnityEngine;

/// <summary>
/// The inventory screen, loaded by InventoryUILoader; its StateMachine is "Inactive" while closed
/// and takes "Back" to close.
/// </summary>
[RequireComponent(typeof(StateMachine))]
public class InventoryUI : Singleton<InventoryUI>
{
}
