// Stand-in for Unity's runtime (headless): Resources (text and PNG/JPG assets from a Resources folder
// beside the program; anything else is missing) and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// This stub exposes only text, whereas Unity's TextAsset also has a bytes property and public
    /// constructors, including one that takes a string.
    /// </summary>
    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        string m_Text;

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes;
        }

        public string text
        {
            get
            {
                if (m_Text == null)
                {
                    // UTF-8, with or without a byte order mark.
                    int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                    m_Text = Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
                }
                return m_Text;
            }
        }
    }

    public static class Resources
    {
        // The Resources folder beside the program.
        internal static string Internal_Root = Path.Combine(AppContext.BaseDirectory, "Resources");

        static readonly string[] s_TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml" };
        static readonly string[] s_ImageExtensions = { ".png", ".jpg", ".jpeg" };

        // Loaded assets by file, so that a path loads to the same object each time as in Unity.
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string basePath = Path.Combine(Internal_Root, path);
            if (type.IsAssignableFrom(typeof(Texture2D)))
            {
                foreach (string ext in s_ImageExtensions)
                {
                    if (File.Exists(basePath + ext)) return LoadFile(basePath + ext, false);
                }
            }
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                foreach (string ext in s_TextExtensions)
                {
                    if (File.Exists(basePath + ext)) return LoadFile(basePath + ext, true);
                }
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            T single = Load<T>(path);
            if ((object)single != null)
            {
                found.Add(single);
                return found.ToArray();
            }
            string folder = Path.Combine(Internal_Root, path ?? "");
            if (!Directory.Exists(folder)) return found.ToArray();
            var files = new List<string>(Directory.GetFiles(folder));
            files.Sort(StringComparer.Ordinal);
            bool wantImages = typeof(T).IsAssignableFrom(typeof(Texture2D));
            bool wantText = typeof(T).IsAssignableFrom(typeof(TextAsset));
            foreach (string file in files)
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                Object asset = null;
                if (wantImages && Array.IndexOf(s_ImageExtensions, ext) >= 0) asset = LoadFile(file, false);
                else if (wantText && Array.IndexOf(s_TextExtensions, ext) >= 0) asset = LoadFile(file, true);
                if (asset is T) found.Add((T)asset);
            }
            return found.ToArray();
        }

        static Object LoadFile(string file, bool text)
        {
            Object asset;
            if (s_Loaded.TryGetValue(file, out asset) && asset) return asset;
            byte[] bytes = File.ReadAllBytes(file);
            if (text) asset = new TextAsset(bytes);
            else
            {
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(bytes)) return null;
                asset = tex;
            }
            asset.name = Path.GetFileNameWithoutExtension(file);
            s_Loaded[file] = asset;
            return asset;
        }

        internal static void Internal_Reset()
        {
            s_Loaded.Clear();
        }
    }
}
