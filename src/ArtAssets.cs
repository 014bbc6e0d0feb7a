/*
 * Builds the procedural look of the game. Mats turns colours and textures into materials cloned
 * from templates loaded from Resources. Shapes spawns primitives carrying those materials, and
 * Effects combines both into short-lived sparks, rings and debris. Every effect piece gets a
 * Fader, which waits, moves, shrinks and then destroys it, so effects need no other cleanup. Solid
 * and Glow share materials through a cache keyed by their parameters, while Additive, TexturedLit
 * and Textured create a new material on every call; AbilityDef is a plain data holder with
 * defaults.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MecaBestias
{
    public static class Mats
    {
        /// <summary>
        /// Shared materials for Solid and Glow, keyed by the string built in Get; a cached entry
        /// may have been destroyed by Unity, so lookups also test it for null.
        /// </summary>
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        static Material template;
        static Material glowTemplate;
        static Material addTemplate;
        /// <summary>
        /// Runs when play starts, before scenes load, so templates and cached materials from an
        /// earlier play session are not reused when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { template = null;glowTemplate=null;cache.Clear();}

        static Material Template
        {
            get
            {
                if (template == null)
                {
                    template = Resources.Load<Material>("MecaBestiasMaterials/MB_Lit");
                    // If the Resources asset is missing, a temporary cube primitive lends its
                    // default material; the cube is destroyed at once, but that shared material
                    // stays as the template.
                    if (template == null)
                    {
                        var q = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        template = q.GetComponent<MeshRenderer>().sharedMaterial;
                        Object.DestroyImmediate(q);
                    }
                }
                return template;
            }
        }

        // Emisión: mismo shader lit con mapa de emisión
        static Material GlowTemplate
        {
            get
            {
                if (glowTemplate == null)
                {
                    glowTemplate = Resources.Load<Material>("MecaBestiasMaterials/MB_LitEmission");
                    // Without the emission asset, glow materials are cloned from the plain
                    // template, and Get only turns emission on if that shader exposes
                    // _EmissionColor.
                    if (glowTemplate == null) glowTemplate = Template;
                }
                return glowTemplate;
            }
        }

        public static Material Solid(Color c, float metallic = 0.15f, float smoothness = 0.30f)
        {
            return Get(c, metallic, smoothness, Color.black);
        }

        public static Material Glow(Color c, float intensity = 2.5f)
        {
            // Emission is the colour scaled by intensity, e.g. (1, 0.5, 0) at 2.5 gives (2.5,
            // 1.25, 0), so Get takes its emissive branch.
            return Get(c, 0f, 0.6f, c * intensity);
        }

        public static Material Additive(Color c, Texture tex = null)
        {
            if (addTemplate == null) addTemplate = Resources.Load<Material>("MecaBestiasMaterials/MB_Glow");
            // Without the additive template this falls back to a cached opaque glow of the same
            // colour; otherwise each call returns a new, uncached material.
            if (addTemplate == null) return Glow(new Color(c.r, c.g, c.b, 1f), 2.5f);
            var m = new Material(addTemplate);
            m.name = "MB_Luz";
            // Both property names are set so the colour applies whichever naming the template's
            // shader uses; the same holds for the texture and float pairs below.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (tex != null)
            {
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            }
            return m;
        }

        public static Material TexturedLit(Texture tex, Color tint, float metallic = 0.25f, float smoothness = 0.35f)
        {
            // tex must not be null, since its name is read for the material name.
            var m = new Material(Template);
            m.name = "MB_TexLit_" + tex.name;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            return m;
        }

        public static Material Textured(Texture tex, float emission = 0.35f)
        {
            var m = new Material(GlowTemplate);
            m.name = "MB_Tex_" + tex.name;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.2f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.2f);
            // Emission samples the same texture scaled by emission, so at 0.35 the texture still
            // shows at about a third of its brightness without light.
            if (m.HasProperty("_EmissionMap") && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", tex);
                m.SetColor("_EmissionColor", Color.white * emission);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            return m;
        }

        static Material Get(Color c, float metallic, float smooth, Color emission)
        {
            // Example: Solid(Color.red) gives "FF0000FF_0.15_0.30_000000_0.0". The hex emission
            // clamps each channel, so Glow(white, 2.5) and Glow(white, 4) differ only in the
            // appended 2.5 and 4.0.
            string key = ColorUtility.ToHtmlStringRGBA(c) + "_" + metallic.ToString("F2") + "_" + smooth.ToString("F2") +
                         "_" + ColorUtility.ToHtmlStringRGB(emission) + "_" + emission.maxColorComponent.ToString("F1");
            if (cache.TryGetValue(key, out var m) && m != null) return m;

            // Any emission channel above 0.001 picks the glow template; Solid always passes black
            // and lands on the plain one.
            bool glow = emission.maxColorComponent > 0.001f;
            m = new Material(glow ? GlowTemplate : Template);
            m.name = "MB_" + key;
            // Cached materials are shared by many renderers, so instancing lets those with the
            // same material draw together.
            m.enableInstancing = true;

            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);

            if (!glow)
            {
                // The emission keyword and colour are cleared explicitly, since the template may
                // have emission enabled.
                m.DisableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            }
            else if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission);
                // Emission then only brightens the surface itself and feeds no global
                // illumination.
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            cache[key] = m;
            return m;
        }
    }

    public static class Shapes
    {
        public static GameObject Make(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale,
            Material mat, Quaternion? localRot = null, bool keepCollider = false, string name = null)
        {
            var g = GameObject.CreatePrimitive(type);
            if (name != null) g.name = name;
            // Colliders are dropped by default so decorative pieces don't take part in physics;
            // DestroyImmediate removes them before the caller adds anything else.
            if (!keepCollider)
            {
                var c = g.GetComponent<Collider>();
                if (c != null) Object.DestroyImmediate(c);
            }
            else if (type == PrimitiveType.Cylinder && localScale.y * 2f < Mathf.Max(localScale.x, localScale.z))
            {
                // Cilindro muy plano (tablero): reemplaza el colisionador por una malla convexa.
                var oldC = g.GetComponent<Collider>();
                if (oldC != null) Object.DestroyImmediate(oldC);
                // Example: scale (3, 0.2, 3) gives 0.4 < 3, so the thin disc uses a convex
                // collider built from its own cylinder mesh instead of its default capsule.
                var mc = g.AddComponent<MeshCollider>();
                mc.sharedMesh = g.GetComponent<MeshFilter>().sharedMesh;
                mc.convex = true;
            }
            var t = g.transform;
            // Parenting with worldPositionStays false before setting the values makes them
            // relative to the parent; with a null parent they are world values.
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = localPos;
            t.localRotation = localRot ?? Quaternion.identity;
            t.localScale = localScale;
            if (mat != null) g.GetComponent<Renderer>().sharedMaterial = mat;
            return g;
        }

        public static Transform Pivot(string name, Transform parent, Vector3 localPos, Quaternion? localRot = null)
        {
            // An empty transform used as a joint or anchor that child parts hang from; it has no
            // renderer or collider.
            var g = new GameObject(name).transform;
            g.SetParent(parent, false);
            g.localPosition = localPos;
            g.localRotation = localRot ?? Quaternion.identity;
            return g;
        }
    }

    public static class Effects
    {
        public static void Spark(Vector3 pos, Color c, float size = 0.6f, float life = 0.25f)
        {
            // A glowing sphere that starts shrinking at once and is destroyed after life seconds,
            // without moving.
            var g = Shapes.Make(PrimitiveType.Sphere, null, pos, Vector3.one * size, Mats.Glow(c, 4f), null, false);
            var f = g.AddComponent<Fader>();
            f.Init(life, Vector3.zero, 0f);
        }

        public static void Ring(Vector3 center, float radius, Color c, int count = 18)
        {
            var mat = Mats.Glow(c, 4f);
            for (int i = 0; i < count; i++)
            {
                // Pieces sit at even angles around the vertical axis; 18 pieces give 20° steps.
                float a0 = i * Mathf.PI * 2f / count;
                Vector3 d = new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0));
                Vector3 at = center + d * 0.5f;
                var g = Shapes.Make(PrimitiveType.Cube, null, at + Vector3.up * 0.4f,
                    new Vector3(0.35f, 0.35f, 1.2f), mat, Quaternion.LookRotation(d));
                var f = g.AddComponent<Fader>();
                // Speed is radius / 0.35 over a 0.35 s life, so each piece travels radius units
                // outward from its start half a unit from the centre; radius 6 gives about 17.1
                // units per second.
                f.Init(0.35f, d * (radius / 0.35f), 0f);
            }
        }

        public static void Explosion(Vector3 pos, float size, Color a, Color b)
        {
            // Two sparks, the larger orange one at the centre and a smaller yellow one size units
            // above, flash over the debris.
            Spark(pos, new Color(1f, 0.6f, 0.2f), 3.5f * size, 0.45f);
            Spark(pos + Vector3.up * size, new Color(1f, 0.9f, 0.5f), 2f * size, 0.3f);
            var ma = Mats.Solid(a, 0.5f, 0.4f);
            var mb = Mats.Solid(b, 0.5f, 0.4f);
            for (int i = 0; i < 10; i++)
            {
                // Debris starts scattered inside a sphere of the given size and alternates between
                // the two colours.
                Vector3 d = Random.insideUnitSphere * size;
                var g = Shapes.Make(PrimitiveType.Cube, null, pos + d,
                    Vector3.one * Random.Range(0.25f, 0.6f) * size, i % 2 == 0 ? ma : mb, Random.rotation, true);
                g.layer = 2;
                var rb = g.AddComponent<Rigidbody>();
                rb.mass = 0.5f;
                // The force origin is half a unit below pos and the upward modifier is 0.6, so
                // pieces within 6 × size are thrown outward and upward.
                rb.AddExplosionForce(14f, pos - Vector3.up * 0.5f, 6f * size, 0.6f, ForceMode.Impulse);
                var f = g.AddComponent<Fader>();
                // Debris keeps its full size for 2.5 s while it falls and tumbles, then shrinks
                // over 0.8 s and is destroyed.
                f.Init(0.8f, Vector3.zero, 2.5f);
            }
        }
    }

    public class Fader : MonoBehaviour
    {
        /// <summary>
        /// Seconds since this component began updating, counted across both the delay and the fade.
        /// </summary>
        float t;
        float delay;
        float life = 0.3f;
        Vector3 startScale;
        Vector3 velocity;

        public void Init(float lifeTime, Vector3 vel, float delaySeconds)
        {
            // The lower bound keeps the division in Update away from zero.
            life = Mathf.Max(0.01f, lifeTime);
            velocity = vel;
            delay = delaySeconds;
            // Init must come after the object's final scale is set, since the fade scales down
            // from the value recorded here.
            startScale = transform.localScale;
        }

        void Update()
        {
            t += Time.deltaTime;
            if (t < delay) return;
            // Example: delay 2.5, life 0.8 and t 2.9 give k = 0.5, so the object is at half its
            // start scale.
            float k = (t - delay) / life;
            // Movement only starts after the delay, like the shrinking.
            transform.position += velocity * Time.deltaTime;
            transform.localScale = startScale * Mathf.Clamp01(1f - k);
            if (k >= 1f) Destroy(gameObject);
        }
    }
    /// <summary>
    /// Plain ability data with no behaviour; fields left out of an initialiser keep the defaults
    /// below.
    /// </summary>
    public class AbilityDef
    {
        public string name;
        public string desc;
        public AbilityKind kind;
        public float duration;
        public bool strong;
        public float value;
        public float energy = 30f;
        public float cooldown = 10f;
        public float power = 1f;
        public float radius = 6f;
        public MechStatus status = MechStatus.Ninguno;
        public float statusDur = 4f;
    }
}
