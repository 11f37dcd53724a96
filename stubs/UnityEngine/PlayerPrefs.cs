// Engine stand-in (not Unity): PlayerPrefs, kept in a JSON file in persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_values;
        static string s_loadedFrom;
        static readonly object s_lock = new object();

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                var path = FilePath;
                if (s_values != null && s_loadedFrom == path) return s_values;
                s_loadedFrom = path;
                s_values = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
                return s_values;
            }
        }

        public static void SetString(string key, string value) { lock (s_lock) Values[key] = "s:" + (value ?? ""); }
        public static void SetInt(string key, int value) { lock (s_lock) Values[key] = "i:" + value.ToString(CultureInfo.InvariantCulture); }
        public static void SetFloat(string key, float value) { lock (s_lock) Values[key] = "f:" + value.ToString("R", CultureInfo.InvariantCulture); }

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue)
        {
            lock (s_lock) return Values.TryGetValue(key, out var v) && v.StartsWith("s:") ? v.Substring(2) : defaultValue;
        }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue)
        {
            lock (s_lock)
                return Values.TryGetValue(key, out var v) && v.StartsWith("i:") && int.TryParse(v.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : defaultValue;
        }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue)
        {
            lock (s_lock)
                return Values.TryGetValue(key, out var v) && v.StartsWith("f:") && float.TryParse(v.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : defaultValue;
        }
        public static bool HasKey(string key) { lock (s_lock) return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_lock) Values.Remove(key); }
        public static void DeleteAll() { lock (s_lock) Values.Clear(); }
        /// <summary>
        /// Only this call writes the file, so values set without a later Save are lost when the
        /// process ends. Unity also writes preferences to disk on its own when the application
        /// quits.
        /// </summary>
        public static void Save()
        {
            lock (s_lock) File.WriteAllText(FilePath, JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
