// Stand-in for the HockeyApp crash reporting components (HockeyAppAndroid, HockeyAppIOS): plain components that report nothing.
using UnityEngine;

public class HockeyAppAndroid : MonoBehaviour
{
}

public class HockeyAppIOS : MonoBehaviour
{
}
