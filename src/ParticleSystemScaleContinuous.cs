/*
 * A marker component whose presence turns on live-particle rescaling.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ParticleSystemScaleContinuous : MonoBehaviour
{
}
