// Stand-in for UnityEngine.PlayerPrefs (Unity engine): keys kept in a JSON file (Engine.PlayerPrefsPath), written on every
// Set and on Save, so the next start of the program sees them.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
	/// <summary>
	/// Unlike Unity's PlayerPrefs, this class has no DeleteKey or DeleteAll, so a key once set
	/// stays in the file.
	/// </summary>
	public static class PlayerPrefs
	{
		sealed class Store
		{
			public Dictionary<string, int> ints = new Dictionary<string, int>();
			public Dictionary<string, float> floats = new Dictionary<string, float>();
			public Dictionary<string, string> strings = new Dictionary<string, string>();
		}

		static Store store;
		static string storePath;
		static readonly object sync = new object();

		static Store Data
		{
			get
			{
				string path = Engine.PlayerPrefsPath;
				if (store == null || storePath != path)
				{
					storePath = path;
					store = File.Exists(path) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) ?? new Store() : new Store();
				}
				return store;
			}
		}

		internal static void Forget() { lock (sync) store = null; }

		public static void Save()
		{
			lock (sync)
			{
				Store s = Data;
				string dir = Path.GetDirectoryName(Path.GetFullPath(storePath));
				if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
				File.WriteAllText(storePath, JsonConvert.SerializeObject(s, Formatting.Indented));
			}
		}

		public static bool HasKey(string key)
		{
			lock (sync) return Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key);
		}

		static void Remove(Store s, string key)
		{
			s.ints.Remove(key);
			s.floats.Remove(key);
			s.strings.Remove(key);
		}

		public static void SetInt(string key, int value) { lock (sync) { Remove(Data, key); Data.ints[key] = value; } Save(); }
		public static void SetFloat(string key, float value) { lock (sync) { Remove(Data, key); Data.floats[key] = value; } Save(); }
		public static void SetString(string key, string value) { lock (sync) { Remove(Data, key); Data.strings[key] = value ?? ""; } Save(); }

		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int defaultValue) { int v; lock (sync) return Data.ints.TryGetValue(key, out v) ? v : defaultValue; }
		public static float GetFloat(string key) { return GetFloat(key, 0f); }
		public static float GetFloat(string key, float defaultValue) { float v; lock (sync) return Data.floats.TryGetValue(key, out v) ? v : defaultValue; }
		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue) { string v; lock (sync) return Data.strings.TryGetValue(key, out v) ? v : defaultValue; }
	}
}
