/// <summary>
/// A GameObject reference that is filled in at run time (see RuntimeReference).
/// </summary>
[System.Serializable]
public class RuntimeGameObjectReference : RuntimeReference<UnityEngine.GameObject>
{
}
