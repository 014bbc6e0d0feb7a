// Stand-in for Unity's runtime (headless): Shader (found by name; declares the properties of the
// shaders the game uses) and Material (keeps its shader, properties and keywords).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        AnyEmissive = 3,
        EmissiveIsBlack = 4
    }

    public sealed class Shader : Object
    {
        internal enum PropertyKind
        {
            Color,
            Float,
            Texture
        }

        internal struct Property
        {
            internal PropertyKind kind;
            internal Color color;
            internal float value;
        }

        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        // The declared properties and their default values.
        internal readonly Dictionary<int, Property> m_Properties = new Dictionary<int, Property>();

        private Shader(string shaderName)
        {
            name = shaderName;
            Declare(shaderName);
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            Shader found;
            if (!s_Shaders.TryGetValue(name, out found) || found == null)
            {
                found = new Shader(name);
                s_Shaders[name] = found;
            }
            return found;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            int id;
            if (!s_PropertyIds.TryGetValue(name, out id))
            {
                id = s_PropertyIds.Count + 1;
                s_PropertyIds[name] = id;
            }
            return id;
        }

        public bool isSupported
        {
            get { return true; }
        }

        private void DeclareColor(string property, Color value)
        {
            m_Properties[PropertyToID(property)] = new Property { kind = PropertyKind.Color, color = value };
        }

        private void DeclareFloat(string property, float value)
        {
            m_Properties[PropertyToID(property)] = new Property { kind = PropertyKind.Float, value = value };
        }

        private void DeclareTexture(string property)
        {
            m_Properties[PropertyToID(property)] = new Property { kind = PropertyKind.Texture };
        }

        // The surface properties (those the game reads or writes) of the shaders it may meet, with
        // their defaults; other shaders declare none.
        private void Declare(string shaderName)
        {
            switch (shaderName)
            {
                case "Standard":
                case "Standard (Specular setup)":
                    DeclareColor("_Color", new Color(1f, 1f, 1f, 1f));
                    DeclareTexture("_MainTex");
                    DeclareFloat("_Glossiness", 0.5f);
                    DeclareFloat("_Metallic", 0f);
                    DeclareColor("_EmissionColor", new Color(0f, 0f, 0f, 1f));
                    DeclareTexture("_EmissionMap");
                    break;
                case "Universal Render Pipeline/Lit":
                case "Universal Render Pipeline/Simple Lit":
                case "Universal Render Pipeline/Complex Lit":
                    DeclareTexture("_BaseMap");
                    DeclareColor("_BaseColor", new Color(1f, 1f, 1f, 1f));
                    DeclareFloat("_Smoothness", 0.5f);
                    DeclareFloat("_Metallic", 0f);
                    DeclareColor("_EmissionColor", new Color(0f, 0f, 0f, 1f));
                    DeclareTexture("_EmissionMap");
                    // Kept hidden by URP for materials upgraded from the built-in shaders.
                    DeclareTexture("_MainTex");
                    DeclareColor("_Color", new Color(1f, 1f, 1f, 1f));
                    DeclareFloat("_Glossiness", 0f);
                    break;
                case "Universal Render Pipeline/Unlit":
                case "Universal Render Pipeline/Particles/Unlit":
                    DeclareTexture("_BaseMap");
                    DeclareColor("_BaseColor", new Color(1f, 1f, 1f, 1f));
                    DeclareTexture("_MainTex");
                    DeclareColor("_Color", new Color(1f, 1f, 1f, 1f));
                    break;
                case "Unlit/Color":
                    DeclareColor("_Color", new Color(1f, 1f, 1f, 1f));
                    break;
                case "Unlit/Texture":
                case "Sprites/Default":
                case "Particles/Standard Unlit":
                    DeclareTexture("_MainTex");
                    DeclareColor("_Color", new Color(1f, 1f, 1f, 1f));
                    break;
            }
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private Dictionary<int, Color> m_Colors;
        private Dictionary<int, float> m_Floats;
        private Dictionary<int, Texture> m_Textures;
        private Dictionary<int, Vector2> m_TextureScales;
        private HashSet<string> m_Keywords;
        private bool m_EnableInstancing;
        private MaterialGlobalIlluminationFlags m_GlobalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader)
        {
            if ((object)shader == null) throw new ArgumentNullException(nameof(shader));
            m_Shader = shader;
        }

        // A copy of the source's shader, properties, keywords and name.
        public Material(Material source)
        {
            if ((object)source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            m_Shader = source.m_Shader;
            if (source.m_Colors != null) m_Colors = new Dictionary<int, Color>(source.m_Colors);
            if (source.m_Floats != null) m_Floats = new Dictionary<int, float>(source.m_Floats);
            if (source.m_Textures != null) m_Textures = new Dictionary<int, Texture>(source.m_Textures);
            if (source.m_TextureScales != null) m_TextureScales = new Dictionary<int, Vector2>(source.m_TextureScales);
            if (source.m_Keywords != null) m_Keywords = new HashSet<string>(source.m_Keywords);
            m_EnableInstancing = source.m_EnableInstancing;
            m_GlobalIlluminationFlags = source.m_GlobalIlluminationFlags;
        }

        public Shader shader
        {
            get { return m_Shader; }
            set { m_Shader = value; }
        }

        public bool enableInstancing
        {
            get { return m_EnableInstancing; }
            set { m_EnableInstancing = value; }
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags
        {
            get { return m_GlobalIlluminationFlags; }
            set { m_GlobalIlluminationFlags = value; }
        }

        // Whether the material's shader declares the property.
        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        public bool HasProperty(int nameID)
        {
            return (object)m_Shader != null && m_Shader.m_Properties.ContainsKey(nameID);
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetColor(int nameID, Color value)
        {
            if (m_Colors == null) m_Colors = new Dictionary<int, Color>();
            m_Colors[nameID] = value;
        }

        public Color GetColor(string name)
        {
            return GetColor(Shader.PropertyToID(name));
        }

        // The value set on the material, else the shader's default.
        public Color GetColor(int nameID)
        {
            Color c;
            if (m_Colors != null && m_Colors.TryGetValue(nameID, out c)) return c;
            Shader.Property p;
            if ((object)m_Shader != null && m_Shader.m_Properties.TryGetValue(nameID, out p) && p.kind == Shader.PropertyKind.Color) return p.color;
            return default(Color);
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public void SetFloat(int nameID, float value)
        {
            if (m_Floats == null) m_Floats = new Dictionary<int, float>();
            m_Floats[nameID] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            SetTexture(Shader.PropertyToID(name), value);
        }

        public void SetTexture(int nameID, Texture value)
        {
            if (m_Textures == null) m_Textures = new Dictionary<int, Texture>();
            m_Textures[nameID] = value;
        }

        public Texture GetTexture(string name)
        {
            return GetTexture(Shader.PropertyToID(name));
        }

        public Texture GetTexture(int nameID)
        {
            Texture t;
            if (m_Textures != null && m_Textures.TryGetValue(nameID, out t)) return t;
            return null;
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            if (m_TextureScales == null) m_TextureScales = new Dictionary<int, Vector2>();
            m_TextureScales[Shader.PropertyToID(name)] = value;
        }

        public void EnableKeyword(string keyword)
        {
            if (m_Keywords == null) m_Keywords = new HashSet<string>();
            m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            if (m_Keywords != null) m_Keywords.Remove(keyword);
        }
    }
}
