// Stand-in for the standard assets' MobileBloom image effect: a plain component, switched on and off, drawing nothing.
using UnityEngine;

public class MobileBloom : MonoBehaviour
{
}
