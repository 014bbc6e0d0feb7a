using UnityEngine;
using System.Collections.Generic;
using System.IO;

namespace MecaBestias
{
    /// <summary>
    /// Biblioteca de imágenes PNG/JPG que viven en
    /// Assets/MecaBestias/Resources/MecaBestiasArt/.
    ///
    /// Se cargan con Resources o, si aún no están importadas, leyendo el archivo
    /// directamente; se guardan en caché. Si un archivo no existe, Get() devuelve
    /// null y la interfaz dibuja sin imagen.
    /// </summary>
    public static class ArtLibrary
    {
        private const string Folder = "MecaBestiasArt/";

        // Nombres de recurso (sin extensión). Los PNG viven en Resources/MecaBestiasArt/.
        public const string TitleArt      = "portada";
        public const string TownBackground = "fondo_pueblo";
        public const string RuinsBackground = "fondo_ruinas";
        public const string EvolutionArt  = "evolucion_colmillo";
        public const string Credits       = "icono_creditos";
        public const string Fragment      = "icono_fragmento";
        public const string AncientCore   = "icono_nucleo";
        public const string Sync          = "icono_sincronia";
        public const string ShadowCoin    = "icono_shadow";
        public const string Shield        = "icono_escudo";
        public const string PilotPortrait = "piloto_retrato";
        public const string PilotSmile    = "piloto_sonrisa";
        public const string PilotBody     = "piloto_cuerpo";   // sin fondo

        // Proporciones ancho/alto de las imágenes (para encajarlas sin deformarlas).
        public const float PilotBodyAspect = 0.3132037f;  // 600x1915
        public const float WideAspect      = 1.7768332f;  // 16:9
        public const float PortraitAspect  = 1.5f;        // 3:2
        public const float SquareAspect    = 1.0f;

        /// <summary>
        /// A texture Unity has destroyed compares equal to null, so Get loads it again instead of
        /// serving it.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        // Recuerdo de las búsquedas sin resultado: sin esto, cada petición de una
        // imagen que falta pagaba el recorrido entero (Resources y un File.Exists
        // por cada extensión) en cada fotograma.
        private static readonly Dictionary<string, float> missingRetry = new Dictionary<string, float>();

        // Los statics viven en el dominio de Mono: con Domain Reload desactivado
        // sobreviven al play-pause y habrían servido texturas destruidas al 2.º play.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs before the first scene loads on each play, even with domain reload off.
            cache.Clear();
            missingRetry.Clear();
            reported = false;
        }

        /// <summary>Textura con ese nombre, o null si no existe.
        /// Una búsqueda fallida no se repite hasta pasados unos segundos.</summary>
        public static Texture2D Get(string name)
        {
            if (cache.TryGetValue(name, out var cached) && cached != null) return cached;
            // Real time, so retries still happen while the game is paused.
            if (missingRetry.TryGetValue(name, out float retryAt) && Time.realtimeSinceStartup < retryAt) return null;

            Texture2D tex = Load(name);
            if (tex != null) { cache[name] = tex; missingRetry.Remove(name); }
            else
            {
                missingRetry[name] = Time.realtimeSinceStartup + 3f;   // reintenta al poco de regenerarse
                // Only the first missing image of a play session is logged. ResetStatics rearms
                // the warning.
                if (!reported)
                {
                    reported = true;
                    Debug.LogWarning("[MecaBestias] No se encontró la imagen 'Resources/" + Folder + name + "'. Revisa que exista la carpeta Assets/MecaBestias/Resources/MecaBestiasArt.");
                }
            }
            return tex;
        }
        private static bool reported;

        private static Texture2D Load(string name)
        {
            // 1) Resources, como Texture2D.
            Texture2D tex = Resources.Load<Texture2D>(Folder + name);
            if (tex != null) return tex;

            // 2) Resources sin tipo.
            tex = Resources.Load(Folder + name) as Texture2D;
            if (tex != null) return tex;

            // 3) El archivo en la carpeta de assets, aunque la textura aún no esté
            //    importada (PNG y JPG).
            string dir = Path.Combine(Application.dataPath, "MecaBestias/Resources/" + Folder);
            // PNG is tried before JPG.
            foreach (string ext in new[] { ".png", ".jpg" })
            {
                string path = Path.Combine(dir, name + ext);
                if (!File.Exists(path)) continue;
                try
                {
                    // The 2×2 size is a placeholder. LoadImage resizes the texture to the image.
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (ImageConversion.LoadImage(t, File.ReadAllBytes(path)))
                    {
                        t.name = name;
                        // Clamp keeps the edges from wrapping around when the image is drawn in
                        // the interface.
                        t.wrapMode = TextureWrapMode.Clamp;
                        t.filterMode = FilterMode.Bilinear;
                        return t;
                    }
                }
                catch (System.Exception e) { Debug.LogWarning("[MecaBestias] No se pudo leer " + path + ": " + e.Message); }
            }
            return null;
        }

        /// <summary>Retrato del personaje (grande).</summary>
        public static Texture2D Portrait(string speciesId)
        {
            if (MeshyBeasts.Enabled)
            {
                // Con las imágenes generadas se usa la foto de la forma base; si no, el retrato.
                Texture2D photo = Get("foto_" + speciesId + "_normal");
                if (photo != null) return photo;
            }
            return Get("retrato_" + speciesId);
        }

        // Nombre de la forma actual de la bestia: evolución, armadura con imagen propia o normal.
        public static string FormOf(BeastData d)
        {
            if (d == null) return "normal";
            // Evolved forms are o0 to o2, whatever the stored route.
            if (d.evolved) return "o" + Mathf.Clamp(d.evoRoute, 0, 2);
            ArmorDef ad = Catalog.GetArmor(d.armorId);
            string vid = ad != null ? ad.VisualId : "std";
            // An armor gets its own form only if its visual id is not "std" and appears in
            // Forge.ArmorBases. Anything else counts as the normal form.
            return (vid != "std" && System.Array.IndexOf(Forge.ArmorBases, vid) >= 0) ? "arm_" + vid : "normal";
        }

        /// <summary>Imagen de la especie en una forma; si no existe, el retrato.</summary>
        public static Texture2D FormImage(string speciesId, string form)
        {
            if (MeshyBeasts.Enabled)
            {
                Texture2D t = Get("foto_" + speciesId + "_" + form);
                if (t != null) return t;
            }
            // Portrait may itself return the base photo before the plain portrait.
            return Portrait(speciesId);
        }

        /// <summary>Imagen de una armadura: con especie, la foto de la bestia con esa armadura.</summary>
        public static Texture2D Armor(string armorId, string speciesId = null)
        {
            if (MeshyBeasts.Enabled && !string.IsNullOrEmpty(speciesId))
            {
                ArmorDef a = Catalog.GetArmor(armorId);
                string vid = a != null ? a.VisualId : "std";
                // The standard armor shows the base form and never looks for an armor image.
                if (vid == "std") return FormImage(speciesId, "normal");      // la estándar = forma base
                Texture2D t = Get("foto_" + speciesId + "_arm_" + vid);
                if (t != null) return t;
            }
            // With no species given, the standard armor shows the "colmillo" portrait.
            if (armorId == "std") return Portrait(speciesId ?? "colmillo");   // reserva
            return Get("armadura_" + armorId);
        }

        public static Texture2D WeaponIcon(WeaponType t)
        {
            switch (t)
            {
                case WeaponType.Laser:   return Get("icono_laser");
                case WeaponType.Missile: return Get("icono_misiles");
                case WeaponType.Rail:    return Get("icono_riel");
                default:                 return Get("icono_pulso");
            }
        }

        public static Texture2D SlotIcon(PartSlot s)
        {
            switch (s)
            {
                case PartSlot.Engine:    return Get("icono_motor");
                case PartSlot.Plate:     return Get("icono_blindaje");
                case PartSlot.Generator: return Get("icono_generador");
                // Any other slot falls back to the pulse icon.
                default:                 return Get("icono_pulso"); // icono de reserva
            }
        }

        /// <summary>Icono de una pieza: las armas por tipo, el resto por ranura.</summary>
        public static Texture2D PartIcon(PartDef p)
        {
            if (p == null) return null;
            return p.slot == PartSlot.Weapon ? WeaponIcon(p.weaponType) : SlotIcon(p.slot);
        }

        /// <summary>Imagen de la bestia en su forma actual; si no hay foto, el arte
        /// de evolución o el retrato de la especie.</summary>
        public static Texture2D BeastImage(BeastData d, out float aspect)
        {
            // Photos and portraits are reported at 3:2. Only the evolution art is square.
            aspect = PortraitAspect;
            if (MeshyBeasts.Enabled && d != null)
            {
                // Forma actual; si no existe, la forma base de la especie.
                Texture2D img = Get("foto_" + d.speciesId + "_" + FormOf(d));
                if (img == null) img = Get("foto_" + d.speciesId + "_normal");
                if (img != null) return img;
            }
            // With generated images off, a missing beast gives no image at all.
            if (d == null) return null;
            if (d.evolved && d.speciesId == "colmillo")
            {
                Texture2D t = Get(EvolutionArt);
                if (t != null) { aspect = SquareAspect; return t; }
            }
            aspect = PortraitAspect;
            return Portrait(d.speciesId);
        }
    }
}
