/*
 * Bends the characters of a TextMeshProUGUI on the same object along an AnimationCurve, in the
 * editor as well as at runtime. The component subscribes to the TextMeshPro text-changed event,
 * and each time its own text changes it drops its vertex cache and calls ApplyCurve. ApplyCurve
 * takes the generated vertex positions from textInfo and shifts every visible glyph left by an
 * offset. It then raises the glyph's corners by Curve, evaluated at their normalized horizontal
 * position in the RectTransform and scaled by CurveHeight, and hands the mesh to the
 * CanvasRenderer.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;


[ExecuteInEditMode]
public class TMProCurvedText : MonoBehaviour
{
    /// <summary>
    /// Divisor in the offset lerp. With BodgeCentre 10, BodgeAdjust 70 and a first-quad x of 35, t
    /// is 0.5 and the shift is 5. Because Mathf.Lerp clamps t, any x of 70 or more gives no shift.
    /// </summary>
    public float BodgeAdjust = 70;
    public AnimationCurve Curve;
    public float TextAngle = 0.5f;
    public bool KeepLettersVertical;
    public float CurveHeight;
    public float BodgeCentre;

    private TMPro.TextMeshProUGUI m_TextComponent;
    private RectTransform rectTransform;
    private Vector3[] cachedVertices;
    /// <summary>
    /// Counts extra applications allowed while a cache already exists. At zero or below, ApplyCurve
    /// returns early on that path.
    /// </summary>
    int BodgeApplyCount = 0;

    void Awake()
    {
        rectTransform = this.transform as RectTransform;
        m_TextComponent = gameObject.GetComponent<TMPro.TextMeshProUGUI>();
    }

    void OnEnable()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
        // Awake has already fetched m_TextComponent, so the mesh can be rebuilt right after
        // subscribing.
        m_TextComponent.ForceMeshUpdate();
    }

    void OnDestroy()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
    }

    void Update()
    {

    }

    void OnValidate()
    {

    }

    void OnTextChanged(UnityEngine.Object obj)
    {
        // The event fires for every TextMeshPro object, so only changes to this component's text
        // are handled.
        if (obj == m_TextComponent)
        {
            // Clearing the cache makes ApplyCurve read fresh vertices from textInfo instead of
            // taking the early-return path.
            cachedVertices = null;
            ApplyCurve(m_TextComponent);
        }
    }

    void ApplyCurve(TextMeshProUGUI textComponent)
    {

        TMP_TextInfo textInfo = m_TextComponent.textInfo;
        if (cachedVertices == null)
        {
            textInfo = m_TextComponent.textInfo;
            // Holds the positions as TextMeshPro generated them. The edited values go into the
            // separate array read from mesh.vertices below.
            cachedVertices = textInfo.meshInfo.vertices;
        }
        else
        {
            if (BodgeApplyCount <= 0)
                return;

            BodgeApplyCount--;
        }

        if (rectTransform == null)
            rectTransform = this.transform as RectTransform;

        CanvasRenderer canvasRenderer = textComponent.canvasRenderer;

        Mesh mesh = textInfo.meshInfo.mesh;

        int characterCount = textInfo.characterCount;
        // A missing curve or mesh clears the cache, so the next text change starts over.
        if (cachedVertices == null || Curve == null || mesh == null)
        {
            cachedVertices = null;
            return;
        }

        Vector3[] vertices = mesh.vertices;
        if (characterCount > 0)
        {
            float test = cachedVertices[cachedVertices.Length - 3].x;
            float rectMin = cachedVertices[0].x;

            // Glyph positions are normalized against the RectTransform's rect, not the text
            // bounds.
            rectMin = rectTransform.rect.xMin;
            float rectMax = rectTransform.rect.xMax;

            float x = cachedVertices[3].x;
            float adjust = Mathf.Lerp(BodgeCentre, 0, x / BodgeAdjust);
            float curveHeight = CurveHeight;
            Vector3 bounds_min = Vector3.zero;

            // Each visible character owns four vertices starting at vertexIndex. pos0 and pos3 act
            // as the bottom corners, pos1 and pos2 as the top corners, and rot is the glyph
            // height.
            for (int i = 0; i < characterCount; ++i)
            {
                if (!textInfo.characterInfo[i].isVisible)
                    continue;

                int index = textInfo.characterInfo[i].vertexIndex;

                Vector3 pos0 = (cachedVertices[index]);
                Vector3 pos1 = (cachedVertices[index + 1]);
                Vector3 pos2 = (cachedVertices[index + 2]);
                Vector3 pos3 = (cachedVertices[index + 3]);

                pos0 = pos0 + (Vector3.left * adjust);
                pos1 = pos1 + (Vector3.left * adjust);
                pos2 = pos2 + (Vector3.left * adjust);
                pos3 = pos3 + (Vector3.left * adjust);

                float rot = pos1.y - pos0.y;
                // With xMin -100, xMax 100 and pos0.x 0, y is 0.5, so the corner rises by
                // Curve.Evaluate(0.5) times CurveHeight.
                float y = (pos0.x - rectMin) / (rectMax - rectMin);
                float y2 = (pos3.x - rectMin) / (rectMax - rectMin);
                float v = Curve.Evaluate(y);
                float v2 = Curve.Evaluate(y2);
                pos0 = pos0 + (Vector3.up * v * curveHeight) + bounds_min;
                pos3 = pos3 + (Vector3.up * v2 * curveHeight) + bounds_min;

                if (KeepLettersVertical)
                {
                    // The top corners rise by the same amounts as the bottom corners, so the
                    // letter is sheared but its sides stay vertical.
                    pos1 = pos1 + (Vector3.up * v * curveHeight) + bounds_min;
                    pos2 = pos2 + (Vector3.up * v2 * curveHeight) + bounds_min;
                }
                else
                {
                    Vector3 diff = pos3 - pos0;
                    Vector2 diff2D = new Vector2(diff.x, diff.y);
                    diff2D.Normalize();
                    // For a flat baseline (1,0), this perpendicular is (0,-1). Subtracting it
                    // times rot puts the top corners rot above the baseline. TextAngle then blends
                    // between following the curve (0) and staying upright (1).
                    Vector3 newStraightUp = new Vector3(diff2D.y, -diff2D.x, 0);
                    newStraightUp = Vector3.Lerp(newStraightUp, Vector3.down, TextAngle);
                    pos1 = pos0 - newStraightUp * rot;
                    pos2 = pos3 - newStraightUp * rot;
                }
                vertices[index] = pos0;
                vertices[index + 1] = pos1;
                vertices[index + 2] = pos2;
                vertices[index + 3] = pos3;
            }
        }

        // The edited vertices are written back, uv2 is reassigned from textInfo, and SetMesh gives
        // the result to the CanvasRenderer for drawing.
        mesh.vertices = vertices;
        mesh.uv2 = textInfo.meshInfo.uvs2;
        canvasRenderer.SetMesh(mesh);
    }
}
