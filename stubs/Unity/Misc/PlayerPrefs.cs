// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the prefs in memory. They are read on first use from PlayerPrefs.json in
    /// Application.persistentDataPath and written back by Save() (and by Application.Quit).
    /// A key holds either an int or a string; asking for the other kind returns the default.
    /// </summary>
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";

        private static Store store;

        private class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Data.ints.TryGetValue(key, out int value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Data.strings.Remove(key);
            Data.ints[key] = value;
        }

        public static string GetString(string key, string defaultValue)
        {
            return Data.strings.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Data.ints.Remove(key);
            Data.strings[key] = value ?? string.Empty;
        }

        public static void DeleteKey(string key)
        {
            Data.ints.Remove(key);
            Data.strings.Remove(key);
        }

        public static void DeleteAll()
        {
            Data.ints.Clear();
            Data.strings.Clear();
        }

        public static void Save()
        {
            string directory = Application.persistentDataPath;
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, FileName), JsonConvert.SerializeObject(Data, Formatting.Indented));
        }

        /// <summary>
        /// Forgets the in-memory prefs without saving; the next access reads the file again.
        /// </summary>
        internal static void ResetCache()
        {
            store = null;
        }

        private static Store Data
        {
            get
            {
                if (store == null)
                    store = Load();

                return store;
            }
        }

        private static Store Load()
        {
            string path = Path.Combine(Application.persistentDataPath, FileName);

            if (!File.Exists(path))
                return new Store();

            try
            {
                Store loaded = JsonConvert.DeserializeObject<Store>(File.ReadAllText(path));
                if (loaded == null)
                    return new Store();

                loaded.ints ??= new Dictionary<string, int>();
                loaded.strings ??= new Dictionary<string, string>();
                return loaded;
            }
            catch (JsonException)
            {
                return new Store();
            }
        }
    }
}
