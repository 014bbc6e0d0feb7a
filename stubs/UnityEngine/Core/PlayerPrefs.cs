// Stand-in for Unity's runtime (headless): PlayerPrefs, kept in playerprefs.json under
// Application.persistentDataPath, read on first use and written on Save and at quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Unity's PlayerPrefs also has DeleteAll; this stub has no call that clears every key at once.
    /// </summary>
    public static class PlayerPrefs
    {
        // Values are int, float or string; a key has one type at a time.
        static Dictionary<string, object> s_Values;

        static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "playerprefs.json"); }
        }

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values == null) s_Values = Load();
                return s_Values;
            }
        }

        static Dictionary<string, object> Load()
        {
            var values = new Dictionary<string, object>();
            try
            {
                string path = FilePath;
                if (!File.Exists(path)) return values;
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(path)))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement group;
                    if (root.TryGetProperty("int", out group) && group.ValueKind == JsonValueKind.Object)
                        foreach (JsonProperty p in group.EnumerateObject()) values[p.Name] = p.Value.GetInt32();
                    if (root.TryGetProperty("float", out group) && group.ValueKind == JsonValueKind.Object)
                        foreach (JsonProperty p in group.EnumerateObject())
                        {
                            // NaN and the infinities are kept as strings.
                            values[p.Name] = p.Value.ValueKind == JsonValueKind.String
                                ? float.Parse(p.Value.GetString(), System.Globalization.CultureInfo.InvariantCulture)
                                : p.Value.GetSingle();
                        }
                    if (root.TryGetProperty("string", out group) && group.ValueKind == JsonValueKind.Object)
                        foreach (JsonProperty p in group.EnumerateObject()) values[p.Name] = p.Value.GetString() ?? "";
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message);
                values.Clear();
            }
            return values;
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value;
        }

        public static int GetInt(string key)
        {
            return GetInt(key, 0);
        }

        public static int GetInt(string key, int defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is int ? (int)v : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            Values[key] = value;
        }

        public static float GetFloat(string key)
        {
            return GetFloat(key, 0f);
        }

        public static float GetFloat(string key, float defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is float ? (float)v : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value ?? "";
        }

        public static string GetString(string key)
        {
            return GetString(key, "");
        }

        public static string GetString(string key, string defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is string ? (string)v : defaultValue;
        }

        public static bool HasKey(string key)
        {
            return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            Values.Remove(key);
        }

        public static void Save()
        {
            if (s_Values == null) return;
            var keys = new List<string>(s_Values.Keys);
            keys.Sort(StringComparer.Ordinal);
            string path = FilePath;
            string temp = path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }))
            {
                w.WriteStartObject();
                w.WriteStartObject("int");
                foreach (string k in keys) if (s_Values[k] is int) w.WriteNumber(k, (int)s_Values[k]);
                w.WriteEndObject();
                w.WriteStartObject("float");
                foreach (string k in keys)
                {
                    if (!(s_Values[k] is float)) continue;
                    float f = (float)s_Values[k];
                    if (float.IsFinite(f)) w.WriteNumber(k, f);
                    else w.WriteString(k, f.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                w.WriteEndObject();
                w.WriteStartObject("string");
                foreach (string k in keys) if (s_Values[k] is string) w.WriteString(k, (string)s_Values[k]);
                w.WriteEndObject();
                w.WriteEndObject();
            }
            File.Move(temp, path, true);
        }

        // Engine.Reset: forget the cache; the file is read again on next use.
        internal static void Internal_Reset()
        {
            s_Values = null;
        }
    }
}
