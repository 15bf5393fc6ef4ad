/*
 * Plays the configured sound when this object is clicked, unless the object's Button exists and is
 * not interactable.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ButtonSound : MonoBehaviour, IPointerClickHandler
{
    public SoundManager.ESound Sound;

    private Button button;

    private void Start()
    {
        this.button = GetComponent<Button>();
    }

    private void Update()
    {

    }

    public void OnPointerClick(PointerEventData data)
    {
        // A missing Button still lets the sound play.
        bool playSound = true;
        // check button interactable
        if (this.button && !this.button.interactable)
            playSound = false;

        if(playSound)
            Singleton<SoundManager>.Instance.PlaySound(Sound);
    }
}
