/*
 * Splits a slider's fill between two images that grow outward from its centre. Each frame the
 * slider value is normalised to 0..1. Below the middle only the left image is filled, and from the
 * middle up only the right one is.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(Slider))]
public class CentredSliderSwitcher : MonoBehaviour
{
    Slider _slider;
    float _sliderSize;
    public Image _fillLeft;
    public Image _fillRight;

    void Awake()
    {
        _slider = GetComponent<Slider>();
    }

    void Update()
    {
        if (_slider && _fillLeft && _fillRight)
        {
            // Normalises the value against the slider's range. With min 0, max 10 and value 2, per
            // is 0.2, so the left fill is 0.8 and the right fill is 0.
            float per = (_slider.value - _slider.minValue) / (_slider.maxValue - _slider.minValue);

            if (per < 0.5f)
            {
                _fillLeft.fillAmount = 1f - per;
                _fillRight.fillAmount = 0;
            }
            else
            {
                _fillLeft.fillAmount = 0;
                // The right fill equals per directly, so it runs from 0.5 at the centre to 1 at
                // the maximum.
                _fillRight.fillAmount = per;
            }
        }
    }
}
