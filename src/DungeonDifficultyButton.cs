using UnityEngine;

/// <summary>
/// A difficulty tab of the dungeons screen; its Lock is shown when the sequence keeps that
/// difficulty locked (DungeonSequence.lockHighestDifficulty).
/// </summary>
public class DungeonDifficultyButton : MonoBehaviour
{
	public GameObject Lock;
}
