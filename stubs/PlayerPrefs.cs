// Stand-in for Unity's PlayerPrefs: string prefs kept in memory, written by Save to
// PlayerPrefs.json in the working folder and read back from there at the next start.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";
        private static readonly Dictionary<string, string> _prefs = File.Exists(FileName)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FileName))
            : new Dictionary<string, string>();

        public static bool HasKey(string key)
        {
            return _prefs.ContainsKey(key);
        }

        public static string GetString(string key)
        {
            return _prefs.TryGetValue(key, out var value) ? value : "";
        }

        public static void SetString(string key, string value)
        {
            _prefs[key] = value;
        }

        public static void Save()
        {
            File.WriteAllText(FileName, JsonSerializer.Serialize(_prefs));
        }

        public static void DeleteAll()
        {
            _prefs.Clear();
        }
    }
}
