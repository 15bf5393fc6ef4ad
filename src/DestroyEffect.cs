/*
 * Destroys its parent GameObject, and so itself, as soon as it is enabled.
 */
using UnityEngine;

public class DestroyEffect : MonoBehaviour
{
    void OnEnable()
    {
        Destroy(transform.parent.gameObject);
    }
}
