/*
 * Shows one crafting material as a card that can flip. Setting Material fills in the title, the
 * streamed icon and the rarity badge. RotateTo tweens the local Y rotation over half a second, and
 * LateUpdate swaps the front and back faces from the current angle.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class CraftingMaterialButton : MonoBehaviour
{
    public TextMeshProUGUI title;
    public Image icon;
    public Image rarity;
    public CanvasGroup FrontCanvas;
    public GameObject Back;

    CraftingMaterial    material;
    public CraftingMaterial Material
    {
        get { return material; }
        set
        {
            material = value;
            title.text = material.materialName.Localise();

            // A SpriteStreamer is added to the icon on first use, so later assignments reuse it.
            SpriteStreamer sprite_streamer = icon.GetComponent<SpriteStreamer>();
            if (sprite_streamer == null)
            {
                sprite_streamer = icon.gameObject.AddComponent<SpriteStreamer>();
            }

            sprite_streamer.Sprite = material.onDemandUISprite;
            rarity.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)value.rarity].materialRarityIcon;
        }
    }

    void LateUpdate()
    {
        if(FrontCanvas && Back)
        {
            float angleDeg = transform.eulerAngles.y;
            // The front faces the viewer within 90 degrees of zero: 45 or 300 shows the front, and
            // 180 shows the back.
            if(Mathf.Abs(angleDeg) < 90.0f || Mathf.Abs(angleDeg) > 270.0f)
            {
                FrontCanvas.alpha = 1.0f;
                Back.SetActive(false);
            }
            else
            {
                FrontCanvas.alpha = 0.0f;
                Back.SetActive(true);
            }
        }
    }

    public void RotateTo(float angle)
    {
        iTween.RotateTo(gameObject, iTween.Hash("rotation", new Vector3(0.0f, angle, 0.0f), "islocal", true, "time", 0.5f));
    }
}
