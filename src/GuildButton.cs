/*
 * Holds three button references on top of the shared guild info display.
 */
using UnityEngine;
using UnityEngine.UI;


public class GuildButton : GuildInfoBase {

    public Button button;
    public Button joinButton;
    public Button denyButton;
}
