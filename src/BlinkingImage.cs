/*
 * Swaps an Image between open and closed sprites in an endless loop, after an initial random delay
 * between minTime and maxTime.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class BlinkingImage : MonoBehaviour
{
    public Sprite open;
    public Sprite closed;
    public float minTime;
    public float maxTime;
    public float blinkingTime;
    public float blinkingProbability;

    private Image image;

    private IEnumerator Start()
    {
        image = gameObject.GetComponent<Image>();
        if (image != null)
        {
            yield return new WaitForSeconds(UnityEngine.Random.Range(minTime, maxTime));
            StartCoroutine(Swap());
        }
    }

    private IEnumerator Swap()
    {
        while (true)
        {
            if (image == null)
                yield break;

            float time = UnityEngine.Random.Range(minTime, maxTime);
            // With probability blinkingProbability, a closed sprite stays only blinkingTime before
            // switching to open; otherwise it waits a random interval like the open sprite.
            if (image.sprite == closed && UnityEngine.Random.value < blinkingProbability)
                time = blinkingTime;
            yield return new WaitForSeconds(time);
            if (image != null)
                image.sprite = image.sprite == open ? closed : open;
        }
    }
}
