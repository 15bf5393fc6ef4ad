/*
 * Message box variant with an extra text field for showing gems.
 */
using UnityEngine;
using TMPro;

public class MessageBoxGems : MessageBox
{
    public TextMeshProUGUI gems;
}
