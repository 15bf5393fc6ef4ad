/*
 * Fades a UI hierarchy between its own colors and a gray version by lerping each stored Image and
 * TextMeshProUGUI color with one shared desaturation amount. Awake records the starting colors in
 * two dictionaries, SetDesaturation sets the amount and the state, and UpdateAppearance writes the
 * lerped colors back. Images also get a UIDesaturateMaterialModifier linked to this component,
 * while text only keeps a color pair. Elements added later have to be registered through
 * AddMissingDefaultStateItems, and SetDefaultColor replaces a stored original color.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class UIDesaturate : MonoBehaviour
{
    /// <summary>
    /// Holds an element's own color and its gray target; the current desaturation amount drives the
    /// lerp between them.
    /// </summary>
    public class DesaturateColorPair
    {
        public Color OriginalColor;
        public Color DesaturatedColor;

        public DesaturateColorPair()
        { }
        public DesaturateColorPair(Color original, Color tint)
        {
            SetColor(original, tint);
        }

        public void SetColor(Color original, Color tint)
        {
            OriginalColor = original;
            // Luminance is a weighted sum of the channels, then scaled by the tint. E.g. white
            // gives 0.222+0.707+0.071 = 1.0, so with the default gray tint the target is (0.5,
            // 0.5, 0.5) with the original alpha; pure red gives 0.222, so its target is 0.111 per
            // channel.
            float LUM = Vector3.Dot(new Vector3(original.r, original.g, original.b), new Vector3(0.222f, 0.707f, 0.071f));
            DesaturatedColor = new Color(LUM * tint.r, LUM * tint.g, LUM * tint.b, original.a);
        }
    }

    public class MaterialDesaturateColorPair : DesaturateColorPair
    {
        public Material Material;

        public MaterialDesaturateColorPair()
        {
            Material = null;
        }

        public MaterialDesaturateColorPair(Material m, Color original, Color tint)
        {
            SetColor(m, original, tint);
        }

        /// <summary>
        /// Image targets use the tint as it is, keeping only the original alpha, with no luminance
        /// step.
        /// </summary>
        public void SetColor(Material m, Color original, Color tint)
        {
            Material = m;
            OriginalColor = original;
            DesaturatedColor = new Color(tint.r, tint.g, tint.b, original.a);
        }
    }


    /// <summary>
    /// Transitioning covers any amount strictly between the snap limits in SetDesaturation, and
    /// SetDefaultColor also forces it.
    /// </summary>
    enum State { FullySaturated, FullyDesaturated, Transitioning };

    /// <summary>
    /// Limits only the first scan in Awake; AddMissingDefaultStateItems always searches children.
    /// </summary>
    public bool excludeChildren;
    public Color DesaturatedTint = Color.gray;

    private Dictionary<TMPro.TextMeshProUGUI, DesaturateColorPair> TextColors;
    private Dictionary<UnityEngine.UI.Image, MaterialDesaturateColorPair> ImageMaterials;
    private State CurrentState = State.FullySaturated;
    private float _CurrentDesaturation = 0.0f;
    /// <summary>
    /// Guards SetDesaturation: before Awake the dictionaries are null, so the amount is only
    /// stored, and OnEnable applies it later.
    /// </summary>
    private bool awake;

    public float CurrentDesaturation
    {
        get { return _CurrentDesaturation; }
    }

    void Awake()
    {
        StoreDefaultState();
        awake = true;
    }

    void StoreDefaultState()
    {
        TextColors = new Dictionary<TMPro.TextMeshProUGUI, DesaturateColorPair>();
        ImageMaterials = new Dictionary<Image, MaterialDesaturateColorPair>();

        // Inactive children are included, so hidden elements have the right colors once they are
        // shown.
        Image[] images = excludeChildren ? GetComponents<Image>() : GetComponentsInChildren<Image>(true);
        foreach (var img in images)
        {
            var script = img.GetComponent<UIDesaturateMaterialModifier>();
            if (script == null)
            {
                // Every image without a modifier is given one; an image whose existing modifier
                // has ignoreDesaturate set stays out of the dictionary.
                script = img.gameObject.AddComponent<UIDesaturateMaterialModifier>();
            }

            if (script && script.ignoreDesaturate == false)
            {
                script.UIDesaturate = this;
                ImageMaterials.Add(img, new MaterialDesaturateColorPair(img.material, img.color, DesaturatedTint));
            }
        }

        TMPro.TextMeshProUGUI[] texts = excludeChildren ? GetComponents<TMPro.TextMeshProUGUI>() : GetComponentsInChildren<TMPro.TextMeshProUGUI>(true);
        foreach (var text in texts)
        {
            var script = text.GetComponent<UIDesaturateMaterialModifier>();
            // Text is never given a modifier; it is tracked unless it already carries one with
            // ignoreDesaturate set.
            if (!script || script.ignoreDesaturate == false)
            {
                TextColors.Add(text, new DesaturateColorPair(text.color, DesaturatedTint));
            }
        }
    }

    public void AddMissingDefaultStateItems()
    {
        Image[] images = GetComponentsInChildren<Image>(true);
        foreach (var img in images)
        {
            if (ImageMaterials.ContainsKey(img) == false)
            {
                var script = img.GetComponent<UIDesaturateMaterialModifier>();
                if (script == null)
                {
                    script = img.gameObject.AddComponent<UIDesaturateMaterialModifier>();
                }

                if (script && script.ignoreDesaturate == false)
                {

                    script.UIDesaturate = this;
                    ImageMaterials.Add(img, new MaterialDesaturateColorPair(img.material, img.color, DesaturatedTint));
                }
            }
        }

        TMPro.TextMeshProUGUI[] texts = GetComponentsInChildren<TMPro.TextMeshProUGUI>(true);
        foreach (var text in texts)
        {
            if (TextColors.ContainsKey(text) == false)
            {
                var script = text.GetComponent<UIDesaturateMaterialModifier>();
                if (!script || script.ignoreDesaturate == false)
                {
                    DesaturateColorPair pair = new DesaturateColorPair(text.color, DesaturatedTint);
                    TextColors.Add(text, pair);
                    // New text takes the current amount at once, while new images keep their color
                    // until the next UpdateAppearance.
                    text.color = Color.Lerp(pair.OriginalColor, pair.DesaturatedColor, _CurrentDesaturation);
                }
            }
        }
    }

    public bool Contains(TMPro.TextMeshProUGUI text)
    {
        return TextColors.ContainsKey(text);
    }

    public void SetDefaultColor(TMPro.TextMeshProUGUI text, Color c)
    {
        if (TextColors.ContainsKey(text))
        {
            // Recomputes the gray target from the new color, so both ends of the lerp match it.
            TextColors[text].SetColor(c, DesaturatedTint);
        }
        else
        {
            // Untracked text simply gets the color directly.
            text.color = c;
        }

        // Moving the amount just outside 0 or 1 and marking the state Transitioning stops the next
        // SetDesaturation call from returning early, so the new default color is written even when
        // the requested amount is unchanged.
        if (CurrentState == State.FullyDesaturated)                  //quick fix for text on cards not lerping back to saturated colour after level up
            _CurrentDesaturation = 1.01f; 
        else if (CurrentState == State.FullySaturated)
            _CurrentDesaturation = -0.01f;

        CurrentState = State.Transitioning;
    }
    public void SetDefaultColor(UnityEngine.UI.Image img, Color c)
    {
        if (ImageMaterials.ContainsKey(img))
        {
            // This two-argument call uses the base luminance computation, not the tint-only target
            // images get when first stored.
            ImageMaterials[img].SetColor(c, DesaturatedTint);
        }

        if (CurrentState == State.FullyDesaturated)                  //quick fix for text on cards not lerping back to saturated colour after level up
            _CurrentDesaturation = 1.01f;
        else if (CurrentState == State.FullySaturated)
            _CurrentDesaturation = -0.01f;

        CurrentState = State.Transitioning;
    }

    void OnEnable()
    {
        UpdateAppearance();
    }

    public void UpdateAppearance()
    {
        foreach (var img in ImageMaterials)
        {
            // Destroyed images and images without a sprite are skipped.
            if(img.Key != null && img.Key.sprite != null)
            {
                img.Key.color = Color.Lerp(img.Value.OriginalColor, img.Value.DesaturatedColor, _CurrentDesaturation);
                img.Key.RecalculateMasking();
            }
        }

        foreach (var text in TextColors)
        {
            if(text.Key != null)
            {
                text.Key.color = Color.Lerp(text.Value.OriginalColor, text.Value.DesaturatedColor, _CurrentDesaturation);
            }
        }
    }

    public void SetDesaturation(float amount)
    {
        // Work is skipped only when the amount is unchanged and the state is settled.
        if (_CurrentDesaturation == amount && CurrentState != State.Transitioning)
            return;

        // Amounts within 0.001 of either end snap to 0 or 1; e.g. 0.9995 becomes 1 and the state
        // becomes FullyDesaturated.
        if (amount <= 0.001f)
        {
            amount = 0.0f;
            CurrentState = State.FullySaturated;
        }
        else if (amount >= 0.999f)
        {
            amount = 1.0f;
            CurrentState = State.FullyDesaturated;
        }
        else
        {
            CurrentState = State.Transitioning;
        }

        _CurrentDesaturation = amount;

        if (awake)
            UpdateAppearance();
    }
}
