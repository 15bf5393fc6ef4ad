// Stand-in for UnityEngine.Resources and TextAsset (Unity engine): loads text files from the host's Resources folder
// (Engine.ResourcesPath) and assets the host added with Engine.AddResource; anything else is null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] data;

		public TextAsset(string text) : this(Encoding.UTF8.GetBytes(text ?? "")) { }
		internal TextAsset(byte[] bytes) { data = bytes; }

		public string text { get { return Encoding.UTF8.GetString(data); } }
		public override string ToString() { return text; }
	}

	public static class Resources
	{
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// A path that already ends in its extension also matches here, through the empty entry;
		/// Unity expects paths without one.
		/// </summary>
		static readonly string[] textExtensions = { ".txt", ".json", ".bytes", "" };

		internal static void Add(string path, Object asset) { loaded[path] = asset; }
		internal static void ClearCache() { loaded.Clear(); }

		public static Object Load(string path)
		{
			Object found;
			if (loaded.TryGetValue(path, out found) && found) return found;
			string root = Engine.ResourcesPath;
			if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return null;
			foreach (string ext in textExtensions)
			{
				string file = Path.Combine(root, path + ext);
				if (!File.Exists(file)) continue;
				var asset = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
				loaded[path] = asset;
				return asset;
			}
			return null;
		}

		public static T Load<T>(string path) where T : Object { return Load(path) as T; }

		public static Object Load(string path, Type type)
		{
			Object found = Load(path);
			return found != null && (type == null || type.IsInstanceOfType(found)) ? found : null;
		}

		/// <summary>
		/// Unloads nothing; the operation is already done.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { isDone = true }; }
	}
}
