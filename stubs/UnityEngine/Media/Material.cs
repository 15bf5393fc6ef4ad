// Stand-in for UnityEngine.Material and Shader (Unity engine): a material is a shader plus a dictionary of the properties set on it.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

		/// <summary>A stable id per property name, the same for every material.</summary>
		public static int PropertyToID(string name)
		{
			lock (ids)
			{
				int id;
				if (!ids.TryGetValue(name, out id))
				{
					id = ids.Count + 1;
					ids.Add(name, id);
				}
				return id;
			}
		}

		/// <summary>A shader of that name (there are no compiled shaders to miss).</summary>
		public static Shader Find(string name) { return new Shader { name = name }; }
	}

	public class Material : Object
	{
		readonly Dictionary<int, object> properties;

		public Material(Shader shader)
		{
			this.shader = shader;
			name = "";
			properties = new Dictionary<int, object>();
		}

		/// <summary>A copy of source: same shader, same property values.</summary>
		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			renderQueue = source.renderQueue;
			properties = new Dictionary<int, object>(source.properties);
		}

		public Shader shader { get; set; }
		public int renderQueue { get; set; } = -1;

		public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

		/// <summary>True when the property has been given a value.</summary>
		public bool HasProperty(string name) { return properties.ContainsKey(Shader.PropertyToID(name)); }
		public bool HasProperty(int nameID) { return properties.ContainsKey(nameID); }

		T Get<T>(int id) { object v; return properties.TryGetValue(id, out v) && v is T ? (T)v : default(T); }

		public void SetFloat(string name, float value) { properties[Shader.PropertyToID(name)] = value; }
		public void SetFloat(int nameID, float value) { properties[nameID] = value; }
		public float GetFloat(string name) { return Get<float>(Shader.PropertyToID(name)); }
		public float GetFloat(int nameID) { return Get<float>(nameID); }
		public void SetColor(string name, Color value) { properties[Shader.PropertyToID(name)] = value; }
		public void SetColor(int nameID, Color value) { properties[nameID] = value; }
		public Color GetColor(string name) { return Get<Color>(Shader.PropertyToID(name)); }
		public Color GetColor(int nameID) { return Get<Color>(nameID); }
		public void SetVector(string name, Vector4 value) { properties[Shader.PropertyToID(name)] = value; }
		public void SetVector(int nameID, Vector4 value) { properties[nameID] = value; }
		public Vector4 GetVector(string name) { return Get<Vector4>(Shader.PropertyToID(name)); }
		public Vector4 GetVector(int nameID) { return Get<Vector4>(nameID); }
		public void SetTexture(string name, Texture value) { properties[Shader.PropertyToID(name)] = value; }
		public void SetTexture(int nameID, Texture value) { properties[nameID] = value; }
		public Texture GetTexture(string name) { return Get<Texture>(Shader.PropertyToID(name)); }
		public Texture GetTexture(int nameID) { return Get<Texture>(nameID); }
	}
}
