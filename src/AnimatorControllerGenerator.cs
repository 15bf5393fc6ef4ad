/*
 * Only stores a source override controller and a destination controller.
 */
using UnityEngine;

public class AnimatorControllerGenerator : MonoBehaviour
{
	public AnimatorOverrideController Source;
	public RuntimeAnimatorController Destination;
}
