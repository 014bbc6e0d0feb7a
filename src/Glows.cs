using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MecaBestias
{
    // Los acentos de luz, en una sola parte.
    //
    // Lo que varía de una pieza a otra es sólo el ritmo y el latido mínimo, así que se pasa de parámetros
    // y los materiales iguales salen compartidos (menos llamadas de dibujo).
    //
    // El resplandor: con post proceso se reparte por la cámara que lo pide.
    public static class Glows
    {
        public const float BloomThreshold = 1.25f;
        public const float BloomIntensity = 0.7f;

        static Volume volume;

        // Los materiales iguales se comparten (cache y pulseCache). El pulso anima en runtime
        // _EmissionColor/_BaseColor con temporizador propio (Pulser), cada uno con su fase.
        static readonly List<Beat> beats = new List<Beat>();
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();
        static readonly Dictionary<(Material m, float speed, float min), Material> pulseCache
            = new Dictionary<(Material, float, float), Material>();

        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        static readonly int BaseId = Shader.PropertyToID("_BaseColor");

        class Beat
        {
            public Material m;
            public Color baseColor;
            public int prop;
            public float speed;
            public float min;
            public float phase;
        }

        // Reinicio de entrada: estas caches son estaticas y podian quedarse con objetos destruidos.
        // SOLO se deja nula la referencia (no se destruye nada: son compartidos).
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            volume = null;
            beats.Clear();
            cache.Clear();
            pulseCache.Clear();
            // The pulser object is not destroyed here. The next Add sees a null reference and
            // creates a new one.
            pulser = null;
        }

        // Enciende el post proceso en la cámara y crea una sola vez el volumen global con el resplandor.
        public static void Bloom(Camera cam)
        {
            if (cam == null) return;
            var add = cam.GetUniversalAdditionalCameraData();
            if (add != null) add.renderPostProcessing = true;
            // The camera flag is set on every call. The global volume is built only once and
            // shared by every camera that asks.
            if (volume != null) return;
            var go = new GameObject("Resplandor");
            // DontDestroyOnLoad throws outside play mode, so in the editor the object stays in the
            // open scene.
            if (Application.isPlaying) Object.DontDestroyOnLoad(go);
            volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 10;
            var p = ScriptableObject.CreateInstance<VolumeProfile>();
            var b = p.Add<Bloom>(true);
            b.threshold.value = BloomThreshold;
            b.intensity.value = BloomIntensity;
            b.scatter.value = 0.6f;
            b.highQualityFiltering.value = false;
            volume.sharedProfile = p;
        }

        // Un material de energía que late, compartido por cuantas piezas piden el mismo tono y ritmo.
        public static Material Energy(Color c, float strength = 1.8f, float speed = 0.5f, float min = 0.6f)
        {
            // The RGB hex always has six characters, so the strength after it cannot merge into
            // it. Alpha is not part of the key.
            string key = "E" + ColorUtility.ToHtmlStringRGB(c) + strength + "_" + speed + "_" + min;
            // A cached material destroyed elsewhere compares equal to null, so it is rebuilt
            // rather than returned.
            if (cache.TryGetValue(key, out var cached) && cached != null) return cached;
            var m = Mats.Additive(new Color(c.r * strength, c.g * strength, c.b * strength, 1f));
            int prop = BaseId;
            // Only a material named MB_Luz is pulsed in place on _BaseColor. Any other result is
            // cloned and pulsed on _EmissionColor.
            if (m.name != "MB_Luz")
            {
                // No es el material de la luz: es el de la superficie, y no se le puede tocar el compartido.
                m = new Material(m);
                prop = EmissionId;
            }
            m.name = "MB_Energia";
            Add(m, prop, speed, min);
            cache[key] = m;
            return m;
        }

        // Un clon del mismo material que late: el material compartido no se toca.
        public static Material Pulse(Material src, float speed = 0.35f, float min = 0.65f)
        {
            if (src == null) return null;
            var key = (src, speed, min);
            if (pulseCache.TryGetValue(key, out var cached) && cached != null) return cached;
            var m = new Material(src);
            m.name = src.name + "_Late";
            // Emission is pulsed only if some channel is above 0.01. Otherwise the base color is
            // scaled. For example, black emission falls back to _BaseColor.
            int prop = m.HasProperty(EmissionId) && m.GetColor(EmissionId).maxColorComponent > 0.01f ? EmissionId : BaseId;
            Add(m, prop, speed, min);
            pulseCache[key] = m;
            return m;
        }

        static void Add(Material m, int prop, float speed, float min)
        {
            // A material lacking the property is still returned and cached, but it never animates.
            if (!m.HasProperty(prop)) return;
            // The random phase starts each material at a different point in its cycle, so equal
            // rhythms don't beat in step.
            beats.Add(new Beat { m = m, prop = prop, baseColor = m.GetColor(prop), speed = speed, min = min, phase = Random.value });
            if (pulser == null)
            {
                var go = new GameObject("LucesQueLaten");
                if (Application.isPlaying) Object.DontDestroyOnLoad(go);
                pulser = go.AddComponent<Pulser>();
            }
        }

        internal static void Tick(float t)
        {
            // Al revés: si el material de un pulso se ha ido, se quita sin arrastrar a los demás.
            for (int i = beats.Count - 1; i >= 0; i--)
            {
                var b = beats[i];
                if (b.m == null) { beats.RemoveAt(i); continue; }
                // amt swings between min and 1. With min 0.6, sin -1 gives 0.6 and sin 1 gives 1.
                // Speed is cycles per second, so 0.5 means one beat every 2 seconds.
                float amt = Mathf.Lerp(b.min, 1f, 0.5f + 0.5f * Mathf.Sin((t * b.speed + b.phase) * Mathf.PI * 2f));
                // Alpha is put back so only brightness pulses, not transparency.
                var c = b.baseColor * amt; c.a = b.baseColor.a;
                b.m.SetColor(b.prop, c);
            }
        }

        static Pulser pulser;
        public class Pulser : MonoBehaviour
        {
            void Update() { Tick(Time.time); }
        }
    }
}
