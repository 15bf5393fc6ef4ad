/*
 * Drives one reward tile that can be flipped between a front face and a back face. RotateTo tweens
 * the tile's local Y rotation over half a second. Each LateUpdate reads the resulting world Y
 * angle and shows either the front canvas or the back object, so the face swap follows the tween
 * as it passes the side-on angles. isReadyToDisplay passes through the readiness of a
 * SpriteStreamer on the icon when one is present.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RewardUI : MonoBehaviour, IOnDemandDisplayStatus
{
    public Image icon;
    public TextMeshProUGUI quantity;
    public GameObject quantityContainer;
    public Image stars;
    public Image BG;
    public TextMeshProUGUI Title;

    public CanvasGroup FrontCanvas;
    public GameObject Back;

    /// <summary>
    /// Reports true unless the icon carries a SpriteStreamer, in which case that streamer's
    /// readiness is returned.
    /// </summary>
    public bool isReadyToDisplay
    {
        get
        {
            if (icon)
            {
                SpriteStreamer spriteStreamer = icon.GetComponent<SpriteStreamer>();
                if (spriteStreamer)
                {
                    return spriteStreamer.isReadyToDisplay;
                }
            }

            return true;
        }
    }

    public void SetQuantityActive(bool visible)
    {
        if (quantity)
        {
            quantity.gameObject.SetActive(visible);
        }

        if (quantityContainer)
        {
            quantityContainer.SetActive(visible);
        }
    }

    void LateUpdate()
    {
        if (FrontCanvas && Back)
        {
            float y = transform.eulerAngles.y;
            // eulerAngles.y lies in 0 to 360, so the front shows near 0 and the back between 90
            // and 270; for example, 45 or 300 shows the front and 120 shows the back.
            if (Mathf.Abs(y) < 90f || Mathf.Abs(y) > 270f)
            {
                FrontCanvas.alpha = 1f;
                Back.SetActive(false);
            }
            else
            {
                FrontCanvas.alpha = 0f;
                Back.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Does nothing unless both faces are assigned, since the flip would have no visible effect
    /// without them.
    /// </summary>
    public void RotateTo(float angle)
    {
        if (FrontCanvas && Back)
        {
            iTween.RotateTo(gameObject, iTween.Hash(
            "rotation", new Vector3(0, angle, 0),
            "islocal", true,
            "time", .5f));
        }
    }
}
