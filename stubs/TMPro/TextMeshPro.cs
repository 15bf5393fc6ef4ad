// Stand-in for TextMeshPro's (old API) TextMeshProUGUI, TextMeshPro, TextMeshProFont and text info: the text is held and laid out as one quad per character.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public class TextMeshProFont : ScriptableObject
	{
	}

	public struct TMP_CharacterInfo
	{
		public bool isVisible;
		public int vertexIndex;
	}

	public struct TMP_MeshInfo
	{
		public Mesh mesh;
		public Vector3[] vertices;
		public Vector2[] uvs2;
	}

	public class TMP_TextInfo
	{
		public int characterCount;
		public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
		public TMP_MeshInfo meshInfo;
	}

	public class TextMeshProUGUI : MaskableGraphic
	{
		[SerializeField] string m_text = String.Empty;
		[SerializeField] TextMeshProFont m_fontAsset;
		[SerializeField] float m_fontSize = 36f;
		Material m_fontMaterial;
		TMP_TextInfo m_textInfo;

		/// <summary>A new text is laid out at once on an active object, which raises TEXT_CHANGED_EVENT.</summary>
		public string text
		{
			get { return m_text; }
			set
			{
				if (m_text == value)
					return;
				m_text = value ?? String.Empty;
				if (isActiveAndEnabled)
					ForceMeshUpdate();
			}
		}

		public TextMeshProFont font { get { return m_fontAsset; } set { m_fontAsset = value; } }
		public Material fontMaterial { get { return m_fontMaterial; } set { m_fontMaterial = value; } }

		public TMP_TextInfo textInfo { get { return m_textInfo ?? (m_textInfo = new TMP_TextInfo()); } }

		/// <summary>Lays the text out again (one quad per character, left to right) and raises TEXT_CHANGED_EVENT.</summary>
		public void ForceMeshUpdate()
		{
			TextLayout.Fill(textInfo, m_text, m_fontSize);
			TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
		}
	}

	public class TextMeshPro : MonoBehaviour
	{
		public string text { get; set; } = String.Empty;
		public float fontSize { get; set; } = 36f;
		public Color color { get; set; } = Color.white;
	}

	static class TextLayout
	{
		/// <summary>Each character gets 4 vertices from vertexIndex: bottom-left, top-left, top-right, bottom-right; a glyph is half the font size wide.</summary>
		internal static void Fill(TMP_TextInfo info, string text, float fontSize)
		{
			int count = text.Length;
			float width = fontSize * 0.5f;
			var characters = new TMP_CharacterInfo[count];
			var vertices = new Vector3[count * 4];
			for (int i = 0; i < count; i++)
			{
				characters[i] = new TMP_CharacterInfo { isVisible = !Char.IsWhiteSpace(text[i]), vertexIndex = i * 4 };
				float x = i * width;
				vertices[i * 4] = new Vector3(x, 0f, 0f);
				vertices[i * 4 + 1] = new Vector3(x, fontSize, 0f);
				vertices[i * 4 + 2] = new Vector3(x + width, fontSize, 0f);
				vertices[i * 4 + 3] = new Vector3(x + width, 0f, 0f);
			}
			Mesh mesh = info.meshInfo.mesh ?? new Mesh();
			mesh.vertices = (Vector3[])vertices.Clone();
			info.characterCount = count;
			info.characterInfo = characters;
			info.meshInfo = new TMP_MeshInfo { mesh = mesh, vertices = vertices, uvs2 = new Vector2[count * 4] };
		}
	}

	public static class ShaderUtilities
	{
		/// <summary>The outline colour property of the TextMeshPro shaders.</summary>
		public static readonly string ID_OutlineColor = "_OutlineColor";
	}

	public class FastAction<A>
	{
		readonly System.Collections.Generic.List<Action<A>> actions = new System.Collections.Generic.List<Action<A>>();

		public void Add(Action<A> rhs) { if (!actions.Contains(rhs)) actions.Add(rhs); }
		public void Remove(Action<A> rhs) { actions.Remove(rhs); }

		public void Call(A a)
		{
			foreach (Action<A> action in actions.ToArray())
				action(a);
		}
	}

	public static class TMPro_EventManager
	{
		public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
	}
}
