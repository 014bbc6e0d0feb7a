/*
 * Replaces a beast's procedural body with an imported model and keeps the BeastRig bones that
 * animate it. Attach measures the visible procedural renderers and picks the model id: evolution,
 * armour or the species base. It then takes one of three paths: it instantiates the skinned
 * prefab; or it instantiates the species base and gives it a mesh remapped onto that skeleton
 * (BorrowedMesh); or it builds a skinned mesh bound to the procedural bones (AutoRig). The result
 * is scaled and placed into the procedural box, and leftover procedural pieces are seated and
 * reparented to the new bones. An animation driver then receives corrected clips and ground
 * heights, sampled with the pose and skinning helpers further down. Static dictionaries keyed by
 * model id or Mesh hold prefabs, textures, materials, derived meshes and clips shared by all
 * beasts, and several environment variables switch single steps on or off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using PoseMap = System.Collections.Generic.Dictionary<UnityEngine.Transform, System.ValueTuple<UnityEngine.Vector3, UnityEngine.Quaternion, UnityEngine.Vector3>>;

namespace MecaBestias
{
    /// <summary>
    /// Criaturas modeladas con Meshy: sustituyen la carrocería procedural manteniendo el <see cref="BeastRig"/>
    /// —huesos, patas, colas y pinzas— para animarse. Los modelos sin esqueleto propio se cosen a los huesos del rig
    /// o toman prestado el esqueleto de la base de su especie.
    /// </summary>
    public static class MeshyBeasts
    {
        /// <summary>
        /// Master switch read by Has(SpeciesDef), Preload and AttachWeapon; when false, Attach
        /// returns null and the beast keeps its procedural body. ResetStatics recomputes it at each
        /// play start.
        /// </summary>
        public static bool Enabled = true;

        // Con la recarga de dominio desactivada los estáticos sobreviven entre ejecuciones del editor:
        // las cachés se vacían en cada play y el interruptor se relee del entorno.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // These caches hold Unity objects and null markers built in an earlier run; emptying
            // them makes the next lookup reload from Resources and rebuild derived meshes,
            // materials and clips.
            prefabs.Clear(); textures.Clear(); mats.Clear(); borrowed.Clear(); skin.Clear(); sewn.Clear();
            sinDisco.Clear(); tops.Clear(); quiet.Clear();
            // Only the exact value "1" turns the models off; an unset variable or any other value
            // leaves them on.
            Enabled = Environment.GetEnvironmentVariable("MB_SIN_MESHY") != "1";
        }
        /// <summary>
        /// Keyed by model id: species base, "&lt;id&gt;_oN", "&lt;id&gt;_arm_X" or a weapon piece
        /// such as "arma_base". A null value is cached too, so an id without a prefab is asked of
        /// Resources only once per run.
        /// </summary>
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Filled together with prefabs by Prefab, holding the "&lt;id&gt;_color" texture or null;
        /// MaterialFor and PutPiece fall back to a plain coloured material when the entry is null
        /// or absent.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by the composite string built in MaterialFor, so beasts with the same model,
        /// recolour and wild tint share one material instance.
        /// </summary>
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        /// <summary>Vértices y pesos de un skinned mesh (uno de cada dos), leídos una vez por malla y guardados en caché.</summary>
        class SkinData { public Vector3[] v; public BoneWeight[] w; public Matrix4x4[] bind; }
        /// <summary>
        /// Keyed by the shared Mesh asset. A null value records a mesh whose weight array is empty
        /// or shorter than its vertex array, so callers fall back to renderer bounds without
        /// reading it again.
        /// </summary>
        static readonly Dictionary<Mesh, SkinData> skin = new Dictionary<Mesh, SkinData>();
        /// <summary>
        /// Meshes built by AutoRig, keyed by model id, rig bone count and the procedural box size
        /// and centre; beasts with the same key share one Mesh and only get their own
        /// SkinnedMeshRenderer and bone array.
        /// </summary>
        static readonly Dictionary<string, Mesh> sewn = new Dictionary<string, Mesh>();
        /// <summary>Tinte de las criaturas salvajes en vez del gris por defecto.</summary>
        public static Color? WildTint;

        /// <summary>Puntos de empuje de los chorros de la armadura alada (<c>_arm_viento</c>) por especie, en fracciones de la
        /// caja del modelo: x desplazamiento lateral, y altura, z largo; w tamaño del halo.</summary>
        static readonly Dictionary<string, Vector4[]> JetSpots = new Dictionary<string, Vector4[]> {
            { "garra", new[] { new Vector4(0.72f, 0.550f, 0.29f, 0.045f) } },
            { "coloso", new[] { new Vector4(0.68f, 0.570f, 0.16f, 0.070f) } },
            { "colmillo", new[] { new Vector4(0.62f, 0.670f, 0.27f, 0.050f) } },
            { "navaja", new[] { new Vector4(0.79f, 0.650f, 0.33f, 0.055f) } },
            { "igneo", new[] { new Vector4(0.80f, 0.560f, 0.31f, 0.050f) } },
            { "escarcha", new[] { new Vector4(0.64f, 0.690f, 0.24f, 0.030f), new Vector4(0.64f, 0.620f, 0.24f, 0.030f) } },
            { "umbra", new[] { new Vector4(0.72f, 0.610f, 0.26f, 0.045f) } },
            { "cefiro", new[] { new Vector4(0.70f, 0.480f, 0.30f, 0.050f) } },
            { "marea", new[] { new Vector4(0.51f, 0.530f, 0.33f, 0.050f) } },
            { "astado", new[] { new Vector4(0.71f, 0.470f, 0.09f, 0.035f) } },
            { "espejismo", new[] { new Vector4(0.50f, 0.530f, 0.35f, 0.040f) } },
            { "brasero", new[] { new Vector4(0.29f, 0.520f, 0.215f, 0.025f), new Vector4(0.29f, 0.460f, 0.215f, 0.025f) } },
            { "tempano", new[] { new Vector4(0.72f, 0.420f, 0.19f, 0.045f) } },
            { "aguijon", new[] { new Vector4(0.48f, 0.460f, 0.10f, 0.040f) } },
        };
        /// <summary>Eje de los chorros en fracciones de la semianchura desde el centro de la caja, para las especies
        /// en las que no vale el de la cadera.</summary>
        static readonly Dictionary<string, float> JetAxis = new Dictionary<string, float> {
            { "brasero", 0.315f },
        };

        /// <summary>
        /// Meshes built by BorrowedMesh, keyed by model id alone: the first base mesh and bone set
        /// a model is fitted to decide the mesh every later beast with that id receives.
        /// </summary>
        static readonly Dictionary<string, Mesh> borrowed = new Dictionary<string, Mesh>();
        /// <summary>Modelos cuyo esqueleto propio recorre las patas al revés: se reaprovechan los huesos de la base de su especie.</summary>
        static readonly HashSet<string> ReversedRig = new HashSet<string> { "cefiro_o0" };
        /// <summary>Modelos cuyo esqueleto se presta entero de la base de su especie.</summary>
        static readonly HashSet<string> BorrowsRig = new HashSet<string>();
        /// <summary>
        /// Cache entry for SeatWeapons: p holds every vertex skinned into rig.model space, tri the
        /// triangle list, and escala and lugar the localScale and localPosition of rig.meshy when p
        /// was built, so a change in placement forces a rebuild.
        /// </summary>
        class TopData { public Vector3[] p; public int[] tri; public Vector3 escala; public Vector3 lugar; }
        /// <summary>
        /// Keyed by the shared Mesh, so a later beast with the same mesh and the same model
        /// placement reuses the skinned positions computed for an earlier one.
        /// </summary>
        static readonly Dictionary<Mesh, TopData> tops = new Dictionary<Mesh, TopData>();
        /// <summary>
        /// Turret base meshes with the bottom disc cut away, keyed by source Mesh; a source that
        /// would keep too few triangles maps to itself.
        /// </summary>
        static readonly Dictionary<Mesh, Mesh> sinDisco = new Dictionary<Mesh, Mesh>();

        /// <summary>Especies que reposan de pie, con clips corregidos a partir de la pose modelada.
        /// MB_DE_PIE manda: todas, ninguna o las que nombre separadas por comas.</summary>
        static readonly HashSet<string> StandingIdle = new HashSet<string> { "coloso", "igneo", "escarcha", "tempano", "astado", "espejismo", "cefiro", "marea", "brasero" };
        /// <summary>Clips corregidos por modelo: [0] reposo · [1] paseo · [2] carrera.</summary>
        static readonly Dictionary<string, AnimationClip[]> quiet = new Dictionary<string, AnimationClip[]>();
        /// <summary>Fracción (0-1) del salto de la carrera que se conserva en las criaturas de pie.</summary>
        const float LeapKeep = 0.25f;
        /// <summary>Fuerza con la que el galope corregido conserva el movimiento del clip original.</summary>
        const float GallopGain = 0.6f;

        /// <summary>Alturas de apoyo de un modelo en cada clip, muestreadas por fotograma.</summary>
        public class GroundData { public float[] idle, walk, run, dead; public float jump; }
        /// <summary>
        /// Keyed by "&lt;id&gt;|&lt;idle clip&gt;|&lt;walk clip&gt;". A null value marks a model
        /// whose heights could not be measured, and Ground then returns without trying again.
        /// </summary>
        static readonly Dictionary<string, GroundData> grounds = new Dictionary<string, GroundData>();

        /// <summary>Altura del suelo en el espacio del modelo.</summary>
        public const float FloorModelY = -0.05f;

        /// <summary>
        /// Returns cached samples taking every second vertex: for 5 vertices n = 3 and indices 0, 2
        /// and 4 are kept. Bind poses are kept whole because bone indices refer to them. The
        /// callers in this class check that the mesh is readable before calling.
        /// </summary>
        static SkinData Skin(Mesh mesh)
        {
            if (skin.TryGetValue(mesh, out var sd)) return sd;
            var v = mesh.vertices;
            var w = mesh.boneWeights;
            // Null is cached for this case as well, so the length check runs once per mesh.
            if (w.Length < v.Length || v.Length == 0) { skin[mesh] = null; return null; }
            int n = (v.Length + 1) / 2;
            sd = new SkinData { v = new Vector3[n], w = new BoneWeight[n], bind = mesh.bindposes };
            for (int i = 0, j = 0; i < v.Length; i += 2, j++) { sd.v[j] = v[i]; sd.w[j] = w[i]; }
            skin[mesh] = sd;
            return sd;
        }

        static Material MaterialFor(SpeciesDef sp, string id, Color prim, bool wild)
        {
            // An id never passed through Prefab has no entry and is treated like one whose texture
            // did not load.
            if (!textures.TryGetValue(id, out Texture2D tex)) tex = null;
            // Sólo se recolorea la textura si el color pedido no es el natal y la criatura no es salvaje.
            bool recolor = !wild && !Similar(prim, sp.primary);
            // Wild beasts get a greyish tint over their texture unless WildTint overrides it; tame
            // beasts use white, which leaves the texture as it is.
            Color tintC = wild ? new Color(0.66f, 0.62f, 0.58f) : Color.white;
            if (wild && WildTint.HasValue) tintC = WildTint.Value;
            // Example: a tame "garra" in its natal colour gives "garra_orig_"; the same model wild
            // with no WildTint gives "garra_orig_w"; a tame one recoloured to pure red gives
            // "garra_FF0000_". Because the tint is part of the key, changing WildTint creates new
            // materials instead of altering cached ones.
            string key = id + "_" + (recolor ? ColorUtility.ToHtmlStringRGB(prim) : "orig") + "_" + (wild ? "w" + (WildTint.HasValue ? ColorUtility.ToHtmlStringRGB(WildTint.Value) : "") : "");
            // A destroyed material compares equal to null in Unity, so such an entry is rebuilt
            // rather than returned.
            if (mats.TryGetValue(key, out Material m) && m != null) return m;
            // The flat material takes prim directly, so the wild tint plays no part when the model
            // has no texture.
            if (tex == null) { m = Mats.Solid(prim, 0.15f, 0.3f); }  // sin mapa: color plano
            else
            {
                // Recolouring maps from the species natal primary to prim; each new key runs
                // Recolor again and creates another texture.
                m = Mats.TexturedLit(recolor ? Recolor(tex, sp.primary, prim) : tex, tintC, 0.25f, 0.35f);
            }
            mats[key] = m;
            return m;
        }

        /// <summary>Traslada el color de una superficie a otra conservando luz y sombra: el tono de cada píxel cercano al
        /// color de origen pasa al de destino, con saturación y valor escalados en la misma proporción. La textura se lee
        /// a través de un RenderTexture temporal, así vale aunque no sea legible.</summary>
        internal static Texture2D Recolor(Texture2D src, Color from, Color to)
        {
            // Width and height of the new texture follow the source, so the UV layout of the model
            // is unchanged.
            int w = src.width, h = src.height;
            // Blitting into a temporary sRGB render target and reading it back with ReadPixels
            // works on GPU-only textures that GetPixels could not read.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render target is saved here and restored after the read, so code that
            // relies on RenderTexture.active is left as it found it.
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = src.name + "_pintada", wrapMode = TextureWrapMode.Clamp };
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color.RGBToHSV(from, out float fh, out float fs, out float fv);
            Color.RGBToHSV(to, out float th, out float ts, out float tv);
            // Saturation and value scale by the ratio of target to source, with the source floored
            // at 0.05 so a near-grey source cannot blow up the factor. Example: from s 0.5, v 0.8
            // to s 0.25, v 0.4 gives ks = kv = 0.5, so a pixel at s 0.6, v 0.9 becomes s 0.3, v
            // 0.45.
            float ks = ts / Mathf.Max(0.05f, fs), kv = tv / Mathf.Max(0.05f, fv);
            var px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                var p = px[i];
                Color.RGBToHSV(p, out float h0, out float s0, out float v0);
                // Hue is circular, so the distance wraps: hues 0.95 and 0.02 differ by 0.93
                // directly but by 0.07 around the wheel, and 0.07 is kept.
                float dd = Mathf.Abs(h0 - fh); dd = Mathf.Min(dd, 1f - dd);
                // Full weight up to a hue distance of 0.04, fading to zero at 0.075; saturation
                // below 0.25 gets no weight and reaches full weight at 0.40, so greys and whites
                // keep their colour. Example: distance 0.055 gives 0.571 and saturation 0.3 gives
                // 0.333, for a weight of about 0.19.
                float wgt = Mathf.Clamp01((0.075f - dd) / 0.035f) * Mathf.Clamp01((s0 - 0.25f) / 0.15f);
                if (wgt <= 0f) continue;
                // Only the hue is replaced outright; saturation and value keep the pixel's own
                // shading, scaled by ks and kv and clamped to 0..1.
                Color c = Color.HSVToRGB(th, Mathf.Clamp01(s0 * ks), Mathf.Clamp01(v0 * kv));
                // A partial weight blends between the original pixel and the recoloured one, which
                // softens the border of the recoloured area.
                px[i] = Color32.Lerp(p, (Color32)c, wgt);
                px[i].a = p.a;  // el tinte no toca el alfa
            }
            tex.SetPixels32(px);
            // Apply(true, true) rebuilds the mipmaps and drops the CPU copy, so the returned
            // texture cannot be read again with GetPixels.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Sum of absolute RGB differences, alpha ignored. Example: (0.50, 0.20, 0.10) against
        /// (0.51, 0.21, 0.11) sums to 0.03 and counts as the same colour; moving two channels by
        /// 0.03 each gives 0.06 and counts as different.
        /// </summary>
        static bool Similar(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.05f;

        /// <summary>
        /// True whenever a prefab loads for this exact id; unlike Has(SpeciesDef) it does not look
        /// at Enabled.
        /// </summary>
        public static bool Has(string id) => Prefab(id) != null;

        static GameObject Prefab(string id)
        {
            // Both the prefab "Meshy/<id>/<id>" and the texture "Meshy/<id>/<id>_color" are loaded
            // on the first request only and cached even when null, so a textures entry exists
            // whenever a prefabs entry does.
            if (!prefabs.TryGetValue(id, out var p)) {
                p = Resources.Load<GameObject>("Meshy/" + id + "/" + id);
                prefabs[id] = p;
                textures[id] = Resources.Load<Texture2D>("Meshy/" + id + "/" + id + "_color");
            }
            return p;
        }

        /// <summary>Carga por adelantado los modelos de cada especie y lee sus pesos, y carga las piezas de las armas,
        /// para no pagarlo al montar la primera criatura en juego.</summary>
        public static void Preload()
        {
            // With the switch off nothing is loaded, matching Has(SpeciesDef), which then reports
            // no model.
            if (!Enabled) return;
            foreach (var sp in Catalog.Species)
            {
                var pre = sp != null ? Prefab(sp.id) : null;
                var smrModelo = pre != null ? pre.GetComponentInChildren<SkinnedMeshRenderer>() : null;
                // Only readable meshes are sampled, because Skin reads vertices and weights on the
                // CPU; others are left to the renderer-bounds fallback at use time.
                if (smrModelo != null && smrModelo.sharedMesh != null && smrModelo.sharedMesh.isReadable) Skin(smrModelo.sharedMesh);
            }
            // The weapon pieces AttachWeapon may use; only their prefabs and textures are cached
            // here, since they are not skinned.
            foreach (var pre in new[] { "arma_base", "arma_pulso", "arma_laser", "arma_misiles", "arma_riel" })
                Prefab(pre);
        }

        /// <summary>Si esta criatura tiene su modelo. Sin él —o con el interruptor apagado— se queda la
        /// procedural con el color de identidad de siempre.</summary>
        public static bool Has(SpeciesDef sp) => Enabled && sp != null && Prefab(sp.id) != null;

        /// <summary>Modelo de una evolución (id_oN) o de una armadura (id_arm_X) si existe; si no, el de la especie.</summary>
        public static string ModelId(SpeciesDef sp, int evoRoute, string armorVisual = null)
        {
            // An evolution route takes priority over armour: with sp.id "garra" and evoRoute 1 the
            // result is "garra_o1" if that prefab exists, otherwise "garra", and armorVisual is
            // never consulted.
            if (evoRoute >= 0) { string id = sp.id + "_o" + evoRoute; return Prefab(id) != null ? id : sp.id; }
            // "std", null and empty all mean plain body, which falls through to the base id.
            if (!string.IsNullOrEmpty(armorVisual) && armorVisual != "std")
            {
                string id = sp.id + "_arm_" + armorVisual;
                if (Prefab(id) != null) return id;
            }
            return sp.id;   // sin armadura pintada: el cuerpo de la base
        }

        /// <summary>Si el modelo montado es una armadura.</summary>
        public static bool IsArmorModel(BeastRig rig) => rig != null && rig.meshy != null && rig.meshy.name.Contains("_arm_");

        /// <summary>Si el modelo montado es el de una evolución (o_0/o_1/o_2).</summary>
        public static bool IsOmegaModel(BeastRig rig)
        {
            if (rig == null || rig.meshy == null) return false;
            string n = rig.meshy.name;
            // Matches on the suffix of the object name, which Attach and AutoRig set to "Meshy_"
            // plus the model id; only routes 0 to 2 are recognised.
            return n.EndsWith("_o0") || n.EndsWith("_o1") || n.EndsWith("_o2");
        }

        /// <summary>Cuelga el modelo como hijo del modelo procedural, encaja su caja con la del procedural y
        /// oculta éste. Devuelve el transform de la malla o null si no se pudo: el procedural conserva entonces
        /// sus renderers.</summary>
        public static Transform Attach(SpeciesDef sp, BeastRig rig, Color prim, bool wild, int evoRoute = -1, string armorVisual = null, string model = null)
        {
            // Requires Enabled and a prefab for the species base id, so an evolution or armour
            // model is never used for a species that has no base model.
            if (!Has(sp) || rig == null || rig.model == null) return null;
            // Modelo ya decidido por quien llama, si existe; si no, el de la evolución o la armadura.
            string idModelo = !string.IsNullOrEmpty(model) && Prefab(model) != null ? model : ModelId(sp, evoRoute, armorVisual);
            bool esArmadura = idModelo.Contains("_arm_");
            // Las armaduras conservan el color natal de la especie.
            if (esArmadura) prim = sp.primary;
            // Evolution-only procedural parts are hidden whenever a non-base model is used, before
            // the body box is measured.
            if (idModelo != sp.id)   // el cuerpo del modelo va con las evoluciones
                foreach (var r in rig.evoRenderers) if (r != null) r.forceRenderingOff = true;
            // The rig's own body list is preferred; without one every renderer under the model,
            // inactive ones included, is treated as body.
            var renderers = rig.bodyRenderers.Count > 0 ? rig.bodyRenderers.ToArray() : rig.model.GetComponentsInChildren<Renderer>(true);
            // Caja de lo que ve la cámara, sin partículas ni estelas.
            Bounds bounds = default;
            bool any = false;
            foreach (var r in renderers)
            {
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;   // estelas y llamas no construyen la caja del visual
                // RBounds gives each box in rig.model space, so the union is the procedural visual
                // in the same frame the new model is fitted into.
                var b = RBounds(rig.model, r);
                if (!any) { bounds = b; any = true; } else bounds.Encapsulate(b);
                // Each measured renderer is hidden at once; only the AutoRig failure branch below
                // turns them back on.
                r.forceRenderingOff = true;
            }
            // No body renderer has been hidden at this point, so returning null leaves the
            // procedural body visible.
            if (!any) return null;
            var prefab = Prefab(idModelo);
            // Modelo sin skin propio o con el esqueleto al revés: se instancia la base de su especie y se le pone esta malla.
            bool rigPrestado = idModelo != sp.id && (idModelo != model || BorrowsRig.Contains(idModelo))
                               && (prefab.GetComponentInChildren<SkinnedMeshRenderer>() == null || ReversedRig.Contains(idModelo))
                               && Prefab(sp.id) != null && Prefab(sp.id).GetComponentInChildren<SkinnedMeshRenderer>() != null;
            // The base prefab is used when the model is not the base, was not passed in by the
            // caller (unless listed in BorrowsRig), lacks a skinned renderer or is listed in
            // ReversedRig, and the base has one. Example: "cefiro_o0" reached through evoRoute 0
            // has model null and is in ReversedRig, so "cefiro" is instantiated even though the
            // evolution prefab may be skinned.
            var inst = UnityEngine.Object.Instantiate(rigPrestado ? Prefab(sp.id) : prefab, rig.model, false);
            // The name carries the model id; IsArmorModel, IsOmegaModel and SeatShift read it back
            // through rig.meshy.
            if (inst != null) inst.name = "Meshy_" + idModelo;
            var tr = inst.transform;
            // The instance starts at the rig.model origin with identity rotation and unit scale,
            // so every measurement below is relative to that frame.
            tr.localPosition = Vector3.zero; tr.localRotation = Quaternion.identity; tr.localScale = Vector3.one;
            var smr = inst.GetComponentInChildren<SkinnedMeshRenderer>();
            // The borrowed mesh keeps the base instance's bone array; esArmadura selects
            // BorrowedMesh's uniform fit and full weight cleanup. If BorrowedMesh returns null,
            // the base mesh stays on the renderer.
            if (rigPrestado && smr != null)   // los huesos son los de su especie: malla con los pesos ya remapeados
            {
                var mine = BorrowedMesh(idModelo, prefab, smr.sharedMesh, esArmadura, smr.bones);
                if (mine != null) smr.sharedMesh = mine;
            }
            // No skinned renderer here means neither the prefab nor a borrowed base supplied one.
            // AutoRig builds its own object, so the instance only serves as a mesh source and is
            // destroyed afterwards, with DestroyImmediate outside play mode.
            if (smr == null)   // sin skin: la malla se cose a los huesos del rig procedural
            {
                var cosido = AutoRig(sp, idModelo, rig, inst, renderers, bounds, prim, wild);
                if (Application.isPlaying) UnityEngine.Object.Destroy(inst); else UnityEngine.Object.DestroyImmediate(inst);
                // Si no se pudo coser, vuelve a verse el procedural.
                if (cosido == null) { foreach (var r in renderers) if (r != null) r.forceRenderingOff = false; }
                return cosido;
            }
            // The material depends on model id and colours only, so armour and evolution models
            // get their own texture while sharing cached materials between beasts.
            smr.sharedMaterial = MaterialFor(sp, idModelo, prim, wild);
            smr.shadowCastingMode = ShadowCastingMode.On;
            // The box comes from the skinned vertices, not the renderer bounds, and is recomputed
            // after every rotation and scale change below, since it depends on the transform.
            var mb = SkinnedBounds(rig.model, smr);   // con los huesos en su postura nacida
            // Orientación: delante es +z; si la cabeza queda detrás del centro de la caja se gira media vuelta.
            var head = FindBone(tr, "head") ?? FindBone(tr, "neck1");
            // The head is looked up by the exact bone name "head", then "neck1"; without either,
            // no flip is tried.
            if (head != null && rig.model.InverseTransformPoint(head.position).z < mb.center.z) { tr.localRotation = Quaternion.Euler(0, 180, 0); mb = SkinnedBounds(rig.model, smr); }
            // Escala uniforme por el largo en la dirección de avance.
            float scale = mb.size.z > 1e-4f ? bounds.size.z / mb.size.z : 1f;
            // Example: a procedural box 2.0 long and a model 4.0 long in z give scale 0.5; a model
            // with near-zero depth keeps scale 1.
            tr.localScale = Vector3.one * scale;
            mb = SkinnedBounds(rig.model, smr);
            // The model is centred on x = 0 of rig.model rather than on the procedural box centre,
            // its lowest point goes to the procedural floor, and its z centre to the procedural
            // one. Example: bounds.min.y 0 and mb.min.y −0.3 lift it by 0.3.
            tr.localPosition += new Vector3(-mb.center.x, bounds.min.y - mb.min.y, bounds.center.z - mb.center.z);
            if (Application.isEditor && !Application.isPlaying)
                Debug.Log($"[Meshy] {sp.id} código={bounds.size} meshy={SkinnedBounds(rig.model, smr).size} escala={scale} giro={tr.localEulerAngles.y}");
            // El culling descarta la malla cuando su caja sale de pantalla: caja del hueso-raíz con holgura.
            var rootBone = smr.rootBone != null ? smr.rootBone : smr.transform;
            var lb = SkinnedBounds(rootBone, smr);
            var pad = lb.size; lb.Expand(pad.magnitude * 0.35f);
            smr.localBounds = lb;
            smr.updateWhenOffscreen = false;
            // SeatWeapons reads the scale, position and name of rig.meshy, and LeaveCorpse and
            // Follow need it, so it is set before those steps.
            rig.meshy = tr;

            // Piezas del procedural que no forman parte del cuerpo (armas, accesorios): siguen visibles y se cuelgan de los huesos del modelo.
            var keep = new HashSet<Renderer>(renderers);
            // Every ancestor of a body renderer up to rig.model; a non-body piece is cut where its
            // hierarchy branches off these nodes.
            var bodyNodes = new HashSet<Transform>();   // nodos que llevan a los renderers del cuerpo
            foreach (var r in renderers)
                if (r != null)
                    for (var t = r.transform; t != null && t != rig.model; t = t.parent) bodyNodes.Add(t);
            var other = new List<Transform>();
            foreach (var r in rig.model.GetComponentsInChildren<Renderer>(true))
                if (r != null && !keep.Contains(r) && !r.transform.IsChildOf(tr)) {
                    // Each renderer that is neither body nor part of the new model climbs until
                    // its parent is rig.model or a body node; that ancestor stands for the whole
                    // piece, so a multi-part weapon moves as one unit.
                    var t = r.transform;                       // sube al antepasado que cuelga del cuerpo: la pieza entera
                    while (t.parent != null && t.parent != rig.model && !bodyNodes.Contains(t.parent)) t = t.parent;
                    // Several renderers of one piece resolve to the same root, which is listed
                    // once.
                    if (!other.Contains(t)) other.Add(t);
                }
            // The bone array is read once here and reused for seating and reparenting.
            var bones = smr.bones;
            // For standing species the bones are first put in the modeled pose, so turrets are
            // seated on that pose and keep their offset to it when reparented; MB_ASIENTO_POSE set
            // to "archivo" skips this.
            if (Stands(idModelo) && Environment.GetEnvironmentVariable("MB_ASIENTO_POSE") != "archivo")   // las armas se asientan sobre la pose de pie
            {
                var pose = ModeledPose(smr, inst.GetComponent<Animation>(), rig.model);
                if (pose != null) ApplyPose(pose);
            }
            // Seating runs while the pieces still hang from the procedural rig, so their boxes are
            // measured in rig.model space before Follow reparents them.
            SeatWeapons(rig, smr, other, bounds);
            // The current parent is passed as anchor so Follow can tell head, tail, leg or trunk
            // before SetParent changes it.
            foreach (var ghost in other) Follow(ghost, ghost.parent, rig, bones);   // conservar la relación con el que venía colgado
            var anim = inst.GetComponent<Animation>();
            if (anim != null)
            {
                // Init gets the procedural length in world units (box length times lossyScale.z)
                // and the box height; floorSpace and floorY tell the driver where the procedural
                // floor lies.
                var drv = inst.AddComponent<MeshyBeastAnim>();
                drv.Init(anim, bounds.size.z * rig.model.lossyScale.z, bounds.size.y);
                drv.floorSpace = rig.model; drv.floorY = bounds.min.y;
                // QuietPose runs before Ground: Ground builds its cache key and samples from the
                // driver's clip names as they stand after QuietPose.
                QuietPose(idModelo, anim, smr, drv, rig.model);   // clips corregidos a la medida de esta criatura
                Ground(idModelo, anim, smr, drv, rig);            // alturas de apoyo de sus clips
            }
            // Runs for every skinned model, but Jets returns at once unless the id ends in
            // "_arm_viento".
            Jets(idModelo, rig, smr);   // reactores de la armadura alada
            return tr;
        }

        /// <summary>Arma del jugador sobre el modelo nuevo: pie de torreta más cañón, cada pieza encajada en la caja
        /// de las procedurales a las que sustituye.</summary>
        public static void AttachWeapon(BeastRig rig, Transform mount, WeaponType wt)
        {
            // All three transforms are needed: the base replaces pieces under mount and turretYaw,
            // the barrel those under turretPitch.
            if (!Enabled || rig == null || rig.turretYaw == null || rig.turretPitch == null || mount == null) return;
            string id;
            // Rail, Missile and Laser map to their own prefabs; any other weapon type uses
            // "arma_pulso".
            switch (wt)
            {
                case WeaponType.Rail: id = "arma_riel"; break;
                case WeaponType.Missile: id = "arma_misiles"; break;
                case WeaponType.Laser: id = "arma_laser"; break;
                default: id = "arma_pulso"; break;
            }
            if (Prefab("arma_base") != null)
            {
                var piezas = new List<Renderer>();
                // Only direct children carrying a Renderer count as pieces to replace; deeper
                // descendants stay visible.
                foreach (Transform t in mount) { var r = t.GetComponent<Renderer>(); if (r != null) piezas.Add(r); }
                foreach (Transform t in rig.turretYaw) { var r = t.GetComponent<Renderer>(); if (r != null) piezas.Add(r); }
                // The base is fitted by width and height and parented to turretYaw so it turns
                // with the turret.
                PutPiece("arma_base", rig.turretYaw, piezas, false);
                // Found by the name PutPiece gives its instance; it is absent when PutPiece had no
                // pieces to replace or the prefab had no renderer.
                var pie = rig.turretYaw.Find("Meshy_arma_base");
                var mf = pie != null ? pie.GetComponent<MeshFilter>() : null;
                var rend = pie != null ? pie.GetComponent<Renderer>() : null;
                // The mesh must be readable, since BaseWithoutDisc reads vertices and triangles.
                if (mf != null && rend != null && mf.sharedMesh != null && mf.sharedMesh.isReadable && rig.model != null)
                {
                    // Sin el disco inferior el pie queda más alto: se baja el montaje lo que subió.
                    float antes = RBounds(rig.model, rend).min.y;
                    // The matrix maps the piece's mesh space into rig.model space, so the cut is
                    // measured along the model's up axis whatever the turret's rotation.
                    mf.sharedMesh = BaseWithoutDisc(mf.sharedMesh, rig.model.worldToLocalMatrix * pie.localToWorldMatrix);
                    float sube = RBounds(rig.model, rend).min.y - antes;
                    // Example: the lowest point at −0.10 before the cut and +0.05 after gives sube
                    // 0.15, and mount moves 0.15 down along rig.model's up so the trimmed base
                    // still meets the back. A zero or negative change leaves mount where it is.
                    if (sube > 0f) mount.position -= rig.model.TransformVector(Vector3.up * sube);
                }
            }
            if (Prefab(id) != null)
            {
                var piezas = new List<Renderer>();
                foreach (Transform t in rig.turretPitch) { var r = t.GetComponent<Renderer>(); if (r != null) piezas.Add(r); }
                // The barrel is fitted by length and parented to turretPitch so it follows the aim
                // in pitch.
                PutPiece(id, rig.turretPitch, piezas, true);
            }
        }

        static void PutPiece(string id, Transform parent, List<Renderer> piezas, bool porLargo)
        {
            // With nothing to replace there is no box to fit into, so no piece is created.
            if (piezas.Count == 0) return;
            var pb = RBounds(parent, piezas[0]);
            // The replaced pieces are measured in parent space and hidden in the same pass.
            foreach (var r in piezas) { pb.Encapsulate(RBounds(parent, r)); r.forceRenderingOff = true; }
            var go = UnityEngine.Object.Instantiate(Prefab(id), parent, false);
            go.name = "Meshy_" + id;
            var tr = go.transform;
            tr.localPosition = Vector3.zero; tr.localRotation = Quaternion.identity; tr.localScale = Vector3.one;
            var rends = go.GetComponentsInChildren<Renderer>();
            // Box of the new instance in parent space, recomputed after each rotation and scale
            // change; it indexes rends[0], so it is called only after the empty check below.
            Bounds Mb()
            {
                var b = RBounds(parent, rends[0]);
                foreach (var r in rends) b.Encapsulate(RBounds(parent, r));
                return b;
            }
            // A prefab without renderers is destroyed at once and the replaced pieces are shown
            // again.
            if (rends.Length == 0)
            {
                UnityEngine.Object.DestroyImmediate(go);
                foreach (var r in piezas) r.forceRenderingOff = false;
                return;
            }
            var tex = textures.TryGetValue(id, out var t0) ? t0 : null;
            // Textured lit when "<id>_color" loaded, otherwise flat dark grey; a new material is
            // created on every call and shared by the piece's renderers.
            var mat = tex != null ? Mats.TexturedLit(tex, Color.white, 0.4f, 0.45f) : Mats.Solid(new Color(0.3f, 0.32f, 0.35f), 0.6f, 0.5f);
            foreach (var r in rends) { r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.On; }
            var mb = Mb();
            if (porLargo)   // el cañón apunta a lo largo: media vuelta, y un cuarto más si aún queda atravesado
            {
                // A half turn first; if the piece still measures more than 1.2 times as wide in x
                // as long in z, it is turned −90° instead.
                tr.localRotation = Quaternion.Euler(0, 180, 0);
                mb = Mb();
                if (mb.size.x > mb.size.z * 1.2f) { tr.localRotation = Quaternion.Euler(0, -90, 0); mb = Mb(); }
            }
            // For the base, the smaller of the width and height ratios, enlarged by 1.35. Example:
            // a replaced box 0.4 wide and 0.2 high with a model box of 1 × 1 gives 0.2 × 1.35 =
            // 0.27.
            float s = porLargo ? pb.size.z / Mathf.Max(1e-4f, mb.size.z)
                : Mathf.Min(pb.size.x / Mathf.Max(1e-4f, mb.size.x), pb.size.y / Mathf.Max(1e-4f, mb.size.y)) * 1.35f;
            // The barrel scale from length is capped so its height stays within 2.2 times the
            // replaced height. Example: length 1.0 over 0.5 gives 2, but a height of 0.1 against
            // 0.2 caps it at 1.1.
            if (porLargo) s = Mathf.Min(s, pb.size.y * 2.2f / Mathf.Max(1e-4f, mb.size.y));
            tr.localScale = Vector3.one * s;
            mb = Mb();
            // Centres the piece on the replaced box; mb is then measured again.
            tr.localPosition += pb.center - mb.center;
            // For the base, mb still holds the box before the centring move, so the y part of that
            // move is added back; the result puts the base's bottom level with the bottom of the
            // pieces it replaces.
            if (!porLargo) tr.localPosition += Vector3.up * (pb.min.y - (mb.min.y + (pb.center - mb.center).y));
        }

        /// <summary>Chorros de la armadura alada: un par simétrico por cada punto de <see cref="JetSpots"/>, colgado
        /// del hueso que domina el vértice más cercano.</summary>
        static void Jets(string id, BeastRig rig, SkinnedMeshRenderer smr)
        {
            // A mesh built by AutoRig also reaches this method, so both skinned and sewn
            // wind-armour models get jets.
            if (!id.EndsWith("_arm_viento") || smr == null || smr.sharedMesh == null || rig == null || rig.model == null) return;
            // MB_SIN_CHORRO set to "1" turns the jets off.
            if (Environment.GetEnvironmentVariable("MB_SIN_CHORRO") == "1") return;
            // The species is the text before the first underscore: "brasero_arm_viento" gives
            // "brasero", which selects the spots and any JetAxis override.
            string especie = id.Split('_')[0];
            if (!JetSpots.TryGetValue(especie, out var spots)) return;
            var mesh = smr.sharedMesh;
            var bones = smr.bones;
            var bind = mesh.bindposes;
            // Only bones that also have a bind pose are searched, by the exact name "hips".
            int cadera = -1;
            for (int i = 0; i < bones.Length && i < bind.Length; i++)
                if (bones[i] != null && bones[i].name == "hips") { cadera = i; break; }
            bool sinCadera = cadera < 0;
            // Without hips, bone 0 stands in as the fallback bone and the axis moves to the box
            // centre; with no usable bone 0 no jets are made.
            if (sinCadera)
            {
                if (bones.Length == 0 || bind.Length == 0 || bones[0] == null) return;
                cadera = 0;
            }
            // toModel maps the renderer's mesh space into rig.model space and toMesh maps back, so
            // spots are chosen in model space and searched in mesh space.
            var toModel = rig.model.worldToLocalMatrix * smr.transform.localToWorldMatrix;
            var toMesh = toModel.inverse;
            var local = mesh.bounds;
            bool any = false;
            Bounds box = default;
            // The eight corners of mesh.bounds are mapped into model space, giving the box in
            // which spot fractions are measured.
            for (int c = 0; c < 8; c++)
            {
                var p = toModel.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f)));
                if (!any) { box = new Bounds(p, Vector3.zero); any = true; } else box.Encapsulate(p);
            }
            var verts = mesh.vertices;
            var weights = mesh.boneWeights;
            // Example: "brasero" puts the axis at centre.x + 0.315 × half width; with hips and no
            // override, the axis is the x of the hips joint (inverse bind, column 3) in model
            // space.
            float eje = JetAxis.TryGetValue(especie, out float ax) ? box.center.x + ax * box.extents.x
                : sinCadera ? box.center.x : toModel.MultiplyPoint3x4(bind[cadera].inverse.GetColumn(3)).x;
            foreach (var s in spots)
                foreach (float lado in new[] { -1f, 1f })
                {
                    // Example for the "garra" spot (0.72, 0.55, 0.29): x = axis ± 0.72 × half
                    // width, y = min.y + 55 % of height, z = min.z + 29 % of length, so each spot
                    // gives a left and a right jet.
                    var pm = new Vector3(eje + lado * s.x * box.extents.x, box.min.y + s.y * box.size.y, box.min.z + s.z * box.size.z);
                    var pl = toMesh.MultiplyPoint3x4(pm);
                    int hueso = cadera;
                    float best = float.MaxValue;
                    // Every vertex is checked, and the jet follows the first bone of the nearest
                    // one.
                    for (int i = 0; i < verts.Length && i < weights.Length; i++)
                    {
                        float d = (verts[i] - pl).sqrMagnitude;
                        if (d < best) { best = d; hueso = weights[i].boneIndex0; }
                    }
                    // An index outside the bones or bind poses, or a null bone, falls back to the
                    // hips or bone 0.
                    if (hueso < 0 || hueso >= bones.Length || hueso >= bind.Length || bones[hueso] == null) hueso = cadera;
                    // bind[hueso] carries mesh-space directions and the spot into that bone's
                    // local space, the frame the jet is parented in.
                    var atras = bind[hueso].MultiplyVector(toMesh.MultiplyVector(Vector3.back));
                    var arriba = bind[hueso].MultiplyVector(toMesh.MultiplyVector(Vector3.up));
                    // k is the length a unit mesh-space vector takes in bone space; sizes are
                    // scaled by it so they match the mesh whatever the bone's bind scale, and a
                    // degenerate bind skips the jet.
                    float k = atras.magnitude;
                    if (k < 1e-8f) continue;
                    // Both size arguments grow with the spot's w and the model height: the second
                    // is 2.2 times the first.
                    JetGlow.Make(bones[hueso], bind[hueso].MultiplyPoint3x4(pl), Quaternion.LookRotation(atras.normalized, arriba.normalized),
                        s.w * box.size.y * k, s.w * box.size.y * 2.2f * k);
                }
        }

        /// <summary>Corrige pesos que apuntan a un hueso lejano: los puntos más cerca de la cola que de su hueso pasan a
        /// la cola, y los lejanos de su hueso pasan al más cercano de su misma cadena. Devuelve la distancia de un punto a
        /// un hueso (como segmento hasta su hijo).</summary>
        static Func<Vector3, int, float> FixLeverArms(Vector3[] pos, BoneWeight[] w, Matrix4x4[] bind, Transform[] huesos)
        {
            // Only bones with both a transform and a bind pose are used; null means there is
            // nothing to work on, and the caller then has no distance function.
            int nb = Mathf.Min(huesos.Length, bind.Length);
            if (nb == 0 || pos.Length == 0) return null;
            var bp = new Vector3[nb];
            var idx = new Dictionary<Transform, int>();
            for (int h = 0; h < nb; h++)
            {
                // Column 3 of the inverse bind pose is the joint position in mesh space, where the
                // points lie.
                bp[h] = bind[h].inverse.GetColumn(3);
                if (huesos[h] != null) idx[huesos[h]] = h;
            }
            // hijo[b] is the only bone child of b, or −1 when b has none or several; bones with
            // one child are measured as segments, the rest as points.
            var hijo = new int[nb];
            int Hijos(Transform t)
            {
                int c = 0;
                foreach (Transform ch in t) if (idx.ContainsKey(ch)) c++;
                return c;
            }
            float DistHueso(Vector3 p, int hb)
            {
                var a0 = bp[hb];
                if (hijo[hb] < 0) return (p - a0).magnitude;
                var seg = bp[hijo[hb]] - a0;
                // Example: joint at the origin, child at (0, 1, 0) and point (0.5, 2, 0): f clamps
                // to 1, so the distance is 0.5 from the child end.
                float f = Mathf.Clamp01(Vector3.Dot(p - a0, seg) / Mathf.Max(1e-8f, seg.sqrMagnitude));
                return (p - (a0 + seg * f)).magnitude;
            }
            var cadenas = new List<int>[nb];
            for (int j = 0; j < nb; j++)
            {
                hijo[j] = -1;
                if (huesos[j] == null || Hijos(huesos[j]) != 1) continue;
                foreach (Transform ch in huesos[j]) if (idx.TryGetValue(ch, out int m)) hijo[j] = m;
            }
            for (int o = 0; o < nb; o++)
            {
                if (cadenas[o] != null || huesos[o] == null) continue;
                // A chain starts by walking up while the parent is a bone with exactly one bone
                // child, then follows hijo down; a branching bone ends it, and the cap of 65
                // entries stops a cycle from running forever.
                var inicio = huesos[o];
                while (inicio.parent != null && idx.ContainsKey(inicio.parent) && Hijos(inicio.parent) == 1) inicio = inicio.parent;
                var cadena = new List<int>();
                for (int r = idx[inicio]; r >= 0; r = hijo[r])
                {
                    cadena.Add(r);
                    if (cadena.Count > 64) break;
                }
                foreach (int t in cadena) cadenas[t] = cadena;
                // A bone not reached from its chain's start still gets a one-bone chain of its
                // own.
                if (cadenas[o] == null) cadenas[o] = new List<int> { o };
            }
            var caja = new Bounds(pos[0], Vector3.zero);
            foreach (var x in pos) caja.Encapsulate(x);
            // Points closer to their bone than 6 % of the point cloud diagonal are left alone in
            // the chain pass.
            float cerca = caja.size.magnitude * 0.06f;
            int aCadena = 0, aCola = 0;
            var cola = new List<int>();
            for (int z = 0; z < nb; z++)
                if (huesos[z] != null && huesos[z].name.ToLowerInvariant().Contains("tail")) cola.Add(z);
            if (cola.Count > 0)
                for (int i = 0; i < pos.Length; i++)
                {
                    // Only the first weight slot is read; a moved point gets that single bone at
                    // weight 1.
                    int actual = w[i].boneIndex0;
                    if (actual < 0 || actual >= nb || cola.Contains(actual)) continue;
                    float propio = DistHueso(pos[i], actual);
                    float mejor = float.MaxValue;
                    int elegido = -1;
                    foreach (int c in cola) { float d = DistHueso(pos[i], c); if (d < mejor) { mejor = d; elegido = c; } }
                    bool otroMasCerca = false;
                    for (int o = 0; o < nb && !otroMasCerca; o++)
                        if (!cola.Contains(o) && DistHueso(pos[i], o) < mejor) otroMasCerca = true;
                    // Example: own bone at 1.0 and nearest tail bone at 0.6: 0.6 is under 0.7, so
                    // if no non-tail bone is nearer than 0.6 the point goes to the tail; at 0.75
                    // it stays.
                    if (elegido >= 0 && !otroMasCerca && mejor < propio * 0.7f)
                    {
                        w[i] = new BoneWeight { boneIndex0 = elegido, weight0 = 1f };
                        aCola++;
                    }
                }
            for (int i = 0; i < pos.Length; i++)
            {
                int actual = w[i].boneIndex0;
                // Bones on a chain of one have no neighbour to pass points to and are skipped.
                if (actual < 0 || actual >= nb || cadenas[actual] == null || cadenas[actual].Count < 2) continue;
                float propio = DistHueso(pos[i], actual);
                if (propio < cerca) continue;
                int elegido = actual;
                float mejor = propio;
                foreach (int c in cadenas[actual]) { float d = DistHueso(pos[i], c); if (d < mejor) { mejor = d; elegido = c; } }
                // Example: own distance 0.20 with a near limit of 0.10 and another chain bone at
                // 0.08: 0.08 is under half of 0.20, so the point moves; at 0.12 it stays.
                if (elegido != actual && mejor < propio * 0.5f)
                {
                    w[i] = new BoneWeight { boneIndex0 = elegido, weight0 = 1f };
                    aCadena++;
                }
            }
            if (Application.isEditor && !Application.isPlaying && (aCadena > 0 || aCola > 0))
                Debug.Log("[Meshy] pesos: " + aCola + " puntos pasados a la cola · " + aCadena + " a un hueso más cercano de su misma cadena");
            // An index outside the bones returns float.MaxValue, which the stray-weight pass reads
            // as a piece far from its bone.
            return (p, hb) => hb >= 0 && hb < nb ? DistHueso(p, hb) : float.MaxValue;
        }

        /// <summary>Limpia los pesos de una malla: junta las manchas sueltas de un hueso con su vecino, hace que las
        /// piezas sueltas sigan a lo que tienen debajo, suaviza los pesos sobre la malla y acerca a su hueso las
        /// piezas que cuelgan de la cola.</summary>
        static void FixStrayWeights(Vector3[] pos, List<int> tris, BoneWeight[] w, Func<Vector3, int, float> aHueso = null, Transform[] huesos = null, Matrix4x4[] bind = null, bool piezas = true, bool juntarManchas = true)
        {
            // Works on welded points, not raw vertices, and writes the result back into w for
            // every vertex at the end.
            int nv = pos.Length;
            if (nv == 0) return;
            var caja = new Bounds(pos[0], Vector3.zero);
            foreach (var p in pos) caja.Encapsulate(p);
            float tam = caja.size.magnitude;
            // Puntos coincidentes (costuras de UV) cuentan como uno.
            float eps = Mathf.Max(1e-6f, tam * 1e-4f);
            var soldados = new Dictionary<Vector3Int, int>();
            var unico = new int[nv];
            var rep = new List<int>();
            for (int x = 0; x < nv; x++)
            {
                var key = new Vector3Int(Mathf.RoundToInt(pos[x].x / eps), Mathf.RoundToInt(pos[x].y / eps), Mathf.RoundToInt(pos[x].z / eps));
                // The first vertex at each welded spot is the representative whose weights stand
                // for all of them.
                if (!soldados.TryGetValue(key, out int u)) { u = rep.Count; soldados[key] = u; rep.Add(x); }
                unico[x] = u;
            }
            int n = rep.Count;
            var vec = new List<int>[n];
            for (int i = 0; i < n; i++) vec[i] = new List<int>(6);
            // Neighbours come from triangle edges between welded points; edges that collapse to
            // one point and repeated edges are skipped.
            for (int t = 0; t + 2 < tris.Count; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a0 = unico[tris[t + e]], a1 = unico[tris[t + (e + 1) % 3]];
                    if (a0 == a1) continue;
                    if (!vec[a0].Contains(a1)) vec[a0].Add(a1);
                    if (!vec[a1].Contains(a0)) vec[a1].Add(a0);
                }
            var pw = new BoneWeight[n];
            var dom = new int[n];
            // dom is the bone in the first weight slot, used as each point's dominant bone.
            for (int i = 0; i < n; i++) { pw[i] = w[rep[i]]; dom[i] = pw[i].boneIndex0; }
            int movidos = 0;

            // Tamaño de la pieza conexa de cada punto.
            var tamIsla = new int[n];
            // Island sizes are only used to spare small islands from blob merging when piezas is
            // false.
            var visto = new bool[n];
            var fila = new Queue<int>();
            var isla = new List<int>();
            for (int s = 0; s < n; s++)
            {
                if (visto[s]) continue;
                isla.Clear();
                visto[s] = true; fila.Enqueue(s);
                while (fila.Count > 0)
                {
                    int q = fila.Dequeue();
                    isla.Add(q);
                    foreach (int u in vec[q]) if (!visto[u]) { visto[u] = true; fila.Enqueue(u); }
                }
                foreach (int u in isla) tamIsla[u] = isla.Count;
            }

            // Manchas de un hueso separadas de su mancha mayor: pasan al hueso vecino más frecuente.
            for (int pasada = 0; juntarManchas && pasada < 8; pasada++)
            {
                // Each pass flood-fills regions sharing a dominant bone; for each bone, every
                // region except its largest takes the bone most common among bordering points of
                // other bones, copying one such neighbour's full weights. Up to 8 passes, stopping
                // at the first pass where nothing moves.
                var hecho = new bool[n];
                var manchas = new Dictionary<int, List<List<int>>>();
                var fm = new Queue<int>();
                for (int s = 0; s < n; s++)
                {
                    if (hecho[s]) continue;
                    var mancha = new List<int>();
                    hecho[s] = true; fm.Enqueue(s);
                    while (fm.Count > 0)
                    {
                        int q = fm.Dequeue();
                        mancha.Add(q);
                        foreach (int u in vec[q]) if (!hecho[u] && dom[u] == dom[s]) { hecho[u] = true; fm.Enqueue(u); }
                    }
                    if (!manchas.TryGetValue(dom[s], out var lista)) manchas[dom[s]] = lista = new List<List<int>>();
                    lista.Add(mancha);
                }
                bool cambio = false;
                foreach (var kv in manchas)
                {
                    if (kv.Value.Count < 2) continue;
                    int mayor = 0;
                    for (int i = 1; i < kv.Value.Count; i++) if (kv.Value[i].Count > kv.Value[mayor].Count) mayor = i;
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        if (i == mayor) continue;
                        var mancha = kv.Value[i];
                        // With piezas false, regions inside islands under n/20 points are skipped:
                        // with n = 1000, islands under 50 points keep their weights.
                        if (!piezas && tamIsla[mancha[0]] < n / 20) continue;
                        var votos = new Dictionary<int, int>();
                        var ejemplo = new Dictionary<int, int>();
                        foreach (int q in mancha)
                            foreach (int u in vec[q])
                                if (dom[u] != kv.Key)
                                {
                                    votos.TryGetValue(dom[u], out int c);
                                    votos[dom[u]] = c + 1;
                                    ejemplo[dom[u]] = u;
                                }
                        // A region bordered only by its own bone keeps its weights.
                        if (votos.Count == 0) continue;
                        int gana = -1, max = -1;
                        foreach (var vt in votos) if (vt.Value > max) { max = vt.Value; gana = vt.Key; }
                        var bw = pw[ejemplo[gana]];
                        foreach (int q in mancha) { pw[q] = bw; dom[q] = gana; }
                        movidos += mancha.Count;
                        cambio = true;
                    }
                }
                if (!cambio) break;
            }

            // Piezas conexas de la malla.
            var pieza = new int[n];
            // Piece index per welded point and the point list of each piece, used by the
            // loose-piece and tail passes.
            for (int i = 0; i < n; i++) pieza[i] = -1;
            var trozos = new List<List<int>>();
            for (int s = 0; s < n; s++)
            {
                if (pieza[s] >= 0) continue;
                var trozo = new List<int>();
                pieza[s] = trozos.Count;
                var fp = new Queue<int>();
                fp.Enqueue(s);
                while (fp.Count > 0)
                {
                    int q = fp.Dequeue();
                    trozo.Add(q);
                    foreach (int u in vec[q]) if (pieza[u] < 0) { pieza[u] = pieza[s]; fp.Enqueue(u); }
                }
                trozos.Add(trozo);
            }

            // Piezas sueltas: toman el hueso de lo que tienen debajo (o el suyo, si están cerca de él).
            if (piezas && trozos.Count > 1 && Environment.GetEnvironmentVariable("MB_SIN_ISLAS") != "1")
            {
                // Sorted largest first, so trozos[0] is the main body and the only piece in the
                // grid at the start.
                trozos.Sort((ta, tb) => tb.Count.CompareTo(ta.Count));
                var pos0 = new Vector3[n];
                for (int i = 0; i < n; i++) pos0[i] = pos[rep[i]];
                // Grid cell 1/48 of the diagonal and search limit 12 %. Example: diagonal 4.8
                // gives cell 0.1 and tope 0.576, so Cercano searches up to 6 rings.
                float celda = Mathf.Max(1e-5f, tam / 48f);
                float tope = tam * 0.12f;
                var rejilla = new Dictionary<Vector3Int, List<int>>();
                Vector3Int Celda(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / celda), Mathf.FloorToInt(p.y / celda), Mathf.FloorToInt(p.z / celda));
                void Agrega(List<int> lista)
                {
                    foreach (int q in lista)
                    {
                        var c = Celda(pos0[q]);
                        if (!rejilla.TryGetValue(c, out var col)) rejilla[c] = col = new List<int>();
                        col.Add(q);
                    }
                }
                // Nearest point already in the grid: shells of growing Chebyshev radius are
                // scanned, stopping once the best lies within that shell's radius; −1 when nothing
                // lies within tope.
                int Cercano(Vector3 p)
                {
                    var c = Celda(p);
                    int mejor = -1;
                    float d2 = float.MaxValue;
                    for (int anillos = Mathf.CeilToInt(tope / celda), r = 0; r <= anillos; r++)
                    {
                        for (int dx = -r; dx <= r; dx++)
                            for (int dy = -r; dy <= r; dy++)
                                for (int dz = -r; dz <= r; dz++)
                                {
                                    if (Mathf.Max(Mathf.Abs(dx), Mathf.Max(Mathf.Abs(dy), Mathf.Abs(dz))) != r) continue;
                                    if (!rejilla.TryGetValue(new Vector3Int(c.x + dx, c.y + dy, c.z + dz), out var col)) continue;
                                    foreach (int q in col)
                                    {
                                        float e = (pos0[q] - p).sqrMagnitude;
                                        if (e < d2) { d2 = e; mejor = q; }
                                    }
                                }
                        if (mejor >= 0 && Mathf.Sqrt(d2) <= r * celda) break;
                    }
                    return mejor < 0 || !(Mathf.Sqrt(d2) <= tope) ? -1 : mejor;
                }
                Agrega(trozos[0]);
                // Each piece is added to the grid after it is handled, so smaller pieces may
                // follow any larger piece handled before them, not only the body.
                int seguidas = 0;
                for (int ti = 1; ti < trozos.Count; ti++)
                {
                    var trozo = trozos[ti];
                    var votos = new Dictionary<int, (int cuantos, int punto, float dist)>();
                    bool ok = true;
                    var cuenta = new Dictionary<int, int>();
                    foreach (int q in trozo) { cuenta.TryGetValue(dom[q], out int c); cuenta[dom[q]] = c + 1; }
                    int propio = -1, max = -1;
                    // propio is the most frequent dominant bone in the piece.
                    foreach (var kv in cuenta) if (kv.Value > max) { max = kv.Value; propio = kv.Key; }
                    float lejos = float.MaxValue;
                    if (aHueso != null) foreach (int q in trozo) lejos = Mathf.Min(lejos, aHueso(pos0[q], propio));
                    // In 'debajo' mode each point looks up its nearest point among pieces already
                    // handled. This mode runs when MB_ISLA_DEBAJO is "1", or when a distance
                    // function exists and even the piece's nearest point is farther than 6 % of
                    // the diagonal from propio. Otherwise the piece votes with its own bones.
                    bool debajo = Environment.GetEnvironmentVariable("MB_ISLA_DEBAJO") == "1" || (aHueso != null && lejos > tam * 0.06f);
                    for (int i = 0; i < trozo.Count; i++)
                    {
                        int o = debajo ? Cercano(pos0[trozo[i]]) : trozo[i];
                        // A single point with nothing within tope aborts the vote; the piece keeps
                        // its weights but still joins the grid.
                        if (o < 0) { ok = false; break; }
                        int hb = pw[o].boneIndex0;
                        float d = debajo ? (pos0[o] - pos0[trozo[i]]).sqrMagnitude : 0f;
                        if (!votos.TryGetValue(hb, out var vt)) vt = (0, o, float.MaxValue);
                        // Each bone's vote keeps its count and the source point nearest to the
                        // piece.
                        votos[hb] = (vt.cuantos + 1, d < vt.dist ? o : vt.punto, Mathf.Min(d, vt.dist));
                    }
                    if (ok && votos.Count > 0)
                    {
                        int gana = -1, mas = -1;
                        foreach (var kv in votos) if (kv.Value.cuantos > mas) { mas = kv.Value.cuantos; gana = kv.Key; }
                        // The winning bone's weights come from its nearest source point, and the
                        // whole piece takes them rigidly.
                        var bw = pw[votos[gana].punto];
                        // MB_ISLA_PUNTO set to "1" makes each point copy the weights of its own
                        // nearest point instead.
                        if (Environment.GetEnvironmentVariable("MB_ISLA_PUNTO") == "1")
                            for (int i = 0; i < trozo.Count; i++)
                            {
                                int o = Cercano(pos0[trozo[i]]);
                                pw[trozo[i]] = pw[o];
                                dom[trozo[i]] = pw[o].boneIndex0;
                            }
                        else
                            foreach (int q in trozo) { pw[q] = bw; dom[q] = gana; }
                        seguidas++;
                        movidos += trozo.Count;
                    }
                    Agrega(trozo);
                }
                if (Application.isEditor && !Application.isPlaying && seguidas > 0)
                    Debug.Log("[Meshy] pesos: " + seguidas + " de " + (trozos.Count - 1) + " piezas sueltas siguen a lo que tienen debajo");
            }

            // Suavizado de los pesos sobre la pieza mayor (o sobre toda la malla).
            int pasos = 10;
            // Ten steps by default; an integer in MB_SUAVIZAR overrides it, and zero or less turns
            // smoothing off.
            if (int.TryParse(Environment.GetEnvironmentVariable("MB_SUAVIZAR"), out int pasosEnv)) pasos = pasosEnv;
            if (trozos.Count > 0 && pasos > 0)
            {
                int mayor = 0;
                for (int ti = 1; ti < trozos.Count; ti++) if (trozos[ti].Count > trozos[mayor].Count) mayor = ti;
                var zona = trozos[mayor];
                // The smoothing zone is the largest piece, or every point when piezas is false;
                // points outside keep a null mix and are ignored as neighbours.
                if (!piezas)
                {
                    zona = new List<int>(n);
                    for (int i = 0; i < n; i++) zona.Add(i);
                }
                var mezcla = new Dictionary<int, float>[n];
                foreach (int q in zona)
                {
                    var d = new Dictionary<int, float>(4);
                    void Pon(int hb, float peso)
                    {
                        // Zero weights are dropped, so the unused slots, whose index is 0 by
                        // default, do not add bone 0.
                        if (peso <= 0f) return;
                        d.TryGetValue(hb, out float prev);
                        d[hb] = prev + peso;
                    }
                    var bw = pw[q];
                    Pon(bw.boneIndex0, bw.weight0);
                    Pon(bw.boneIndex1, bw.weight1);
                    Pon(bw.boneIndex2, bw.weight2);
                    Pon(bw.boneIndex3, bw.weight3);
                    mezcla[q] = d;
                }
                // Each step every point keeps half its weights and takes the other half in equal
                // shares from its neighbours' mixes of the previous step. Example: a point {A: 1}
                // with two neighbours {B: 1} becomes {A: 0.5, B: 0.5}.
                for (int it = 0; it < pasos; it++)
                {
                    var nuevo = new Dictionary<int, float>[n];
                    foreach (int q in zona)
                    {
                        int vecinos = 0;
                        foreach (int u in vec[q]) if (mezcla[u] != null) vecinos++;
                        // A point without neighbours in the zone keeps its mix unchanged.
                        if (vecinos == 0) { nuevo[q] = mezcla[q]; continue; }
                        var m = new Dictionary<int, float>(8);
                        foreach (var kv in mezcla[q]) m[kv.Key] = kv.Value * 0.5f;
                        float parte = 0.5f / vecinos;
                        foreach (int u in vec[q])
                        {
                            var otro = mezcla[u];
                            if (otro == null) continue;
                            foreach (var kv in otro)
                            {
                                m.TryGetValue(kv.Key, out float prev);
                                m[kv.Key] = prev + kv.Value * parte;
                            }
                        }
                        nuevo[q] = m;
                    }
                    foreach (int q in zona) mezcla[q] = nuevo[q];
                }
                // Only the four heaviest bones are kept, renormalised to sum 1. Example: {A 0.5, B
                // 0.3, C 0.1, D 0.06, E 0.04} gives a sum of 0.96, hence A ≈ 0.521, B ≈ 0.313, C ≈
                // 0.104, D = 0.0625, and E is dropped.
                var orden = new List<KeyValuePair<int, float>>(8);
                foreach (int q in zona)
                {
                    orden.Clear();
                    orden.AddRange(mezcla[q]);
                    orden.Sort((ka, kb) => kb.Value.CompareTo(ka.Value));
                    if (orden.Count == 0) continue;
                    float suma = 0f;
                    for (int i = 0; i < orden.Count && i < 4; i++) suma += orden[i].Value;
                    if (suma <= 0f) continue;
                    var bw = new BoneWeight { boneIndex0 = orden[0].Key, weight0 = orden[0].Value / suma };
                    if (orden.Count > 1) { bw.boneIndex1 = orden[1].Key; bw.weight1 = orden[1].Value / suma; }
                    if (orden.Count > 2) { bw.boneIndex2 = orden[2].Key; bw.weight2 = orden[2].Value / suma; }
                    if (orden.Count > 3) { bw.boneIndex3 = orden[3].Key; bw.weight3 = orden[3].Value / suma; }
                    pw[q] = bw;
                    dom[q] = bw.boneIndex0;
                }
            }

            // Piezas sueltas pesadas a la cola: se acercan al hueso de la cola del que cuelgan.
            if (piezas && huesos != null && bind != null && trozos.Count > 1 && Environment.GetEnvironmentVariable("MB_SIN_COLA") != "1")
            {
                // Needs bones, bind poses and more than one piece; MB_SIN_COLA set to "1" skips
                // the pass.
                int nh = Mathf.Min(huesos.Length, bind.Length);
                int raiz = -1;
                var idx = new Dictionary<Transform, int>();
                for (int i = 0; i < nh; i++) if (huesos[i] != null) idx[huesos[i]] = i;
                // The tail root is the first tail bone whose parent is not a tail bone.
                for (int i = 0; i < nh && raiz < 0; i++)
                    if (huesos[i] != null && EsCola(huesos[i]) && (huesos[i].parent == null || !EsCola(huesos[i].parent))) raiz = i;
                var puesto = new Dictionary<int, int>();
                var cadena = new List<int>();
                // The chain follows the first tail child that is a known bone, up to 32 bones;
                // puesto gives each bone's position along it. With no root the chain stays empty.
                for (int hb = raiz; hb >= 0 && cadena.Count < 32; )
                {
                    puesto[hb] = cadena.Count;
                    cadena.Add(hb);
                    int sig = -1;
                    foreach (Transform ch in huesos[hb])
                        if (EsCola(ch) && idx.TryGetValue(ch, out int ci)) { sig = ci; break; }
                    hb = sig;
                }
                if (cadena.Count >= 2)
                {
                    // The tail root joint, from which each loose piece's closeness is measured.
                    Vector3 base0 = bind[raiz].inverse.GetColumn(3);
                    // alcance (5 % of the diagonal) limits how far a piece may be from the rest of
                    // the mesh; paso (4 %) limits how far down the chain the anchor may move.
                    float alcance = tam * 0.05f, paso = tam * 0.04f;
                    var sueltas = new List<(List<int> trozo, float d2, int punto, int hasta)>();
                    foreach (var trozo in trozos)
                    {
                        // Pieces over a third of the points are not loose; a piece qualifies only
                        // when every point's dominant bone lies on the chain, and hasta records
                        // the deepest chain index it uses.
                        if (trozo.Count > n / 3) continue;
                        bool todoCola = true;
                        float d2 = float.MaxValue;
                        int punto = trozo[0], hasta = 0;
                        foreach (int q in trozo)
                        {
                            if (!puesto.TryGetValue(dom[q], out int k)) { todoCola = false; break; }
                            if (k > hasta) hasta = k;
                            float e = (pos[rep[q]] - base0).sqrMagnitude;
                            if (e < d2) { d2 = e; punto = q; }
                        }
                        if (todoCola) sueltas.Add((trozo, d2, punto, hasta));
                    }
                    if (Application.isEditor && !Application.isPlaying && Environment.GetEnvironmentVariable("MB_COLA_LOG") == "1")
                        foreach (var trozo in trozos)
                        {
                            if (trozo.Count > n / 3) continue;
                            var centro = Vector3.zero;
                            foreach (int q in trozo) centro += pos[rep[q]];
                            centro /= trozo.Count;
                            float dmin = float.MaxValue;
                            int cerca = -1;
                            foreach (int hb in cadena)
                            {
                                float e = ((Vector3)bind[hb].inverse.GetColumn(3) - centro).magnitude;
                                if (e < dmin) { dmin = e; cerca = hb; }
                            }
                            if (dmin > tam * 0.12f) continue;
                            var cuenta = new Dictionary<int, int>();
                            foreach (int q in trozo) { cuenta.TryGetValue(dom[q], out int c); cuenta[dom[q]] = c + 1; }
                            string lista = "";
                            foreach (var kv in cuenta)
                                lista = lista + " " + (kv.Key >= 0 && kv.Key < nh && huesos[kv.Key] != null ? huesos[kv.Key].name : "?") + "×" + kv.Value;
                            Debug.Log("[Meshy] cola?: pieza de " + trozo.Count + " puntos cerca de " + huesos[cerca].name + " (" + (100f * dmin / tam).ToString("F1")
                                + " % del tamaño) · huesos:" + lista + " · centro " + (centro * (1f / tam)).ToString("F2"));
                        }
                    // Pieces nearest the tail base are handled first.
                    sueltas.Sort((sa, sb) => sa.d2.CompareTo(sb.d2));
                    var marca = new int[n];
                    int turno = 0, acercadas = 0;
                    foreach (var s in sueltas)
                    {
                        // A rising turn number marks the current piece's points, so the mark array
                        // never needs clearing.
                        turno++;
                        foreach (int q in s.trozo) marca[q] = turno;
                        var zc = pos[rep[s.punto]];
                        int prox = -1;
                        float dz = float.MaxValue;
                        for (int q = 0; q < n; q++)
                        {
                            if (marca[q] == turno) continue;
                            float e = (pos[rep[q]] - zc).sqrMagnitude;
                            if (e < dz) { dz = e; prox = q; }
                        }
                        if (prox < 0 || Mathf.Sqrt(dz) > alcance) continue;
                        // The anchor starts at the chain position of the nearest point outside the
                        // piece, or 0 when that point is not on the tail. It then advances while
                        // the next joint lies within paso of the piece's nearest point, never past
                        // hasta. Example: hasta 4, anchor 1, joint 2 within paso and joint 3 not,
                        // gives k = 2.
                        int k = puesto.TryGetValue(dom[prox], out int kp) ? kp : 0;
                        while (k < s.hasta && ((Vector3)bind[cadena[k + 1]].inverse.GetColumn(3) - zc).magnitude < paso) k++;
                        // The piece is reweighted only when the anchor stays above its deepest
                        // bone, so it ends on a bone nearer the base.
                        if (s.hasta <= k) continue;
                        int hueso = cadena[k];
                        var bw = new BoneWeight { boneIndex0 = hueso, weight0 = 1f };
                        foreach (int q in s.trozo) { pw[q] = bw; dom[q] = hueso; }
                        acercadas++;
                    }
                    if (Application.isEditor && !Application.isPlaying && Environment.GetEnvironmentVariable("MB_COLA_LOG") == "1")
                        foreach (var s in sueltas)
                            Debug.Log("[Meshy] cola: pieza de " + s.trozo.Count + " puntos, hueso " + huesos[dom[s.trozo[0]]].name + ", a "
                                + (100f * Mathf.Sqrt(s.d2) / tam).ToString("F1") + " % de la base");
                    if (Application.isEditor && !Application.isPlaying && acercadas > 0)
                        Debug.Log("[Meshy] pesos: " + acercadas + " piezas de la cola acercadas al hueso de la pieza de la que cuelgan");
                }
            }

            // Welded duplicates, such as both sides of a UV seam, receive identical weights.
            for (int i = 0; i < nv; i++) w[i] = pw[unico[i]];
            if (Application.isEditor && !Application.isPlaying && movidos > 0)
                Debug.Log("[Meshy] pesos: " + movidos + " puntos de manchas sueltas pasados al hueso vecino");
        }

        /// <summary>Malla de un modelo sin esqueleto propio (o con el suyo al revés) colocada sobre la malla de la base
        /// de su especie, con los pesos del punto de la base más cercano.</summary>
        static Mesh BorrowedMesh(string id, GameObject omegaPrefab, Mesh baseMesh, bool parejo = false, Transform[] huesos = null)
        {
            // Values at the 3rd and 97th percentiles. Example: 200 values give sorted indices 6
            // and 194.
            float[] Rango(Func<int, float> get, int cuantos)
            {
                var vals = new float[cuantos];
                for (int i = 0; i < cuantos; i++) vals[i] = get(i);
                Array.Sort(vals);
                return new[] { vals[Mathf.Clamp((int)(cuantos * 0.03f), 0, cuantos - 1)], vals[Mathf.Clamp((int)(cuantos * 0.97f), 0, cuantos - 1)] };
            }
            // Linear map between ranges. Example: 0.5 from [0, 1] to [−1, 1] gives 0.
            float Pasa(float x, float[] de, float[] a) => a[0] + (x - de[0]) / Mathf.Max(1e-5f, de[1] - de[0]) * (a[1] - a[0]);

            // The cache is keyed by id only; baseMesh and huesos are not part of the key.
            if (borrowed.TryGetValue(id, out var hecha) && hecha != null) return hecha;
            // The base must be readable, since its vertices and weights are read on the CPU.
            if (baseMesh == null || !baseMesh.isReadable) return null;
            var mfs = omegaPrefab.GetComponentsInChildren<MeshFilter>();
            // Box of all MeshFilter meshes of the prefab, mapping the corners either through the
            // filter's full transform (raiz true) or relative to the prefab root.
            Vector3 Tamano(bool raiz)
            {
                bool hay = false;
                Bounds b = default;
                foreach (var mf in mfs)
                {
                    var m = mf.sharedMesh;
                    if (m == null) continue;
                    var toM = raiz ? mf.transform.localToWorldMatrix : omegaPrefab.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    var mb = m.bounds;
                    for (int c = 0; c < 8; c++)
                    {
                        var p = toM.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f)));
                        if (!hay) { b = new Bounds(p, Vector3.zero); hay = true; } else b.Encapsulate(p);
                    }
                }
                return b.size;
            }
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // El giro del prefab cuenta o no según quede el modelo tumbado con él y de pie sin él.
            bool usaMundo = parejo;
            if (!parejo)
            {
                var enPrefab = Tamano(false);
                var enRaiz = Tamano(true);
                // Example: a size of (1, 3, 1) without the root transform but (1, 1, 3) with it
                // means the model stands tall only in prefab space, so the root transform is
                // applied; armour models always use it.
                usaMundo = enPrefab.y > Mathf.Max(enPrefab.x, enPrefab.z) && !(enRaiz.y > Mathf.Max(enRaiz.x, enRaiz.z));
            }
            foreach (var mf in mfs)
            {
                var m = mf.sharedMesh;
                if (m == null || !m.isReadable) continue;
                var toM = usaMundo ? mf.transform.localToWorldMatrix : omegaPrefab.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                int b0 = verts.Count;
                // Vertices from all mesh filters are baked into one space and one index range.
                foreach (var v in m.vertices) verts.Add(toM.MultiplyPoint3x4(v));
                var uv = m.uv;
                // A mesh with fewer UVs than vertices pads with zero, so uvs stays aligned with
                // verts.
                for (int i = 0; i < m.vertexCount; i++) uvs.Add(i < uv.Length ? uv[i] : Vector2.zero);
                foreach (int t in m.triangles) tris.Add(b0 + t);
            }
            // Only when no readable MeshFilter exists are skinned meshes used, in their raw mesh
            // space.
            if (verts.Count == 0)
                foreach (var s in omegaPrefab.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    var m = s.sharedMesh;
                    if (m == null || !m.isReadable) continue;
                    int b0 = verts.Count;
                    verts.AddRange(m.vertices);
                    var uv = m.uv;
                    for (int i = 0; i < m.vertexCount; i++) uvs.Add(i < uv.Length ? uv[i] : Vector2.zero);
                    foreach (int t in m.triangles) tris.Add(b0 + t);
                }
            if (verts.Count == 0) return null;
            // The uniform fit is on unless MB_OMEGA_PAREJO is "0", and always on for armour.
            bool uniforme = parejo || Environment.GetEnvironmentVariable("MB_OMEGA_PAREJO") != "0";
            var bv = baseMesh.vertices;
            var bw = baseMesh.boneWeights;
            var bb = baseMesh.bounds;
            var ob = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) ob.Encapsulate(v);
            // Base vertices go into a grid with cells 1/40 of the base diagonal for nearest-point
            // lookups.
            float cell = bb.size.magnitude / 40f;
            var grid = new Dictionary<Vector3Int, List<int>>();
            Vector3Int Cell(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
            for (int i = 0; i < bv.Length; i++)
            {
                var c = Cell(bv[i]);
                if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>();
                l.Add(i);
            }
            // Centres the vertex on the model box, turns it by one of four quarter turns around y,
            // then fits it to the base. Uniform: one factor, larger horizontal base size over
            // larger horizontal model size, resting the model on the base floor. Example: base x 1
            // and z 2 against model x 4 and z 2 gives 2/4 = 0.5. Otherwise each axis is stretched
            // separately.
            Vector3 Coloca(Vector3 v, int perm)
            {
                var a = v - ob.center;
                var g = perm == 0 ? a : perm == 1 ? new Vector3(-a.x, a.y, -a.z) : perm == 2 ? new Vector3(a.z, a.y, -a.x) : new Vector3(-a.z, a.y, a.x);
                var s = perm < 2 ? ob.size : new Vector3(ob.size.z, ob.size.y, ob.size.x);
                if (uniforme)
                {
                    float k = Mathf.Max(bb.size.x, bb.size.z) / Mathf.Max(1e-5f, Mathf.Max(s.x, s.z));
                    return new Vector3(bb.center.x + g.x * k, bb.min.y + (g.y + s.y * 0.5f) * k, bb.center.z + g.z * k);
                }
                return bb.center + new Vector3(g.x * bb.size.x / Mathf.Max(1e-5f, s.x), g.y * bb.size.y / Mathf.Max(1e-5f, s.y), g.z * bb.size.z / Mathf.Max(1e-5f, s.z));
            }
            int Cercano(Vector3 p, out float dist)
            {
                var c = Cell(p);
                int mejor = 0;
                dist = float.MaxValue;
                // The search grows from 1 to 6 cells and stops at the first radius that finds any
                // base vertex; with none within 6 cells it returns index 0 with dist left at
                // float.MaxValue.
                for (int r = 1; r <= 6 && mejor == 0 && dist == float.MaxValue; r++)
                    for (int dx = -r; dx <= r; dx++)
                        for (int dy = -r; dy <= r; dy++)
                            for (int dz = -r; dz <= r; dz++)
                            {
                                if (!grid.TryGetValue(new Vector3Int(c.x + dx, c.y + dy, c.z + dz), out var l)) continue;
                                foreach (int i in l)
                                {
                                    float d = (bv[i] - p).sqrMagnitude;
                                    if (d < dist) { dist = d; mejor = i; }
                                }
                            }
                return mejor;
            }
            // Giro (de cuatro) con el que el modelo cae más cerca de la base.
            int giro = 0;
            // Every 37th vertex is tested for each turn, and squared distances are capped at 36
            // squared cells so vertices far from the base count equally. Example: cell 0.05 caps
            // each term at 0.09.
            float mejorMedia = float.MaxValue;
            for (int perm = 0; perm < 4; perm++)
            {
                float suma = 0f;
                int cuenta = 0;
                for (int i = 0; i < verts.Count; i += 37)
                {
                    Cercano(Coloca(verts[i], perm), out float d);
                    suma += Mathf.Min(d, cell * cell * 36f);
                    cuenta++;
                }
                if (suma / Mathf.Max(1, cuenta) < mejorMedia) { mejorMedia = suma / Mathf.Max(1, cuenta); giro = perm; }
            }
            var outV = new Vector3[verts.Count];
            var pesos = new BoneWeight[verts.Count];
            for (int i = 0; i < verts.Count; i++) outV[i] = Coloca(verts[i], giro);
            // Positions stay as placed, but each lookup point is remapped axis by axis so the
            // model's 3rd-to-97th percentile span matches the base's, and stray outliers do not
            // skew the match.
            if (uniforme)
            {
                var bx = Rango(k => bv[k].x, bv.Length);
                var by = Rango(k => bv[k].y, bv.Length);
                var bz = Rango(k => bv[k].z, bv.Length);
                var ox = Rango(k => outV[k].x, outV.Length);
                var oy = Rango(k => outV[k].y, outV.Length);
                var oz = Rango(k => outV[k].z, outV.Length);
                for (int i = 0; i < outV.Length; i++)
                    pesos[i] = bw[Cercano(new Vector3(Pasa(outV[i].x, ox, bx), Pasa(outV[i].y, oy, by), Pasa(outV[i].z, oz, bz)), out _)];
            }
            else
                for (int i = 0; i < verts.Count; i++) pesos[i] = bw[Cercano(outV[i], out _)];
            Func<Vector3, int, float> aHueso = null;
            // Armour models get the lever-arm pass and the full stray-weight pass with the base
            // bones.
            if (parejo && huesos != null) aHueso = FixLeverArms(outV, pesos, baseMesh.bindposes, huesos);
            if (parejo) FixStrayWeights(outV, tris, pesos, aHueso, huesos, baseMesh.bindposes, true, true);
            else if (Environment.GetEnvironmentVariable("MB_OMEGA_PESOS") != "0")
                FixStrayWeights(outV, tris, pesos, null, null, null, false, Environment.GetEnvironmentVariable("MB_OMEGA_PESOS") != "suave");
            // 32-bit indices let the combined mesh exceed 65 535 vertices.
            var mesh = new Mesh { name = "Meshy_" + id + "_prestado", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = outV;
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.boneWeights = pesos;
            // The base bind poses pair with the base bone array the mesh is placed on.
            mesh.bindposes = baseMesh.bindposes;
            borrowed[id] = mesh;
            return mesh;
        }

        /// <summary>Cose una malla sin skin a los huesos del rig procedural: cada punto toma el hueso de la pieza
        /// procedural más cercana, con mezcla en las juntas; las pinzas reciben su parte de la cabeza.</summary>
        static Transform AutoRig(SpeciesDef sp, string id, BeastRig rig, GameObject inst, Renderer[] procedural, Bounds pb, Color prim, bool wild)
        {
            // The same four quarter turns around y as Coloca in BorrowedMesh.
            Vector3 Giro(Vector3 v, int g) => g == 0 ? v : g == 1 ? new Vector3(-v.x, v.y, -v.z) : g == 2 ? new Vector3(v.z, v.y, -v.x) : new Vector3(-v.z, v.y, v.x);
            float DSeg(Vector3 p, Vector3 s0, Vector3 s1)
            {
                var ab = s1 - s0;
                // Clamped projection onto the segment, so points beyond either end measure to that
                // end.
                float f = Mathf.Clamp01(Vector3.Dot(p - s0, ab) / Mathf.Max(1e-5f, ab.sqrMagnitude));
                return (p - (s0 + ab * f)).magnitude;
            }
            // The body is bone 0 and also the fallback of BoneOf for renderers outside every
            // listed bone.
            var boneSet = new List<Transform> { rig.body };
            Vector3 Encaja(Vector3 p, Bounds de, int g)
            {
                // Stretches each axis of box de onto the procedural box pb after the chosen turn.
                var k = Giro(p - de.center, g);
                var s = g < 2 ? de.size : new Vector3(de.size.z, de.size.y, de.size.x);
                return pb.center + new Vector3(k.x * pb.size.x / Mathf.Max(1e-4f, s.x), k.y * pb.size.y / Mathf.Max(1e-4f, s.y), k.z * pb.size.z / Mathf.Max(1e-4f, s.z));
            }
            int BoneOf(Transform nodo)
            {
                // Walks up from the renderer to the nearest ancestor that is a listed bone.
                for (; nodo != null && nodo != rig.model; nodo = nodo.parent)
                {
                    int i = boneSet.IndexOf(nodo);
                    if (i >= 0) return i;
                }
                return 0;
            }
            // Order: body, head, hip and knee of each leg, tail segments, then pincers last so
            // they sit at primeraPinza and primeraPinza + 1.
            if (rig.head != null) boneSet.Add(rig.head);
            foreach (var leg in rig.legs)
            {
                if (leg.hip != null) boneSet.Add(leg.hip);
                if (leg.knee != null) boneSet.Add(leg.knee);
            }
            foreach (var t in rig.tail) if (t != null) boneSet.Add(t);
            int primeraPinza = boneSet.Count;
            foreach (var t in rig.pincers) if (t != null) boneSet.Add(t);
            // The key includes box size and centre rounded to two decimals, so differently sized
            // beasts of one model get separate meshes.
            string clave = id + "|" + boneSet.Count + "|" + pb.size.ToString("F2") + "|" + pb.center.ToString("F2");
            if (!sewn.TryGetValue(clave, out var mesh) || mesh == null)
            {
                bool otro = id != sp.id;
                // For non-base models the prefab's own root rotation is put back on the instance
                // that Attach reset, so vertices come out as authored before the turn is chosen.
                if (otro) inst.transform.localRotation = Prefab(id).transform.localRotation;
                var mfs = inst.GetComponentsInChildren<MeshFilter>();
                // Null here makes Attach show the procedural body again.
                if (mfs.Length == 0) return null;
                var toModel = rig.model.worldToLocalMatrix;
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                var tris = new List<int>();
                foreach (var mf in mfs)
                {
                    var m = mf.sharedMesh;
                    if (m == null || !m.isReadable) continue;
                    // Vertices are gathered in rig.model space, the same space the procedural
                    // boxes and bind poses use.
                    var toM = toModel * mf.transform.localToWorldMatrix;
                    int b0 = verts.Count;
                    foreach (var v in m.vertices) verts.Add(toM.MultiplyPoint3x4(v));
                    var uv = m.uv;
                    for (int i = 0; i < m.vertexCount; i++) uvs.Add(i < uv.Length ? uv[i] : Vector2.zero);
                    foreach (int t in m.triangles) tris.Add(b0 + t);
                }
                if (verts.Count == 0) return null;
                var caja = new Bounds(verts[0], Vector3.zero);
                foreach (var v in verts) caja.Encapsulate(v);
                int giro = 0;
                if (otro && Prefab(sp.id) != null)
                {
                    // El giro del modelo se elige comparándolo con la base de su especie.
                    var guia = UnityEngine.Object.Instantiate(Prefab(sp.id), rig.model, false);
                    guia.transform.localPosition = Vector3.zero;
                    guia.transform.localRotation = Quaternion.identity;
                    guia.transform.localScale = Vector3.one;
                    var guiaPts = new List<Vector3>();
                    foreach (var mf in guia.GetComponentsInChildren<MeshFilter>())
                    {
                        if (mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                        var toM = toModel * mf.transform.localToWorldMatrix;
                        var vs = mf.sharedMesh.vertices;
                        // Up to about 1500 points per mesh: 6000 vertices gives a stride of 4.
                        for (int i = 0; i < vs.Length; i += Mathf.Max(1, vs.Length / 1500)) guiaPts.Add(toM.MultiplyPoint3x4(vs[i]));
                    }
                    if (Application.isPlaying) UnityEngine.Object.Destroy(guia); else UnityEngine.Object.DestroyImmediate(guia);
                    // Fewer than 51 guide points keeps turn 0.
                    if (guiaPts.Count > 50)
                    {
                        var cg = new Bounds(guiaPts[0], Vector3.zero);
                        foreach (var v in guiaPts) cg.Encapsulate(v);
                        for (int i = 0; i < guiaPts.Count; i++) guiaPts[i] = Encaja(guiaPts[i], cg, 0);
                        float mejor = float.MaxValue;
                        for (int g = 0; g < 4; g++)
                        {
                            float suma = 0f;
                            int cuenta = 0;
                            // Up to about 300 model points per turn, each compared by brute force
                            // with every guide point; the turn with the lowest mean distance wins.
                            for (int i = 0; i < verts.Count; i += Mathf.Max(1, verts.Count / 300))
                            {
                                var p = Encaja(verts[i], caja, g);
                                float d = float.MaxValue;
                                foreach (var q in guiaPts) { float e = (q - p).sqrMagnitude; if (e < d) d = e; }
                                suma += Mathf.Sqrt(d);
                                cuenta++;
                            }
                            suma /= Mathf.Max(1, cuenta);
                            if (suma < mejor) { mejor = suma; giro = g; }
                        }
                        if (Application.isEditor && !Application.isPlaying)
                            Debug.Log("[Meshy] cosido " + id + ": giro elegido " + (giro == 0 ? 0 : giro == 1 ? 180 : giro == 2 ? 90 : 270) + "°");
                    }
                }
                // The vertices are stretched onto the procedural box with the chosen turn and keep
                // those positions in the final mesh.
                for (int i = 0; i < verts.Count; i++) verts[i] = Encaja(verts[i], caja, giro);
                var piezas = new List<(Bounds b, int hueso)>();
                foreach (var r in procedural)
                    if (r != null && !(r is ParticleSystemRenderer)) piezas.Add((RBounds(rig.model, r), BoneOf(r.transform)));
                var pesos = new BoneWeight[verts.Count];
                for (int i = 0; i < verts.Count; i++)
                {
                    var p = verts[i];
                    float d1 = float.MaxValue, d2 = float.MaxValue;
                    int h1 = 0, h2 = 0;
                    foreach (var pz in piezas)
                    {
                        // Gap to the box plus 15 % of the distance to its centre, so among
                        // overlapping boxes the one with the nearer centre wins.
                        float d = Mathf.Sqrt(pz.b.SqrDistance(p)) + (pz.b.center - p).magnitude * 0.15f;
                        if (d < d1)
                        {
                            // When the best changes bone, the old best becomes second, so the
                            // second is always a different bone.
                            if (pz.hueso != h1) { d2 = d1; h2 = h1; }
                            d1 = d; h1 = pz.hueso;
                        }
                        else if (d < d2 && pz.hueso != h1) { d2 = d; h2 = pz.hueso; }
                    }
                    // Example: band = max(0.05, 3 % of the box diagonal) = 0.1, d1 0.2 and d2 0.25
                    // give 1 − 0.5 = 0.5, halved to 0.25, so weights 0.75 and 0.25; equal
                    // distances give 0.5 each.
                    float mezcla = d2 < float.MaxValue ? Mathf.Clamp01(1f - (d2 - d1) / Mathf.Max(0.05f, pb.size.magnitude * 0.03f)) * 0.5f : 0f;
                    pesos[i] = new BoneWeight { boneIndex0 = h1, weight0 = 1f - mezcla, boneIndex1 = h2, weight1 = mezcla };
                }
                // Runs only with exactly two pincers, a head, and both pincers in the bone list.
                if (rig.pincers.Count == 2 && rig.head != null && boneSet.Count == primeraPinza + 2)
                {
                    int cabeza = boneSet.IndexOf(rig.head);
                    // Points are tested in head space, where the pincer polylines below are laid
                    // out.
                    var toHead = rig.head.worldToLocalMatrix * rig.model.localToWorldMatrix;
                    float ancho = sp.bodyWidth;
                    for (int i = 0; i < verts.Count; i++)
                    {
                        if (pesos[i].boneIndex0 != cabeza) continue;
                        var p = toHead.MultiplyPoint3x4(verts[i]);
                        // The side is the sign of head-local x and picks pincer primeraPinza or
                        // primeraPinza + 1.
                        int lado = p.x < 0f ? 0 : 1;
                        float sx = lado == 0 ? -1f : 1f;
                        // Each pincer is a three-segment polyline in head space whose x offsets
                        // scale with the species bodyWidth.
                        var a0 = new Vector3(sx * ancho * 0.5f, -0.05f, -0.1f);
                        var a1 = new Vector3(sx * ancho * 0.88f, -0.06f, 0.5f);
                        var a2 = new Vector3(sx * ancho * 0.68f, -0.1f, 1.25f);
                        var a3 = new Vector3(sx * ancho * 0.68f - sx * 0.04f, -0.1f, 2.45f);
                        float aPinza = Mathf.Max(0f, Mathf.Min(DSeg(p, a0, a1), Mathf.Min(DSeg(p, a1, a2), DSeg(p, a2, a3))) - 0.3f);
                        float aCabeza = Mathf.Max(0f, DSeg(p, new Vector3(0f, 0f, -0.25f), new Vector3(0f, -0.05f, 1f)) - 0.45f);
                        // Distances are taken beyond 0.3 of the pincer and 0.45 of the head axis.
                        // Example: pincer 0 and head 0.1 give k = 0.5 + 0.1/0.35 ≈ 0.79 for the
                        // pincer.
                        float k = Mathf.Clamp01(0.5f + (aCabeza - aPinza) / 0.35f);
                        // Points clearly nearer the head than the pincer keep their full head
                        // weight.
                        if (k <= 0.02f) continue;
                        pesos[i] = new BoneWeight { boneIndex0 = primeraPinza + lado, weight0 = k, boneIndex1 = cabeza, weight1 = 1f - k };
                    }
                }
                mesh = new Mesh { name = "Meshy_" + id + "_cosido", indexFormat = IndexFormat.UInt32 };
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                mesh.boneWeights = pesos;
                var binds = new Matrix4x4[boneSet.Count];
                // Bind poses from the procedural bones' current pose relative to rig.model,
                // matching the model-space vertices.
                for (int i = 0; i < boneSet.Count; i++) binds[i] = boneSet[i].worldToLocalMatrix * rig.model.localToWorldMatrix;
                mesh.bindposes = binds;
                sewn[clave] = mesh;
            }
            // A new object is made on every call, sharing the cached mesh; the bone array is this
            // rig's own.
            var go = new GameObject("Meshy_" + id);
            go.transform.SetParent(rig.model, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = boneSet.ToArray();
            smr.rootBone = rig.model;
            smr.sharedMaterial = MaterialFor(sp, id, prim, wild);
            // No localBounds are set here, so the renderer computes its box from the bones each
            // frame.
            smr.updateWhenOffscreen = true;
            rig.meshy = go.transform;
            // Sewn wind-armour models get jets from the same placement as skinned ones.
            Jets(id, rig, smr);
            return go.transform;
        }

        /// <summary>
        /// Percentile of the sampled back heights the turret base is seated on; MB_ASIENTO
        /// overrides it, read with the invariant culture so "0.3" parses the same everywhere.
        /// </summary>
        static float SeatPct => float.TryParse(Environment.GetEnvironmentVariable("MB_ASIENTO"), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0.2f;

        /// <summary>
        /// Upper percentile that limits how high clearing the barrel may lift the base; MB_TOPE
        /// overrides it.
        /// </summary>
        static float SeatTop => float.TryParse(Environment.GetEnvironmentVariable("MB_TOPE"), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0.85f;

        /// <summary>Desplazamiento hacia delante del asiento del arma, en fracciones del largo del modelo.</summary>
        static float SeatShift(string meshyName)
        {
            // MB_CORRE overrides the shift for every species at once.
            if (float.TryParse(Environment.GetEnvironmentVariable("MB_CORRE"), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return v;
            // Example: "Meshy_brasero_arm_viento" loses its prefix and everything from the first
            // underscore, giving "brasero" and a shift of 0.14.
            string especie = meshyName.StartsWith("Meshy_") ? meshyName.Substring(6) : meshyName;
            int c = especie.IndexOf('_');
            if (c > 0) especie = especie.Substring(0, c);
            return especie == "brasero" ? 0.14f : 0f;
        }

        /// <summary>Pie de torreta sin el disco ancho de abajo: se quitan los triángulos por debajo del corte.</summary>
        static Mesh BaseWithoutDisc(Mesh src, Matrix4x4 toModel)
        {
            // Cached per source mesh; the same source always gives the same cut mesh.
            if (sinDisco.TryGetValue(src, out var hecha) && hecha != null) return hecha;
            var v = src.vertices;
            var tri = src.triangles;
            var uv = src.uv;
            var nor = src.normals;
            var pm = new Vector3[v.Length];
            var caja = new Bounds(toModel.MultiplyPoint3x4(v[0]), Vector3.zero);
            for (int i = 0; i < v.Length; i++) { pm[i] = toModel.MultiplyPoint3x4(v[i]); caja.Encapsulate(pm[i]); }
            // Radio por franja de altura: el disco son las franjas bajas casi tan anchas como la más ancha.
            var radio = new float[24];
            // The widest horizontal radius is recorded for each of 24 height bands and overall,
            // measured from the box centre in model space.
            float maxR = 0f;
            for (int i = 0; i < pm.Length; i++)
            {
                float r = new Vector2(pm[i].x - caja.center.x, pm[i].z - caja.center.z).magnitude;
                int f = Mathf.Clamp((int)((pm[i].y - caja.min.y) / Mathf.Max(1e-5f, caja.size.y) * 24f), 0, 23);
                if (r > radio[f]) radio[f] = r;
                if (r > maxR) maxR = r;
            }
            // Counts bottom bands at least 88 % as wide as the widest; the first narrower band
            // ends the disc.
            int disco = 0;
            while (disco < 24 && radio[disco] >= maxR * 0.88f) disco++;
            float extra = float.TryParse(Environment.GetEnvironmentVariable("MB_CORTE"), NumberStyles.Float, CultureInfo.InvariantCulture, out float e) ? e : 0.13f;
            // Example: two disc bands give 2/24 ≈ 0.083, clamped up to 0.12, plus the default 0.13
            // (MB_CORTE) makes 0.25, cutting at a quarter of the height.
            float corte = Mathf.Clamp(disco / 24f, 0.12f, 0.5f) + extra;
            float yCorte = caja.min.y + caja.size.y * corte;
            var nuevo = new int[v.Length];
            for (int i = 0; i < nuevo.Length; i++) nuevo[i] = -1;
            var nv = new List<Vector3>();
            var nuv = new List<Vector2>();
            var nn = new List<Vector3>();
            var nt = new List<int>();
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                // A triangle is dropped only when all three corners lie below the cut; triangles
                // crossing it stay.
                if (pm[tri[t]].y < yCorte && pm[tri[t + 1]].y < yCorte && pm[tri[t + 2]].y < yCorte) continue;
                for (int k = 0; k < 3; k++)
                {
                    int a = tri[t + k];
                    // Kept vertices are renumbered in first-use order and keep their original
                    // mesh-space positions, UVs and, when present for every vertex, normals.
                    if (nuevo[a] < 0)
                    {
                        nuevo[a] = nv.Count;
                        nv.Add(v[a]);
                        nuv.Add(a < uv.Length ? uv[a] : Vector2.zero);
                        if (nor.Length == v.Length) nn.Add(nor[a]);
                    }
                    nt.Add(nuevo[a]);
                }
            }
            // With fewer than 10 triangles left the source is kept and cached as its own result.
            if (nt.Count < 30) { sinDisco[src] = src; return src; }
            var m = new Mesh { name = src.name + "_sin_disco", indexFormat = IndexFormat.UInt32 };
            m.SetVertices(nv);
            m.SetUVs(0, nuv);
            m.SetTriangles(nt, 0);
            if (nn.Count == nv.Count) m.SetNormals(nn); else m.RecalculateNormals();
            m.RecalculateBounds();
            if (Application.isEditor && !Application.isPlaying)
                Debug.Log("[Meshy] base sin disco: corte al " + (corte * 100f).ToString("F0") + " % del alto · triángulos " + (tri.Length / 3) + " → " + (nt.Count / 3));
            sinDisco[src] = m;
            return m;
        }

        /// <summary>Asienta las torretas sobre el lomo del modelo: muestrea la altura de la malla bajo el pie y lo
        /// sube o baja hasta ella.</summary>
        static void SeatWeapons(BeastRig rig, SkinnedMeshRenderer smr, List<Transform> roots, Bounds pb)
        {
            // Pick from a sorted list by fraction. Example: 20 heights and 0.2 give index 4.
            float De(List<float> l, float f) => l[Mathf.Clamp(Mathf.FloorToInt(l.Count * f), 0, l.Count - 1)];
            var mesh = smr.sharedMesh;
            var bones = smr.bones;
            if (mesh == null || !mesh.isReadable || bones == null || bones.Length == 0) return;
            var sd = Skin(mesh);
            // Bind poses must cover every bone; the halved samples from Skin are only used for
            // this check and the bind array.
            if (sd == null || sd.bind.Length < bones.Length) return;
            var toModel = rig.model.worldToLocalMatrix;
            var m = new Matrix4x4[bones.Length];
            for (int k = 0; k < bones.Length; k++)
                m[k] = bones[k] != null ? toModel * bones[k].localToWorldMatrix * sd.bind[k] : Matrix4x4.zero;
            // Rebuilt when the vertex count differs or rig.meshy's scale or position moved;
            // otherwise the positions of the beast that built the entry are reused.
            if (!tops.TryGetValue(mesh, out var td) || td == null || td.p.Length != mesh.vertexCount
                || (td.escala - rig.meshy.localScale).sqrMagnitude > 1e-6f || (td.lugar - rig.meshy.localPosition).sqrMagnitude > 1e-6f)
            {
                var v = mesh.vertices;
                var w = mesh.boneWeights;
                td = new TopData { p = new Vector3[v.Length], tri = mesh.triangles, escala = rig.meshy.localScale, lugar = rig.meshy.localPosition };
                for (int i = 0; i < v.Length; i++)
                {
                    var bw = w[i];
                    var p = v[i];
                    td.p[i] = m[bw.boneIndex0].MultiplyPoint3x4(p) * bw.weight0 + m[bw.boneIndex1].MultiplyPoint3x4(p) * bw.weight1
                            + m[bw.boneIndex2].MultiplyPoint3x4(p) * bw.weight2 + m[bw.boneIndex3].MultiplyPoint3x4(p) * bw.weight3;
                }
                tops[mesh] = td;
            }
            // Alturas de la superficie del modelo en una rejilla de 7×7 dentro de una elipse alrededor de centro.
            List<float> Alturas(Vector3 centro, float radio, out float alto)
            {
                // Heights on a 7 × 7 grid over an ellipse half as wide in x as long in z; each
                // cell keeps the highest surface point found, so the back rather than the belly is
                // sampled.
                var celdas = new float[49];
                for (int i = 0; i < celdas.Length; i++) celdas[i] = float.MinValue;
                float rx = radio * 0.5f, rz = radio;
                var pt = td.p;
                var tri = td.tri;
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    Vector3 a = pt[tri[i]], b = pt[tri[i + 1]], c = pt[tri[i + 2]];
                    float x0 = Mathf.Min(a.x, Mathf.Min(b.x, c.x)), x1 = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
                    if (x1 < centro.x - rx || x0 > centro.x + rx) continue;
                    float z0 = Mathf.Min(a.z, Mathf.Min(b.z, c.z)), z1 = Mathf.Max(a.z, Mathf.Max(b.z, c.z));
                    if (z1 < centro.z - rz || z0 > centro.z + rz) continue;
                    // A triangle with zero area seen from above cannot be interpolated and is
                    // skipped.
                    float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                    if (Mathf.Abs(det) < 1e-10f) continue;
                    for (int r = 0; r < 7; r++)
                    {
                        // Cell centres run from −6/7 to 6/7 of the radius; row 3 is the centre
                        // line.
                        float sz = (r + 0.5f) / 7f * 2f - 1f;
                        float z = centro.z + sz * rz;
                        if (z < z0 || z > z1) continue;
                        for (int u = 0; u < 7; u++)
                        {
                            float sx = (u + 0.5f) / 7f * 2f - 1f;
                            // Cells outside the unit circle are skipped, trimming the grid's
                            // corners to the ellipse.
                            if (sx * sx + sz * sz > 1f) continue;
                            float x = centro.x + sx * rx;
                            if (x < x0 || x > x1) continue;
                            float l0 = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
                            float l1 = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
                            float l2 = 1f - l0 - l1;
                            // A small tolerance keeps points on shared edges from falling between
                            // two triangles.
                            if (l0 < -0.001f || l1 < -0.001f || l2 < -0.001f) continue;
                            float y = l0 * a.y + l1 * b.y + l2 * c.y;
                            if (y > celdas[r * 7 + u]) celdas[r * 7 + u] = y;
                        }
                    }
                }
                // The sorted list holds only cells that some triangle covered; alto is the highest
                // of them.
                alto = float.MinValue;
                var l = new List<float>();
                foreach (float y in celdas)
                    if (y > float.MinValue) { l.Add(y); if (y > alto) alto = y; }
                l.Sort();
                return l;
            }
            // Only pieces holding turretYaw or turretYaw2 are seated; other accessories keep their
            // height.
            foreach (var v in roots)
            {
                bool torreta1 = rig.turretYaw != null && (rig.turretYaw == v || rig.turretYaw.IsChildOf(v));
                if (!torreta1 && !(rig.turretYaw2 != null && (rig.turretYaw2 == v || rig.turretYaw2.IsChildOf(v)))) continue;
                float corre = SeatShift(rig.meshy.name);
                // The forward shift is a fraction of the procedural length, moved along
                // rig.model's forward axis.
                if (corre != 0f) v.position += rig.model.TransformVector(Vector3.forward * (corre * pb.size.z));
                bool any = false;
                Bounds caja = default;
                foreach (var r in v.GetComponentsInChildren<Renderer>())
                {
                    var b = RBounds(rig.model, r);
                    if (!any) { caja = b; any = true; } else caja.Encapsulate(b);
                }
                if (!any) continue;
                var giro = torreta1 ? rig.turretYaw : rig.turretYaw2;
                // The grid is centred under the turret's pivot when there is one, else under the
                // piece's box.
                var centro = giro != null ? rig.model.InverseTransformPoint(giro.position) : caja.center;
                Renderer pie = null, arma = null;
                // Visible Meshy weapon renderers are found by name, so seating depends on what
                // AttachWeapon has placed.
                foreach (var r in v.GetComponentsInChildren<Renderer>())
                {
                    if (r.forceRenderingOff || !r.enabled) continue;
                    if (r.name == "Meshy_arma_base") pie = r;
                    else if (r.name.StartsWith("Meshy_arma_")) arma = r;
                }
                float sube;
                if (pie != null)
                {
                    var bp = RBounds(rig.model, pie);
                    // Radius = the larger of the base's smaller half-size and 3 % of the length,
                    // enlarged by 1.3.
                    var alturas = Alturas(new Vector3(bp.center.x, 0f, bp.center.z), Mathf.Max(Mathf.Min(bp.extents.x, bp.extents.z), pb.size.z * 0.03f) * 1.3f, out float alto);
                    if (alturas.Count == 0) continue;
                    float tapa = De(alturas, SeatPct) - pb.size.y * 0.01f;
                    float libra = arma != null ? De(alturas, 0.9f) - (RBounds(rig.model, arma).min.y - bp.min.y) + pb.size.y * 0.005f : float.MinValue;
                    float tope = De(alturas, SeatTop) - pb.size.y * 0.01f;
                    // Example: tapa 0.5, libra 0.7 and tope 0.6 give min(0.7, 0.6) = 0.6, so
                    // clearing the back is limited by tope but never drops below tapa.
                    float y = Mathf.Min(Mathf.Max(tapa, libra), Mathf.Max(tapa, tope));
                    sube = y - bp.min.y;
                    if (Application.isEditor && !Application.isPlaying)
                        Debug.Log("[Meshy] asiento " + rig.meshy.name + ": manda " + (y < libra ? "no volar (tope)" : libra > tapa ? "librar lo alto" : "tapar el hueco")
                            + " · pie a " + ((alto - y) / pb.size.y * 100f).ToString("F0") + " % del alto bajo lo más alto");
                }
                else
                {
                    var alturas = Alturas(centro, Mathf.Max(Mathf.Min(caja.extents.x, caja.extents.z), pb.size.z * 0.06f) * 0.7f, out _);
                    if (alturas.Count == 0) continue;
                    // Without a Meshy base: the higher of the 35th percentile and the 70th minus 9
                    // % of the height, minus the piece's bottom and a further 2 % of the height.
                    sube = Mathf.Max(De(alturas, 0.35f), De(alturas, 0.7f) - pb.size.y * 0.09f) - caja.min.y - pb.size.y * 0.02f;
                }
                // The lift is applied along rig.model's up, moving the whole piece.
                v.position += rig.model.TransformVector(Vector3.up * sube);
            }
        }

        /// <summary>Cuelga una pieza del hueso del modelo más cercano de la zona a la que pertenecía en el rig
        /// procedural (cabeza, cola, pata o tronco).</summary>
        public static void Follow(Transform piece, Transform anchor, BeastRig rig, Transform[] bones = null)
        {
            if (piece == null || rig == null || rig.meshy == null) return;
            if (bones == null)
            {
                var smr = rig.meshy.GetComponentInChildren<SkinnedMeshRenderer>();
                if (smr == null) return;
                bones = smr.bones;
            }
            // The trunk names are the default when the anchor is not under the head, a tail
            // segment or a leg.
            var nombres = new[] { "spine", "hips", "pelvis" };
            if (anchor != null)
            {
                // Checked in this order, so an anchor under the head wins over tail or legs; a leg
                // anchor under the knee looks for "<front|rear>Lwr" or "Horselink", otherwise
                // "<front|rear>Upr".
                if (rig.head != null && (anchor == rig.head || anchor.IsChildOf(rig.head))) nombres = new[] { "head" };
                else if (rig.tail.Count > 0 && rig.tail.Exists(t => t != null && (anchor == t || anchor.IsChildOf(t)))) nombres = new[] { "tail" };
                else
                    foreach (var leg in rig.legs)
                    {
                        if (leg.hip == null || !(anchor == leg.hip || anchor.IsChildOf(leg.hip))) continue;
                        bool bajo = leg.knee != null && (anchor == leg.knee || anchor.IsChildOf(leg.knee));
                        string lado = leg.front ? "front" : "rear";
                        nombres = bajo ? new[] { lado + "Lwr", lado + "Horselink" } : new[] { lado + "Upr" };
                        break;
                    }
            }
            Transform mejor = null;
            // Names match as case-insensitive substrings; among matches the nearest bone in world
            // space wins.
            float d = float.MaxValue;
            for (int pasada = 0; pasada < 2 && mejor == null; pasada++)   // primero por nombre; si no hay, cualquiera
                foreach (var b in bones)
                {
                    if (b == null) continue;
                    if (pasada == 0)
                    {
                        bool coincide = false;
                        foreach (var nom in nombres)
                            if (b.name.IndexOf(nom, StringComparison.OrdinalIgnoreCase) >= 0) { coincide = true; break; }
                        if (!coincide) continue;
                    }
                    float e = (b.position - piece.position).sqrMagnitude;
                    if (e < d) { d = e; mejor = b; }
                }
            // The world pose is kept, so the piece stays where it was seated and then moves with
            // the bone.
            if (mejor != null) piece.SetParent(mejor, true);
        }

        /// <summary>Deja el modelo como cadáver al morir la criatura: suelto en la escena y con su clip de muerte,
        /// o congelado en una malla si no tiene animaciones.</summary>
        public static void LeaveCorpse(BeastRig rig)
        {
            // Only in play mode, where the model can outlive the beast.
            if (rig == null || rig.meshy == null || !Application.isPlaying) return;
            var tr = rig.meshy;
            // rig.meshy is cleared first, so the rig no longer points at the model whichever
            // branch runs.
            rig.meshy = null;
            // Without Animation the model is baked in its current pose into a separate static
            // object at the same world pose; the baked mesh is handed to MeshyCorpse as own, and
            // the skinned model is left where it is.
            if (tr.GetComponent<Animation>() == null)
            {
                var smr = tr.GetComponent<SkinnedMeshRenderer>();
                if (smr == null) return;
                var baked = new Mesh();
                smr.BakeMesh(baked, false);
                var go = new GameObject("Meshy_cuerpo");
                go.transform.SetPositionAndRotation(tr.position, tr.rotation);
                go.AddComponent<MeshFilter>().sharedMesh = baked;
                go.AddComponent<MeshRenderer>().sharedMaterial = smr.sharedMaterial;
                go.AddComponent<MeshyCorpse>().own = baked;
                return;
            }
            // The driver is removed so it stops playing gait clips on the corpse before it is
            // detached with its world pose kept.
            var drv = tr.GetComponent<MeshyBeastAnim>();
            if (drv != null) UnityEngine.Object.Destroy(drv);
            tr.SetParent(null, true);
            var anim = tr.GetComponent<Animation>();
            // Plays the first state whose name contains "dead" or "death" (case-sensitive); if
            // none matches, the current animation is left running.
            if (anim != null)
                foreach (AnimationState st in anim)
                    if (st.name.Contains("dead") || st.name.Contains("death"))
                    {
                        st.speed = 1f;
                        anim.CrossFade(st.name, 0.1f);
                        break;
                    }
            tr.gameObject.AddComponent<MeshyCorpse>();
        }

        /// <summary>Caja de un renderer en el espacio <paramref name="space"/>, a partir de la caja local de su malla.</summary>
        internal static Bounds RBounds(Transform space, Renderer r)
        {
            // The mesh's local bounds are used rather than Renderer.bounds, then carried into
            // space.
            Bounds local;
            Matrix4x4 toSpace;
            var mf = r.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                local = mf.sharedMesh.bounds;
                toSpace = space.worldToLocalMatrix * r.transform.localToWorldMatrix;
            }
            else if (r is SkinnedMeshRenderer s)
            {
                // A skinned renderer's localBounds are relative to its root bone, or to itself
                // without one.
                local = s.localBounds;
                var raiz = s.rootBone != null ? s.rootBone : s.transform;
                toSpace = space.worldToLocalMatrix * raiz.localToWorldMatrix;
            }
            else return LocalBounds(space, r.bounds);
            // All eight corners are transformed, so rotation between the two spaces yields the
            // enclosing axis-aligned box.
            var c = local.center;
            var e = local.extents;
            var b = new Bounds(toSpace.MultiplyPoint3x4(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(toSpace.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        /// <summary>Caja de mundo pasada al espacio <paramref name="space"/>.</summary>
        internal static Bounds LocalBounds(Transform space, Bounds world)
        {
            var c = world.center;
            var e = world.extents;
            // Corners go through the inverse transform one by one, so scale and rotation of space
            // are both included.
            var b = new Bounds(space.InverseTransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(space.InverseTransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        /// <summary>Caja de un skinned mesh en la postura actual de sus huesos, recorriendo sus vértices.</summary>
        internal static Bounds SkinnedBounds(Transform space, SkinnedMeshRenderer smr)
        {
            var mesh = smr.sharedMesh;
            var bones = smr.bones;
            // Unreadable meshes and renderers without bones fall back to the renderer's world
            // bounds.
            if (mesh == null || bones == null || bones.Length == 0 || !mesh.isReadable) return LocalBounds(space, smr.bounds);
            var sd = Skin(mesh);
            if (sd == null || sd.bind.Length < bones.Length) return LocalBounds(space, smr.bounds);
            var toSpace = space.worldToLocalMatrix;
            var m = new Matrix4x4[bones.Length];
            for (int k = 0; k < bones.Length; k++)
                m[k] = bones[k] != null ? toSpace * bones[k].localToWorldMatrix * sd.bind[k] : Matrix4x4.zero;
            bool any = false;
            Bounds b = default;
            // Only every second vertex is visited (from Skin), which suffices for a box.
            for (int i = 0; i < sd.v.Length; i++)
            {
                var bw = sd.w[i];
                var v = sd.v[i];
                var p = m[bw.boneIndex0].MultiplyPoint3x4(v) * bw.weight0 + m[bw.boneIndex1].MultiplyPoint3x4(v) * bw.weight1
                      + m[bw.boneIndex2].MultiplyPoint3x4(v) * bw.weight2 + m[bw.boneIndex3].MultiplyPoint3x4(v) * bw.weight3;
                if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
            }
            return b;
        }

        /// <summary>Posición, rotación y escala locales de cada hueso en la pose con la que se modeló la malla.</summary>
        public static PoseMap BindLocals(SkinnedMeshRenderer smr)
        {
            var mesh = smr != null ? smr.sharedMesh : null;
            if (mesh == null) return null;
            var bones = smr.bones;
            var bind = mesh.bindposes;
            // Bind poses must cover every bone in the array.
            if (bones == null || bind == null || bind.Length < bones.Length) return null;
            var mundo = new Dictionary<Transform, Matrix4x4>();
            var raiz = smr.transform.localToWorldMatrix;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) mundo[bones[i]] = raiz * bind[i].inverse;
            var pose = new PoseMap();
            foreach (var kv in mundo)
            {
                var padre = kv.Key.parent;
                // A parent that is a bone uses its bind-time world matrix; other parents use their
                // current world matrix, and a bone with no parent uses identity.
                var mp = padre == null ? Matrix4x4.identity : mundo.TryGetValue(padre, out var pm) ? pm : padre.localToWorldMatrix;
                var local = mp.inverse * kv.Value;
                // Scale comes from the matrix's lossy scale, so shear, if any, is not kept.
                pose[kv.Key] = ((Vector3)local.GetColumn(3), local.rotation, local.lossyScale);
            }
            return pose;
        }

        public static bool IsLegBone(Transform t)
        {
            if (t == null) return false;
            string n = t.name.ToLowerInvariant();
            // Any of these lower-case substrings marks a leg bone, for example "frontUpr" or
            // "rearHorselink".
            return n.Contains("toe") || n.Contains("foot") || n.Contains("front") || n.Contains("rear") || n.Contains("leg");
        }

        /// <summary>Pose modelada de la malla; si el esqueleto se modeló mirando al revés que sus animaciones, se gira
        /// media vuelta alrededor de la cadera del reposo.</summary>
        public static PoseMap ModeledPose(SkinnedMeshRenderer smr, Animation anim, Transform space)
        {
            var pose = BindLocals(smr);
            // Without an Animation or space there is no clip to compare with, so the bind pose is
            // returned as is.
            if (pose == null || anim == null || space == null) return pose;
            string idle = null;
            foreach (AnimationState st in anim)
                if (st.name.ToLowerInvariant().Contains("idle")) { idle = st.name; break; }
            Transform head = null, hips = null;
            foreach (var t in pose.Keys)
            {
                if (t.name == "head") head = t;
                else if (t.name == "hips") hips = t;
            }
            // Returns the bind pose unchanged when there is no idle clip or no bones named exactly
            // "head" and "hips"; bones are not moved then.
            if (idle == null || head == null || hips == null) return pose;
            // Frame 0 of the idle clip gives the facing and the hips position the pose is compared
            // with.
            SampleClip(anim, idle, 0f);
            var frenteClip = space.InverseTransformVector(head.position - hips.position);
            var caderaClip = space.InverseTransformPoint(hips.position);
            ApplyPose(pose);
            var frentePose = space.InverseTransformVector(head.position - hips.position);
            frenteClip.y = 0f;
            frentePose.y = 0f;
            // Facing is compared on the ground plane only; when the two directions agree, the
            // bones are left in the bind pose applied just above.
            if (Vector3.Dot(frenteClip, frentePose) >= 0f) return pose;
            var girada = new PoseMap(pose);
            var raices = new List<Transform>();
            // Roots are bones whose parent is not in the pose; turning them turns the whole
            // skeleton.
            foreach (var t in pose.Keys) if (t.parent == null || !pose.ContainsKey(t.parent)) raices.Add(t);
            foreach (var t in raices)
            {
                // The half turn is around space's up axis expressed in the parent's local frame.
                var eje = t.parent != null ? t.parent.InverseTransformDirection(space.up) : space.up;
                var q = Quaternion.AngleAxis(180f, eje);
                girada[t] = (q * pose[t].Item1, q * pose[t].Item2, pose[t].Item3);
            }
            ApplyPose(girada);
            var cadera = space.InverseTransformPoint(hips.position);
            // After the turn the hips are moved back over the idle clip's hips on x and z; height
            // is kept.
            var corr = space.TransformVector(new Vector3(caderaClip.x - cadera.x, 0f, caderaClip.z - cadera.z));
            foreach (var t in raices)
            {
                var d = t.parent != null ? t.parent.InverseTransformVector(corr) : corr;
                girada[t] = (girada[t].Item1 + d, girada[t].Item2, girada[t].Item3);
            }
            ApplyPose(girada);
            if (Application.isEditor && !Application.isPlaying)
                Debug.Log("[Meshy] " + smr.transform.root.name + ": el esqueleto se modeló mirando al revés que sus animaciones; la pose de pie se gira media vuelta");
            // The bones are left in the turned pose.
            return girada;
        }

        internal static void ApplyPose(PoseMap pose)
        {
            foreach (var kv in pose)
            {
                // Local values replace the current transform values outright; bones not in the map
                // are untouched.
                kv.Key.localPosition = kv.Value.Item1;
                kv.Key.localRotation = kv.Value.Item2;
                kv.Key.localScale = kv.Value.Item3;
            }
        }

        /// <summary>Pone los huesos en el instante <paramref name="t"/> (normalizado) de un clip, sin dejarlo activo.</summary>
        static void SampleClip(Animation anim, string clip, float t)
        {
            // Every state is disabled with weight 0 before the sample, so only this clip shapes
            // the pose.
            foreach (AnimationState st in anim) { st.enabled = false; st.weight = 0f; }
            var s = anim[clip];
            if (s == null) return;
            s.enabled = true;
            s.weight = 1f;
            s.normalizedTime = t;
            anim.Sample();
            // Disabled again after sampling; the other states stay disabled as well, so the caller
            // re-enables what it needs.
            s.enabled = false;
            s.weight = 0f;
        }

        static bool Stands(string id)
        {
            string especie = id.Split('_')[0];
            string env = Environment.GetEnvironmentVariable("MB_DE_PIE");
            bool dePie = StandingIdle.Contains(especie);
            if (!string.IsNullOrEmpty(env))
                dePie = env == "todas" || env != "ninguna" && (dePie || Array.IndexOf(env.Split(','), especie) >= 0);
            return dePie;
        }

        static bool EsCabeza(Transform t)
        {
            string n = t.name.ToLowerInvariant();
            // Neck, head and jaw bones count as head, by lower-case substring.
            return n.Contains("neck") || n.Contains("head") || n.Contains("jaw");
        }

        static bool EsCola(Transform t) => t.name.ToLowerInvariant().Contains("tail");

        /// <summary>Nuevo clip a partir de otro: los huesos con modo 1 conservan sólo el movimiento relativo a su
        /// referencia (primer fotograma o media) sobre la pose modelada; <paramref name="extra"/> añade una rotación fija.</summary>
        static AnimationClip Corrige(Animation anim, string origen, string nombre, PoseMap bindL, Func<Transform, int> modo, int N, bool refMedia, Dictionary<Transform, Quaternion> extra = null, float fuerza = 1f)
        {
            // Path from the Animation's object down to the bone, the form AnimationClip.SetCurve
            // expects.
            string Ruta(Transform t)
            {
                string r = t.name;
                for (var p = t.parent; p != null && p != anim.transform; p = p.parent) r = p.name + "/" + r;
                return r;
            }
            if (origen == null || anim[origen] == null) return null;
            var huesos = new List<Transform>(bindL.Keys);
            var pos = new Dictionary<Transform, Vector3[]>();
            var rot = new Dictionary<Transform, Quaternion[]>();
            var esc = new Dictionary<Transform, Vector3[]>();
            foreach (var t in huesos)
            {
                pos[t] = new Vector3[N + 1];
                rot[t] = new Quaternion[N + 1];
                esc[t] = new Vector3[N + 1];
            }
            for (int k = 0; k <= N; k++)
            {
                // N + 1 samples with k/N taken modulo 1, so the last key repeats frame 0 and the
                // loop closes.
                SampleClip(anim, origen, (float)k / N % 1f);
                foreach (var t in huesos)
                {
                    pos[t][k] = t.localPosition;
                    rot[t][k] = t.localRotation;
                    esc[t][k] = t.localScale;
                }
            }
            float largo = anim[origen].length;
            var clip = new AnimationClip { legacy = true, name = nombre, wrapMode = WrapMode.Loop };
            var props = new[] { "localPosition.x", "localPosition.y", "localPosition.z", "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w", "localScale.x", "localScale.y", "localScale.z" };
            foreach (var t in huesos)
            {
                int m = modo(t);
                var b = bindL[t];
                var p0 = pos[t][0];
                var q0 = rot[t][0];
                // Walk and run (refMedia) take the mean of the N distinct frames as reference;
                // quaternions are sign-aligned to frame 0 before averaging, since q and −q are the
                // same rotation.
                if (m == 1 & refMedia)
                {
                    var sumP = Vector3.zero;
                    var sumQ = Vector4.zero;
                    for (int k = 0; k < N; k++)
                    {
                        sumP += pos[t][k];
                        var q = rot[t][k];
                        float sg = Quaternion.Dot(q, rot[t][0]) < 0f ? -1f : 1f;
                        sumQ += new Vector4(q.x, q.y, q.z, q.w) * sg;
                    }
                    p0 = sumP / N;
                    sumQ.Normalize();
                    q0 = new Quaternion(sumQ.x, sumQ.y, sumQ.z, sumQ.w);
                }
                var curvas = new AnimationCurve[10];
                for (int c = 0; c < 10; c++) curvas[c] = new AnimationCurve();
                for (int k = 0; k <= N; k++)
                {
                    var lp = pos[t][k];
                    var ls = esc[t][k];
                    var lr = rot[t][k];
                    if (m == 1)
                    {
                        var d = rot[t][k] * Quaternion.Inverse(q0);
                        // fuerza scales both the rotation offset and the position offset from the
                        // reference. Example: 0.6 turns a 10° swing into 6°.
                        if (fuerza != 1f) d = Quaternion.SlerpUnclamped(Quaternion.identity, d, fuerza);
                        lp = b.Item1 + (pos[t][k] - p0) * fuerza;
                        lr = d * b.Item2;
                        // Mode 1 bones lose the clip's scale and take the modeled one; other bones
                        // copy the clip as sampled.
                        ls = b.Item3;
                    }
                    // The extra rotation is applied on the parent side of the bone's local
                    // rotation.
                    if (extra != null && extra.TryGetValue(t, out var ex)) lr = ex * lr;
                    float tiempo = (float)k / N * largo;
                    curvas[0].AddKey(tiempo, lp.x);
                    curvas[1].AddKey(tiempo, lp.y);
                    curvas[2].AddKey(tiempo, lp.z);
                    curvas[3].AddKey(tiempo, lr.x);
                    curvas[4].AddKey(tiempo, lr.y);
                    curvas[5].AddKey(tiempo, lr.z);
                    curvas[6].AddKey(tiempo, lr.w);
                    curvas[7].AddKey(tiempo, ls.x);
                    curvas[8].AddKey(tiempo, ls.y);
                    curvas[9].AddKey(tiempo, ls.z);
                }
                string ruta = Ruta(t);
                for (int c = 0; c < 10; c++) clip.SetCurve(ruta, typeof(Transform), props[c], curvas[c]);
            }
            // Keeps neighbouring keys on the same quaternion hemisphere so interpolation does not
            // spin the long way round.
            clip.EnsureQuaternionContinuity();
            return clip;
        }

        /// <summary>Todos los vértices y pesos de una malla, sin pasar por la caché.</summary>
        static SkinData FullSkin(Mesh mesh)
        {
            // A new SkinData holding every vertex, not cached, for the height checks that need all
            // points.
            if (mesh == null || !mesh.isReadable) return null;
            var v = mesh.vertices;
            var w = mesh.boneWeights;
            if (w.Length < v.Length || v.Length == 0) return null;
            return new SkinData { v = v, w = w, bind = mesh.bindposes };
        }

        /// <summary>Índices de los puntos cuyo hueso principal cumple <paramref name="cuales"/>, a lo sumo <paramref name="tope"/>.</summary>
        static int[] PointsOf(SkinData sd, Transform[] bones, Func<Transform, bool> cuales, int tope = int.MaxValue)
        {
            var sel = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++) sel[i] = bones[i] != null && cuales(bones[i]);
            var puntos = new List<int>();
            for (int i = 0; i < sd.v.Length; i++)
            {
                int b = sd.w[i].boneIndex0;
                if (b >= 0 && b < sel.Length && sel[b]) puntos.Add(i);
            }
            // Stride sampling keeps at most tope points. Example: 10 000 matches with tope 6000
            // give stride 2 and 5000 points.
            if (puntos.Count <= tope) return puntos.ToArray();
            int paso = (puntos.Count + tope - 1) / tope;
            var menos = new List<int>();
            for (int i = 0; i < puntos.Count; i += paso) menos.Add(puntos[i]);
            return menos.ToArray();
        }

        /// <summary>Altura del punto más bajo de los indicados, en la postura actual y en el espacio <paramref name="space"/>.</summary>
        static float Lowest(Transform space, Transform[] bones, SkinData sd, int[] puntos, Matrix4x4[] mats)
        {
            var toSpace = space.worldToLocalMatrix;
            // The caller's matrix buffer is refilled here, so one array serves every sample.
            for (int k = 0; k < bones.Length; k++)
                mats[k] = bones[k] != null ? toSpace * bones[k].localToWorldMatrix * sd.bind[k] : Matrix4x4.zero;
            float min = float.MaxValue;
            for (int i = 0; i < puntos.Length; i++)
            {
                int p = puntos[i];
                var bw = sd.w[p];
                var v = sd.v[p];
                float y = mats[bw.boneIndex0].MultiplyPoint3x4(v).y * bw.weight0 + mats[bw.boneIndex1].MultiplyPoint3x4(v).y * bw.weight1
                        + mats[bw.boneIndex2].MultiplyPoint3x4(v).y * bw.weight2 + mats[bw.boneIndex3].MultiplyPoint3x4(v).y * bw.weight3;
                if (y < min) min = y;
            }
            return min;
        }

        /// <summary>Ángulo (en pasos de 3°, hasta <paramref name="max"/>) que hay que girar una cadena —cola o cabeza—
        /// para que no baje del suelo de las patas a lo largo del clip.</summary>
        static float LiftAngle(Animation anim, string clip, Transform raiz, Vector3 eje, Transform space, Transform[] hs, SkinData sd, int[] patas, int[] cadena, float max, float salto)
        {
            // The floor at each of 8 frames is the lowest leg point.
            var mats = new Matrix4x4[hs.Length];
            var suelo = new float[8];
            float minimo = float.MaxValue;
            for (int f = 0; f < 8; f++)
            {
                SampleClip(anim, clip, f / 8f);
                suelo[f] = Lowest(space, hs, sd, patas, mats);
                minimo = Mathf.Min(minimo, suelo[f]);
            }
            // salto 0 flattens the floor to its lowest value; LeapKeep 0.25 keeps a quarter of
            // each frame's rise above it. Example: minimum 0 and frame 0.4 give 0.1.
            for (int f = 0; f < 8; f++) suelo[f] = minimo + salto * (suelo[f] - minimo);
            float Hundido(float ang)
            {
                float peor = float.MinValue;
                for (int fr = 0; fr < 8; fr++)
                {
                    SampleClip(anim, clip, fr / 8f);
                    // The extra turn is applied on top of each sampled frame; the next SampleClip
                    // resets it.
                    if (ang != 0f) raiz.localRotation = Quaternion.AngleAxis(ang, eje) * raiz.localRotation;
                    peor = Mathf.Max(peor, suelo[fr] - Lowest(space, hs, sd, cadena, mats));
                }
                return peor;
            }
            float sinGiro = Hundido(0f);
            // Sinking of 0.02 or less counts as none.
            if (sinGiro <= 0.02f) return 0f;
            float mejorAng = 0f, mejor = sinGiro;
            for (int h = 3; h <= max; h += 3)
                foreach (int s in new[] { 1, -1 })
                {
                    // Angles are tried as +3, −3, +6, −6 and so on; the first within 0.02 is
                    // returned, otherwise the least sunk.
                    float d = Hundido(s * h);
                    if (d < mejor) { mejor = d; mejorAng = s * h; }
                    if (d <= 0.02f) return s * h;
                }
            return mejorAng;
        }

        /// <summary>Clips de reposo, paseo y carrera corregidos sobre la pose modelada para las especies que reposan de
        /// pie; la cola y la cabeza se levantan si quedarían bajo el suelo. Se comparten entre todos los ejemplares.</summary>
        static void QuietPose(string id, Animation anim, SkinnedMeshRenderer smr, MeshyBeastAnim drv, Transform space)
        {
            // The driver must report an idle clip; other species return below without changing
            // clips.
            if (anim == null || smr == null || drv == null || drv.IdleClip == null) return;
            if (!Stands(id)) return;
            // Computed once per model id; a failed build caches null and is not retried.
            if (!quiet.TryGetValue(id, out var clips))
            {
                clips = null;
                var bindL = ModeledPose(smr, anim, space);
                if (bindL != null)
                {
                    // MB_SIN_CABEZA set to "1" keeps only the idle clip; a walk clip equal to idle
                    // is not corrected twice.
                    bool conPaso = Environment.GetEnvironmentVariable("MB_SIN_CABEZA") != "1";
                    var origen = new[] { drv.IdleClip, conPaso && drv.WalkClip != drv.IdleClip ? drv.WalkClip : null, conPaso ? drv.RunClip : null };
                    var nombres = new[] { "quieto_" + id, "camina_" + id, "corre_" + id };
                    bool soloCabeza = Environment.GetEnvironmentVariable("MB_PASO") == "cabeza";
                    // MB_PASO set to "cabeza" makes walk and run move only head bones relative to
                    // the modeled pose; other bones copy the clip.
                    Func<Transform, int> paso = t => soloCabeza && !EsCabeza(t) ? 0 : 1;
                    var modos = new Func<Transform, int>[] { t => 1, paso, paso };
                    var muestras = new[] { 16, 30, 30 };
                    // Idle takes 16 samples and walk and run 30; run keeps GallopGain of its
                    // motion unless only the head is corrected.
                    var fuerzas = new[] { 1f, 1f, soloCabeza ? 1f : GallopGain };
                    clips = new AnimationClip[3];
                    var sd = FullSkin(smr.sharedMesh);
                    var bones = smr.bones;
                    // Lifting needs full skin data with bind poses for every bone and a space;
                    // MB_SIN_LEVANTAR set to "1" skips it.
                    bool levantar = sd != null && sd.bind.Length >= bones.Length && space != null && Environment.GetEnvironmentVariable("MB_SIN_LEVANTAR") != "1";
                    Transform cola = null, cabeza = null;
                    foreach (var b in bones)
                    {
                        if (b == null) continue;
                        // The root of the tail chain and the first head bone are the ones turned.
                        if (cola == null && EsCola(b) && (b.parent == null || !EsCola(b.parent))) cola = b;
                        if (cabeza == null && EsCabeza(b) && (b.parent == null || !EsCabeza(b.parent))) cabeza = b;
                    }
                    var patas = levantar ? PointsOf(sd, bones, IsLegBone, 6000) : null;
                    var puntosCola = levantar ? PointsOf(sd, bones, EsCola, 4000) : null;
                    var puntosCabeza = levantar ? PointsOf(sd, bones, EsCabeza, 6000) : null;
                    for (int v = 0; v < 3; v++)
                    {
                        if (origen[v] == null) continue;
                        clips[v] = Corrige(anim, origen[v], nombres[v], bindL, modos[v], muestras[v], v > 0, null, fuerzas[v]);
                        if (clips[v] == null || !levantar || patas.Length == 0) continue;
                        // The clip is added temporarily so LiftAngle can sample the corrected
                        // motion, then removed below.
                        anim.AddClip(clips[v], nombres[v]);
                        var extra = new Dictionary<Transform, Quaternion>();
                        string log = "";
                        if (cola != null && puntosCola.Length != 0)
                        {
                            var eje = cola.parent != null ? cola.parent.InverseTransformDirection(space.right) : space.right;
                            float ang = LiftAngle(anim, nombres[v], cola, eje, space, bones, sd, patas, puntosCola, 45f, v == 2 ? LeapKeep : 0f);
                            if (ang != 0f) { extra[cola] = Quaternion.AngleAxis(ang, eje); log = log + " cola " + ang.ToString("F0") + "°"; }
                        }
                        if (cabeza != null && puntosCabeza.Length != 0)
                        {
                            var eje = cabeza.parent != null ? cabeza.parent.InverseTransformDirection(space.right) : space.right;
                            float ang = LiftAngle(anim, nombres[v], cabeza, eje, space, bones, sd, patas, puntosCabeza, 36f, v == 2 ? LeapKeep : 0f);
                            if (ang != 0f) { extra[cabeza] = Quaternion.AngleAxis(ang, eje); log = log + " cabeza " + ang.ToString("F0") + "°"; }
                        }
                        // Removed before the rebuild so the cached clip is the one added to each
                        // beast later.
                        anim.RemoveClip(nombres[v]);
                        if (extra.Count > 0)
                        {
                            clips[v] = Corrige(anim, origen[v], nombres[v], bindL, modos[v], muestras[v], v > 0, extra, fuerzas[v]);
                            if (Application.isEditor && !Application.isPlaying)
                                Debug.Log("[Meshy] " + nombres[v] + ": se levanta" + log + " para no quedar bajo el suelo");
                        }
                    }
                }
                quiet[id] = clips;
            }
            if (clips == null) return;
            foreach (var c in clips)
                if (c != null && anim.GetClip(c.name) == null) anim.AddClip(c, c.name);
            drv.UseClips(clips[0] != null ? clips[0].name : null, clips[1] != null ? clips[1].name : null, clips[2] != null ? clips[2].name : null);
        }

        /// <summary>Alturas de apoyo de los clips de esta criatura, para que el animador la mantenga sobre el suelo.</summary>
        static void Ground(string id, Animation anim, SkinnedMeshRenderer smr, MeshyBeastAnim drv, BeastRig rig)
        {
            if (anim == null || smr == null || drv == null || Environment.GetEnvironmentVariable("MB_SIN_APOYO") == "1") return;
            string clave = id + "|" + drv.IdleClip + "|" + drv.WalkClip;
            if (grounds.TryGetValue(clave, out var gd))
            {
                if (gd != null) drv.SetGround(gd);
                return;
            }
            // Null is stored before measuring, so a failure below is remembered and not repeated.
            grounds[clave] = null;
            var sd = FullSkin(smr.sharedMesh);
            var bones = smr.bones;
            if (sd == null || sd.bind.Length < bones.Length) return;
            var pies = PointsOf(sd, bones, IsLegBone, int.MaxValue);
            // Fewer than 8 leg points gives no usable floor, leaving the null marker.
            if (pies.Length < 8) return;
            // Non-tail points, at most 8000, are used for the death clip, where the body may lie
            // on the ground.
            var todos = PointsOf(sd, bones, b => !EsCola(b), 8000);
            var mats = new Matrix4x4[bones.Length];
            float[] Alturas(string clip, int n, bool ciclo, bool todo)
            {
                if (clip == null || anim[clip] == null) return null;
                var h = new float[n];
                for (int i = 0; i < n; i++)
                {
                    // Looping clips sample i/n and never reach the end frame, which repeats the
                    // start; the death clip spreads n samples from 0 to 0.999.
                    SampleClip(anim, clip, ciclo ? (float)i / n : (float)i / (n - 1) * 0.999f);
                    // The stored value is how far to raise the model so its lowest point touches
                    // FloorModelY. A positive value means lift.
                    h[i] = FloorModelY - Lowest(rig.model, bones, sd, todo ? todos : pies, mats);
                }
                return h;
            }
            var antes = anim.transform.localPosition;
            // Clips are sampled with the animated object at the driver's base position, and the
            // position is restored afterwards.
            anim.transform.localPosition = drv.BasePos;
            gd = new GroundData();
            gd.idle = Alturas(drv.IdleClip, 8, true, false);
            gd.walk = Alturas(drv.WalkClip, 24, true, false);
            var run = Alturas(drv.RunClip, 24, true, false);
            if (run != null)
            {
                var orden = (float[])run.Clone();
                Array.Sort(orden);
                // Standing species take the highest lift as tope; others skip the top eighth.
                // Example: 24 samples give index 20, the fourth highest.
                float tope = Stands(id) ? orden[orden.Length - 1] : orden[orden.Length - 1 - orden.Length / 8];
                float guarda = Stands(id) ? LeapKeep : 1f;
                // Standing species keep only 25 % of each dip below tope, the others all of it.
                // Example: tope 0.3 and a sample of 0.1 become 0.25.
                for (int j = 0; j < run.Length; j++) run[j] = tope - guarda * Mathf.Max(0f, tope - run[j]);
                gd.run = run;
                gd.jump = tope;
            }
            else if (gd.walk != null)
            {
                float suma = 0f;
                foreach (float h in gd.walk) suma += h;
                // Without a run clip the jump height is the mean walking lift.
                gd.jump = suma / gd.walk.Length;
            }
            gd.dead = Alturas(drv.DeadClip, 10, false, true);
            anim.transform.localPosition = antes;
            // A model without an idle clip keeps the null marker and gets no heights.
            if (gd.idle == null) return;
            grounds[clave] = gd;
            drv.SetGround(gd);
            if (Application.isEditor && !Application.isPlaying)
                Debug.Log("[Meshy] apoyo de " + id + ": quieta " + gd.idle[0].ToString("F2") + " · caminando de "
                    + (gd.walk != null ? Mathf.Min(gd.walk).ToString("F2") + " a " + Mathf.Max(gd.walk).ToString("F2") : "—")
                    + " · corriendo " + gd.jump.ToString("F2") + " (" + pies.Length + " puntos de pata)");
        }

        /// <summary>Congela los skinned meshes bajo <paramref name="root"/> en mallas estáticas con su postura actual, para la foto.</summary>
        public static void FreezeForPhoto(Transform root)
        {
            // Find returns one direct child named MeshyFoto, which is destroyed before new ones
            // are built.
            var vieja = root.Find("MeshyFoto");
            if (vieja != null) UnityEngine.Object.DestroyImmediate(vieja.gameObject);
            // Inactive renderers are included, and renderers already hidden still serve as
            // sources.
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = smr.sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                var bones = smr.bones;
                var bind = mesh.bindposes;
                var v = mesh.vertices;
                var w = mesh.boneWeights;
                var toRoot = root.worldToLocalMatrix;
                var m = new Matrix4x4[bones.Length];
                for (int k = 0; k < bones.Length; k++)
                    m[k] = bones[k] != null ? toRoot * bones[k].localToWorldMatrix * bind[k] : Matrix4x4.zero;
                var pv = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    var bw = w[i];
                    var p = v[i];
                    pv[i] = m[bw.boneIndex0].MultiplyPoint3x4(p) * bw.weight0 + m[bw.boneIndex1].MultiplyPoint3x4(p) * bw.weight1
                          + m[bw.boneIndex2].MultiplyPoint3x4(p) * bw.weight2 + m[bw.boneIndex3].MultiplyPoint3x4(p) * bw.weight3;
                }
                var foto = new Mesh { indexFormat = IndexFormat.UInt32, vertices = pv, uv = mesh.uv };
                foto.subMeshCount = mesh.subMeshCount;
                // Submeshes are copied one by one so the shared materials still line up.
                for (int s = 0; s < mesh.subMeshCount; s++) foto.SetTriangles(mesh.GetTriangles(s), s);
                foto.RecalculateNormals();
                foto.RecalculateBounds();
                var go = new GameObject("MeshyFoto");
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = foto;
                go.AddComponent<MeshRenderer>().sharedMaterials = smr.sharedMaterials;
                // The skinned original is hidden but kept, so the frozen copy is what gets drawn.
                smr.forceRenderingOff = true;
            }
        }

        static Transform FindBone(Transform root, string name)
        {
            // Depth-first with the root included; names must match exactly, case included.
            if (root.name == name) return root;
            foreach (Transform c in root)
            {
                var b = FindBone(c, name);
                if (b != null) return b;
            }
            return null;
        }
    }
}

// Espacio de las mallas de bestias: MeshyBeastAnim lo importa.
namespace MeshyBeasts { }
