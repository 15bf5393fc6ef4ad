/*
 * Stores two independent integer levels, Level and RewardLevel, both publicly settable.
 */
using UnityEngine;

public class NPCLevel : MonoBehaviour
{
    public int Level { get; set; }
    public int RewardLevel { get; set; }

}
