/*
 * Start spawns NumberOfNPC objects at the world origin, each showing a yellow "@" at font size 96.
 * A SpawnType of 0 builds them with TextMeshPro, and any other value uses the legacy TextMesh
 * drawn with TheFont.
 */
using UnityEngine;

namespace TMPro.Examples
{
    public class Benchmark03 : MonoBehaviour
    {
        public int SpawnType = 0;
        public Font TheFont;
        public int NumberOfNPC = 12;


        void Awake()
        {

        }


        // Use this for initialization
        void Start()
        {
            // With NumberOfNPC zero or negative the loop body never runs, and nothing is created.
            for (int i = 0; i < NumberOfNPC; i++)
            {
                if (SpawnType == 0)
                {
                    GameObject go = new GameObject();
                    // Every object is placed at the same point, so all of them overlap.
                    go.transform.position = new Vector3(0, 0, 0);
    
                    TextMeshPro textMeshPro = go.AddComponent<TextMeshPro>();
                    textMeshPro.fontSize = 96;
                    textMeshPro.text = "@";
                    // Color32(255, 255, 0, 255) is fully opaque yellow.
                    textMeshPro.color = new Color32(255, 255, 0, 255);
                }
                else
                {
                    GameObject go = new GameObject();
                    go.transform.position = new Vector3(0, 0, 0);
    
                    TextMesh textMesh = go.AddComponent<TextMesh>();
                    // The legacy TextMesh path dereferences TheFont here, so TheFont must be
                    // assigned whenever SpawnType is not 0. The renderer takes the font's own
                    // material so glyphs are drawn from that font's texture.
                    textMesh.GetComponent<Renderer>().sharedMaterial = TheFont.material;
                    textMesh.font = TheFont;
                    textMesh.anchor = TextAnchor.MiddleCenter;
                    textMesh.fontSize = 96;
                    textMesh.color = new Color32(255, 255, 0, 255);
                    textMesh.text = "@";
                }
            }
        }
    }
}
