using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Reuses the guild info base for the guild creation screen.
/// </summary>
public class CreateGuildUI : GuildInfoBase 
{
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }
}
