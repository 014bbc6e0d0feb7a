using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MecaBestias
{
    // Ropaje 3D para las caras del MUNDO: hogares, fábricas, tótems,
    // entrada de cueva, cúpula y el portal de salida.
    public static class MeshyWorld
    {
        public enum Fit { Height, Footprint, Stretch, Wall, Long, Box }

        // ---------------------------------------------------------------------
        // MALLAS FUSIONADAS: un modelo de estas piezas vale lo mismo en cada
        // uso, así que sus mallas (con espinas, vapor y electrodos) se fusionan
        // UNA vez y cada cara del mundo lleva su propia copia: cientos de
        // renderers pasan a docenas de draw calls en las ciudades (móvil).
        // ---------------------------------------------------------------------

        // El prefab tiene la escala de Blender (~80x), así que medimos el
        // AGREGADO de sus mallas —todo lo que el prefab enseñaría— y nos quedamos
        // con el material del primer hijo con textura (el hogar y el tótem van
        // por mallas separadas con la misma textura; la espina vuelve igual).
        class Entry { public Mesh mesh; public Material mat; }
        static readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();

        // Frente de los modelos: la torreta mira a Blender (−Y), no a
        // +Z como el resto del mundo. Yaw extra en grados, leído del modelo.
        static readonly Dictionary<string, float> yaw = new Dictionary<string, float> {{"d_torreta", -90f}};

        // Recortes del propio modelo (fracción de su alto que se tira por
        // debajo): pieza por pieza, a pulso, jamás los recortes globales
        // —vaciarían las esquinas metálicas que aguantan el cartel—.
        static readonly Dictionary<string, float> trimBelow = new Dictionary<string, float>
            {{"e_marco_cartel", 0.35f}}; // quita el letrero ilegible del travesaño

        // Copias teñidas del glow de siempre (plasma, energía y noche de cada
        // distrito/nivel) con la textura como mascarilla.
        static readonly Dictionary<string, Material> tinted = new Dictionary<string, Material>();
        /// <summary>
        /// Read once when the class initialises. Only the exact value "1" turns world dressing off,
        /// and Has does not consult it.
        /// </summary>
        static readonly bool off = System.Environment.GetEnvironmentVariable("MB_SIN_MUNDO3D") == "1";

        /// <summary>
        /// Clears the caches at subsystem registration, so entries from an earlier play session are
        /// not reused when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { cache.Clear(); tinted.Clear(); floors.Clear(); }

        static Material Tinted(string id, Entry e, Color tint)
        {
            string k = id + ColorUtility.ToHtmlStringRGB(tint);
            // The null check also catches materials destroyed since caching; those are rebuilt.
            if (tinted.TryGetValue(k, out var m) && m != null) return m;
            m = new Material(e.mat);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            m.enableInstancing = true;
            tinted[k] = m;
            return m;
        }

        // Superficie del Soft: .x 0 pulido / 1 opaco · .y 0 mosaico·mate · 1 liso·lustroso.
        static Vector2 Surface(string id) => id switch
        {
            "terminal" or "farola" => new Vector2(0.45f, 0.4f),
            "hangar" or "muralla" or "torre" => new Vector2(0.15f, 0.2f),
            "casa_a" or "casa_b" or "costillas" => new Vector2(0.25f, 0.35f),
            "cristal" => new Vector2(0.1f, 0.75f),
            "d_barril" or "d_prensa" or "d_huesos" or "d_dron" or "d_boya" or "d_coche"
                or "d_horno" or "d_torreta" or "d_portico" or "d_chatarra" or "d_interruptor"
                or "d_generador" => new Vector2(0.25f, 0.32f),
            "e_mastil" or "e_cables" or "e_trampa" or "e_diana" or "e_marco_cartel"
                or "e_bandera_salida" => new Vector2(0.25f, 0.3f),
            "d_portal" => new Vector2(0.15f, 0.3f),
            _ => new Vector2(0f, 0.2f),
        };

        public static bool Has(string id) => MeshyBeasts.Enabled && Get(id) != null;
        // Un ropaje desactivado (piezas que no casan) se ignora entero, como si
        // nunca se hubiera registrado: pinta y decide la colisión el tejido.
        public static bool Ready(string id) => !off && MeshyBeasts.Enabled && Get(id) != null;

        static Entry Get(string id)
        {
            if (cache.TryGetValue(id, out var hit)) return hit;
            // Store null before loading, so a missing prefab or a model with no readable vertices
            // stays cached as null and is never loaded again; every later call gets the same null
            // from the lookup above.
            cache[id] = null;
            // Todas las piezas del mundo viven en carpeta propia, y la textura -nada más que
            // el prefab - se llama como su modelo: mundo_<id> / Meshy/<dir>/
            string dir = "mundo_" + id;
            var prefab = Resources.Load<GameObject>($"Meshy/{dir}/{dir}");
            if (prefab == null) return null;
            var verts = new List<Vector3>(); var normals = new List<Vector3>();
            var uvs = new List<Vector2>(); var tris = new List<int>();
            // Cada malla hija pasa a las coordenadas de la raíz del prefab. Las piezas
            // de energía (e_*) conservan además la rotación de la raíz; el resto va
            // SIN rotación.
            var rot = id.StartsWith("e_") ? Matrix4x4.Rotate(prefab.transform.rotation)
                : Matrix4x4.identity;
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>())
            {
                var m = mf.sharedMesh;
                if (m == null || !m.isReadable) continue;
                // Applied right to left: child local to world, world to prefab-root local, then
                // the optional root rotation. The merged mesh therefore sits in root space,
                // whatever the root's own position and scale.
                var toRoot = rot * prefab.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                int baseV = verts.Count;
                var v = m.vertices; var n = m.normals; var u = m.uv;
                for (int i = 0; i < v.Length; i++)
                {
                    verts.Add(toRoot.MultiplyPoint3x4(v[i]));
                    // Meshes without normals or UVs still get one entry per vertex (up normal,
                    // zero UV), so all three lists stay the same length as verts.
                    normals.Add(i < n.Length ? toRoot.MultiplyVector(n[i]).normalized : Vector3.up);
                    uvs.Add(i < u.Length ? u[i] : Vector2.zero);
                }
                // All submeshes collapse into one index list, so the merged mesh draws with the
                // single material chosen below.
                for (int sm = 0; sm < m.subMeshCount; sm++)
                    foreach (int t in m.GetTriangles(sm)) tris.Add(baseV + t);
            }
            if (verts.Count == 0) return null;
            // Recorte a pulso: sólo la pieza nombrada se queda sin su base (fracción del alto)
            if (trimBelow.TryGetValue(id, out float cut))
            {
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var p in verts) { lo = Mathf.Min(lo, p.y); hi = Mathf.Max(hi, p.y); }
                // Example: lo 0, hi 10, cut 0.35 gives y0 3.5. A triangle is dropped if any of its
                // corners is below that height.
                float y0 = lo + (hi - lo) * cut;
                var map = new Dictionary<int, int>();
                var nv = new List<Vector3>(); var nn = new List<Vector3>(); var nu = new List<Vector2>(); var nt = new List<int>();
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    if (verts[tris[i]].y < y0 || verts[tris[i + 1]].y < y0 || verts[tris[i + 2]].y < y0) continue;
                    for (int j = 0; j < 3; j++)
                    {
                        int vi = tris[i + j];
                        // The map renumbers the surviving vertices compactly, so unused vertices
                        // are not carried into the new lists.
                        if (!map.TryGetValue(vi, out int ni)) { ni = nv.Count; map[vi] = ni; nv.Add(verts[vi]); nn.Add(normals[vi]); nu.Add(uvs[vi]); }
                        nt.Add(ni);
                    }
                }
                // If the cut removes every triangle, the untrimmed mesh is kept instead of an
                // empty one.
                if (nv.Count > 0) { verts = nv; normals = nn; uvs = nu; tris = nt; }
            }
            // Espejo real: la bandera y el estandarte ondean contra el viento, asi
            // que su mitad trasera es un segundo paño con el triángulo vuelto
            if (id == "e_bandera_salida" || id == "e_estandarte")
            {
                // The counts are taken before appending, so the loops copy only the original half
                // and never read the copies they add.
                int nV = verts.Count, nT = tris.Count;
                for (int i = 0; i < nV; i++) { verts.Add(verts[i]); normals.Add(-normals[i]); uvs.Add(uvs[i]); }
                // Indices are swapped (i, i+2, i+1) to reverse the winding. The copy therefore
                // faces the other way, with flipped normals to match.
                for (int i = 0; i + 2 < nT; i += 3) { tris.Add(nV + tris[i]); tris.Add(nV + tris[i + 2]); tris.Add(nV + tris[i + 1]); }
            }
            var mesh = new Mesh { name = dir };
            // 16-bit indices cannot address more than 65535 vertices. Past 65000 the mesh switches
            // to 32-bit indices.
            if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            var tex = Resources.Load<Texture2D>($"Meshy/{dir}/{dir}_color");
            var s = Surface(id);
            var mat = tex != null ? Mats.TexturedLit(tex, Color.white, s.x, s.y)
                                  : Mats.Solid(new Color(0.5f, 0.5f, 0.5f), s.x, s.y);
            mat.enableInstancing = true;
            var e2 = new Entry { mesh = mesh, mat = mat };
            cache[id] = e2;
            return e2;
        }

        // Cuelga la copia 3D bajo la pieza procedural y apaga su relleno
        // completo. `keepGlow` deja encendida la pieza con luz/energía: los
        // modelos del mundo sustituyen su cascarón, pero el haz —plasma,
        // energía o noche de cada distrito— sigue siendo procedural.
        public static Transform Dress(Transform piece, string id, Fit fit,
            float extraYaw = 0f, float extraScale = 1f, bool keepGlow = false,
            Bounds? box = null, Color? tint = null)
        {
            if (piece == null || !MeshyBeasts.Enabled || off) return null;
            if (Get(id) == null) return null;
            var rs = piece.GetComponentsInChildren<Renderer>();
            var pb = new List<Renderer>();
            foreach (var r in rs)
                if (!keepGlow || r.gameObject.name != "Luz") pb.Add(r);
            if (pb.Count == 0) return null;
            // Starts from the first renderer's box rather than an empty Bounds, so the parent
            // origin is not forced into the result.
            Bounds b = MeshyBeasts.RBounds(piece, pb[0]);
            foreach (var r in pb) b.Encapsulate(MeshyBeasts.RBounds(piece, r));
            // The original renderers are hidden even when a hand-made box replaces the measured
            // one.
            foreach (var r in pb) r.forceRenderingOff = true;
            // Las piezas compuestas (costillas = 8 renderers) caben enteras en
            // UNA caja a medida que se pasa a mano.
            if (box.HasValue) b = box.Value;
            return Put(piece, id, fit, b, extraYaw, extraScale, tint);
        }

        // Colisión a medida del modelo (para que el jugador sepa por dónde pasa el 3D).
        public static void Solid(Transform model)
        {
            if (model == null) return;
            var mf = model.GetComponent<MeshFilter>();
            // Objects that already have any collider keep it and get no mesh collider.
            if (mf == null || mf.sharedMesh == null || model.GetComponent<Collider>() != null) return;
            model.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
        }

        public static void Hide(GameObject go)
        {
            if (go == null) return;
            var r = go.GetComponent<Renderer>();
            if (r != null) r.forceRenderingOff = true;
        }

        // Modelo 3D encajado en una caja LOCAL de su padre (pb, en las
        // coordenadas del padre). Fit.Stretch llena la caja aunque deforme (un
        // tobogán sí debe llenar su hueco); los demás escalan de forma uniforme.
        public static Transform Put(Transform parent, string id, Fit fit, Bounds pb,
            float extraYaw = 0f, float extraScale = 1f, Color? tint = null)
        {
            if (parent == null || !MeshyBeasts.Enabled || off) return null;
            var entry = Get(id);
            if (entry == null) return null;
            var go = new GameObject("Meshy_" + id);
            var t = go.transform;
            t.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = entry.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = tint != null ? Tinted(id, entry, tint.Value) : entry.mat;

            // Frente del modelo: yaw extra (leído del modelo) + el del caller
            float total = (yaw.TryGetValue(id, out var y) ? y : 0f) + extraYaw;
            var rot = Quaternion.Euler(0f, total, 0f);
            Bounds src = Rotated(entry.mesh.bounds, rot);
            // Muros: la pieza apuntada a lo largo de la pared (paralela al encaje, no rotada)
            if (fit == Fit.Wall && src.size.x > src.size.z)
            { rot = Quaternion.Euler(0, 90, 0) * rot; src = Rotated(entry.mesh.bounds, rot); }
            // Fit.Long: el lado mayor del modelo se tumba a lo largo del lado
            // mayor del vano.
            if (fit == Fit.Long && (src.size.x > src.size.z) != (pb.size.x > pb.size.z))
            { rot = Quaternion.Euler(0, 90, 0) * rot; src = Rotated(entry.mesh.bounds, rot); }
            // Fit.Box: las cajas escalan en 3 ejes, así que la orientación se
            // decide con la escala del padre incluida, no sólo con la caja local.
            if (fit == Fit.Box)
            {
                // lossyScale can be negative; Abs compares only magnitudes.
                var ps = parent.lossyScale;
                if ((src.size.x > src.size.z) !=
                    (pb.size.x * Mathf.Abs(ps.x) > pb.size.z * Mathf.Abs(ps.z)))
                { rot = Quaternion.Euler(0, 90, 0) * rot; src = Rotated(entry.mesh.bounds, rot); }
            }
            // The 0.0001 floor avoids dividing by zero on models that are flat along an axis.
            float rx = pb.size.x / Mathf.Max(0.0001f, src.size.x);
            float ry = pb.size.y / Mathf.Max(0.0001f, src.size.y);
            float rz = pb.size.z / Mathf.Max(0.0001f, src.size.z);
            Vector3 rawS;
            switch (fit)
            {
                // Uniforme por el alto
                case Fit.Height: rawS = Vector3.one * ry; break;
                case Fit.Footprint: rawS = Vector3.one * Mathf.Min(rx, rz); break;
                case Fit.Stretch: case Fit.Box: rawS = new Vector3(rx, ry, rz); break;
                // Muros: se alarga sólo por el largo, y el grosor se topa con el alto:
                // así no se sale ni del ancho ni del alto (uniforme o estirada a uno y a otro)
                case Fit.Wall: float h = ry; rawS = new Vector3(Mathf.Min(h, rx), h, rz); break;
                // Fit.Long: uniforme, el lado mayor del modelo al lado mayor de la caja
                default: rawS = Vector3.one * (Mathf.Max(pb.size.x, pb.size.z) / Mathf.Max(0.0001f, Mathf.Max(src.size.x, src.size.z))); break;
            }
            rawS *= extraScale;
            // Al crear el nodo sus ejes coinciden con los del mundo, pero el
            // padre rota o escala de forma NO uniforme (ciudad 8x): se compone
            // el rawScale global dentro de las axis-locales de ese padre.
            t.localRotation = rot;
            // Maps the scale, taken along the parent's axes, into the model's rotated axes.
            // Example: yaw 90 and rawS (2,1,3) give (-3,1,2). Abs removes the sign, leaving scale
            // (3,1,2).
            var ls = Quaternion.Inverse(rot) * rawS;
            t.localScale = new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));
            // Uniform fits have equal components, so any one of them (x) gives the same uniform
            // scale.
            if (fit != Fit.Stretch && fit != Fit.Wall && fit != Fit.Box)
                t.localScale = Vector3.one * rawS.x;

            // Measured after rotation and scale are set, while localPosition is still zero, so rb
            // is the model's own box in parent space.
            var rb = MeshyBeasts.RBounds(parent, mr);
            // Centres the model on the box in x and z, and rests its lowest point on the box floor
            // in y.
            t.localPosition = new Vector3(pb.center.x - rb.center.x, pb.min.y - rb.min.y, pb.center.z - rb.center.z);
            return t;
        }

        // -----------------------------------------------------------------
        // PAREDES Y PUERTAS QUE SE VEN: la pared real sale de tejido,
        // vale lo mismo en todo el mundo y lleva ese color - las pieles bonitas
        // se pintan encima. El panel por-uso de antes cargaba 33.000 copias al
        // abrir una ciudad: todos los de la misma frente comparten instancia.
        // -----------------------------------------------------------------

        // Cuelga sobre la cara del mundo `cube` tiras de paneles del modelo,
        // cubriéndola entera: el número de tiras sale del largo de la pared y de
        // la proporción del modelo; `rows` apila filas y `both` pone una copia
        // por cada lado de la pared.
        public static int WallTiles(GameObject cube, string id, Vector3 front,
                                    Color? tint = null, int rows = 1, bool both = false)
        {
            if (cube == null || !Ready(id)) return 0;
            var ct = cube.transform;
            Vector3 s = ct.lossyScale;
            // El eje que encara al jugador (N/S o E/W) pone el largo y la linea;
            // el espesor (la Z de la linea) y el grosor queda pa los laterales
            bool ew = Mathf.Abs(front.z) > Mathf.Abs(front.x);
            float long_ = Mathf.Abs(ew ? s.x : s.z), alto = Mathf.Abs(s.y);
            // El ancho de cada tira conserva la proporción del modelo con filas
            // enteras. `rows` hace muros duros/gruesos; `both` pone las dos caras.
            Vector3 modelSize = Get(id).mesh.bounds.size;
            // Strip width is the row height times the model's width-to-height ratio, with the
            // ratio clamped to at least 0.2. Example: y scale 4, rows 2, model 2 wide and 1 tall
            // give 4. A 20-long wall then gets 5 strips.
            float fila = alto / Mathf.Max(1, rows) * Mathf.Max(0.2f, modelSize.x / Mathf.Max(0.0001f, modelSize.y));
            int n = Mathf.Max(1, Mathf.RoundToInt(long_ / fila));
            float yaw = Mathf.Atan2(front.x, front.z) * Mathf.Rad2Deg;
            for (int k = 0; k < n; k++)
            {
                float t = -0.5f + (k + 0.5f) / n;                     // a lo largo de la pared
                // With more than one strip, each one is widened by 3.5% so neighbours overlap.
                // Example: n 5 gives 0.207 of the wall per strip.
                float al = ((n > 1 ? 1.035f : 1f)) / n;               // ancho de cada tira
                for (int f = 0; f < rows; f++)
                for (int side = 0; side < (both ? 2 : 1); side++)
                {
                    float a = -0.5f + (f + 0.5f) / rows;              // de abajo a arriba
                    float sgn = side == 0 ? 1f : -1f;
                    float espesor = both ? 0.5f : 1f;                   // media pared por cara
                    // Con `both`, cada cara se desplaza a su mitad de la pared
                    float zn = both ? 0.25f * sgn : 0f;
                    Bounds box = ew
                        ? new Bounds(new Vector3(t, a, zn * Mathf.Sign(front.z)), new Vector3(al, 1f / rows, espesor))
                        : new Bounds(new Vector3(zn * Mathf.Sign(front.x), a, t), new Vector3(espesor, 1f / rows, al));
                    // The second side is turned 180 degrees so it faces away from the first.
                    Put(ct, id, Fit.Stretch, box, yaw + (side == 0 ? 0f : 180f), 1f, tint);
                }
            }
            // The cube is hidden only after the strips are placed. Without a ready model, the
            // early return leaves it visible.
            Hide(cube);
            return n;
        }

        // Reja-barrera del fuerte: la reja sale del modelo y una
        // lámina de energía queda detrás de ella, según el frente del fuerte.
        public static void Gate(GameObject gate, Material energy, float yawFront)
        {
            if (gate == null || !Ready("e_puerta")) return;
            // Only a yaw of exactly 0 counts as the front. Any other value flips the grille offset
            // and the energy sheet to the opposite sides.
            float side = yawFront == 0f ? 1f : -1f;
            Put(gate.transform, "e_puerta", Fit.Stretch,
                new Bounds(new Vector3(0f, -0.02f, 0.1f * side), new Vector3(0.95f, 0.96f, 1.2f)),
                yawFront);
            Hide(gate);
            Shapes.Make(PrimitiveType.Cube, gate.transform, new Vector3(0f, 0f, -0.55f * side),
                new Vector3(1f, 1f, 0.1f), energy, null, false, null);
        }

        // Suelo de la ciudad con su tejido de calle encima: mosaico del color
        // del distrito en Soft sobre el disco, repetido a la tesela (8m) desde
        // el tamaño del disco.
        static readonly Dictionary<string, Material> floors = new Dictionary<string, Material>();
        public static bool Floor(GameObject go, string id, Color tint,
                                 float tile = 8f, float smooth = 0.2f)
        {
            if (go == null || off || !MeshyBeasts.Enabled) return false;
            var r = go.GetComponent<Renderer>();
            var s = go.transform.lossyScale;
            // Las repeticiones se redondean a cuartos (mínimo 0.25) para que
            // discos de tamaño parecido compartan material.
            float rx = Mathf.Max(0.25f, Mathf.Round(Mathf.Abs(s.x) / tile * 4f) / 4f);
            float rz = Mathf.Max(0.25f, Mathf.Round(Mathf.Abs(s.z) / tile * 4f) / 4f);
            var key = id + "_" + ColorUtility.ToHtmlStringRGB(tint) + "_" + rx + "x" + rz;
            if (!floors.TryGetValue(key, out var m) || m == null)
            {
                var tex = Resources.Load<Texture2D>("Meshy/suelos/" + id);
                // Returns false without touching the renderer when the texture is absent. A found
                // texture returns true even if the object has no renderer.
                if (tex == null) return false;
                m = Mats.TexturedLit(tex, tint, 0f, smooth);
                var sc = new Vector2(rx, rz);
                if (m.HasProperty("_BaseMap")) m.SetTextureScale("_BaseMap", sc);
                if (m.HasProperty("_MainTex")) m.SetTextureScale("_MainTex", sc);
                floors[key] = m;
            }
            if (r != null) r.sharedMaterial = m;
            return true;
        }

        // Pieza con relleno de glow propio (plasma/energía/antorcha): la textura
        // es la máscara del glifo pintado. El material se comparte por
        // pieza, color y glow.
        static Material Glowing(string id, Entry e, Color tint, float glow)
        {
            // Glow is keyed to two decimals, so glows that round to the same text share one
            // material. Tint keys use RGB only, so tints differing just in alpha share too.
            string k = id + ColorUtility.ToHtmlStringRGB(tint) + "g" + glow.ToString("0.00");
            if (tinted.TryGetValue(k, out var m) && m != null) return m;
            // Con textura se tiñe la textura del prefab; sin ella, el glow de
            // siempre.
            var tex = e.mat.HasProperty("_BaseMap") ? e.mat.GetTexture("_BaseMap") : null;
            if (tex == null && e.mat.HasProperty("_MainTex")) tex = e.mat.GetTexture("_MainTex");
            if (tex == null)
            {
                m = new Material(Mats.Glow(tint, glow));
            }
            else
            {
                m = Mats.Textured(tex, 1f);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
                if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
                // _EmissionColor va con la misma receta que Mats.Glow/Energy.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", tint * glow);
            }
            m.enableInstancing = true;
            tinted[k] = m;
            return m;
        }

        public static Transform PutGlow(Transform parent, string id, Fit fit, Bounds pb,
            Color tint, float glow, float extraYaw = 0f, float extraScale = 1f)
        {
            var t = Put(parent, id, fit, pb, extraYaw, extraScale, null);
            // cache[id] is always present and non-null here, because Put only returns a transform
            // after Get has stored a real entry for this id.
            if (t != null) t.GetComponent<MeshRenderer>().sharedMaterial = Glowing(id, cache[id], tint, glow);
            return t;
        }

        // Como PutGlow, pero el glow late (Glows.Pulse) y la pieza no proyecta sombra.
        public static Transform PutPulse(Transform parent, string id, Fit fit, Bounds pb,
            Color tint, float glow, float extraYaw = 0f, float speed = 0.35f, float min = 0.6f)
        {
            var t = PutGlow(parent, id, fit, pb, tint, glow, extraYaw);
            if (t != null)
            {
                var mr = t.GetComponent<MeshRenderer>();
                mr.sharedMaterial = Glows.Pulse(mr.sharedMaterial, speed, min);
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            return t;
        }

        // -----------------------------------------------------------------
        // PORTAL 3D: anillo del modelo con su glow y dos discos de
        // energía dentro, todo bajo un pivote propio. `sinBase` le quita la base.
        // -----------------------------------------------------------------
        public static Transform PortalRing(Transform parent, Vector3 baseLocal, float alto,
            Color tint, float yawDeg, bool sinBase = false)
        {
            if (parent == null || !Ready("e_portal")) return null;
            var pivot = Shapes.Pivot("Portal3D", parent, baseLocal, Quaternion.Euler(0f, yawDeg, 0f));
            var ring = PutGlow(pivot, "e_portal", Fit.Height,
                new Bounds(new Vector3(0f, alto * 0.5f, 0f), new Vector3(alto, alto, alto * 0.32f)),
                tint, 0.35f);
            // Without the ring, the pivot is destroyed so no empty Portal3D node is left behind.
            if (ring == null) { Object.Destroy(pivot.gameObject); return null; }
            if (sinBase)
            {
                var mf = ring.GetComponent<MeshFilter>();
                // RingOnly keeps one static mesh. Whichever mesh is passed first is cut and then
                // reused for every later call.
                mf.sharedMesh = RingOnly(mf.sharedMesh);
            }
            var energy = Glows.Energy(tint, 0.9f, 0.4f, 0.55f);
            float d = alto * 0.66f;
            // Two thin discs sit at ±7% of the height in depth. The 90-degree x rotation turns
            // each cylinder's flat face toward the ring's front.
            foreach (float z in new[] { -0.07f, 0.07f })
                Shapes.Make(PrimitiveType.Cylinder, pivot, new Vector3(0f, alto * 0.52f, z * alto),
                    new Vector3(d, 0.02f, d), energy, Quaternion.Euler(90f, 0f, 0f), false, "EnergiaPortal");
            return pivot;
        }

        // Malla del anillo a pulso:
        //   - fuera la base: los triángulos por debajo de RingCut del alto
        //   - se quedan las placas verticales del centro aunque caigan en la base
        // El recorte es una copia aparte; la malla original nunca se toca.
        static Mesh ringOnly;
        public static float RingCut = 0.2f;     // base = 20% inferior del alto
        public static float RingKeepX = 0.3f;   // placa = |center.x| < 30% del ancho
        public static float RingKeepZ = 0.18f;  // placa = |center.z| < 18% del fondo
        public static float RingFloor = 0.06f;  // placa = por encima del 6% del alto
        public static Mesh RingOnly(Mesh src)
        {
            if (ringOnly != null) return ringOnly;
            var vs = src.vertices; var b = src.bounds;
            float cut = b.min.y + b.size.y * RingCut;
            float cx = b.center.x, cz = b.center.z;
            // Instantiate makes a separate mesh, so removing triangles never alters src. Vertices
            // are copied unchanged, so the indices read from vs stay valid.
            var m = Object.Instantiate(src);
            m.name = src.name + "_sinBase";
            for (int sm = 0; sm < m.subMeshCount; sm++)
            {
                var t = m.GetTriangles(sm);
                var keep = new List<int>(t.Length);
                for (int i = 0; i < t.Length; i += 3)
                {
                    var p0 = vs[t[i]]; var p1 = vs[t[i + 1]]; var p2 = vs[t[i + 2]];
                    var c = (p0 + p1 + p2) / 3f;
                    // The normal comes from the winding. A degenerate triangle normalises to zero
                    // and counts as vertical for the placa test.
                    var n = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                    bool base_ = c.y < cut;
                    // A plate face is not mostly horizontal (|n.y| under 0.85), lies near the
                    // centre in x and z, and sits above RingFloor of the height.
                    bool placa = Mathf.Abs(n.y) < 0.85f
                        && Mathf.Abs(c.x - cx) < b.size.x * RingKeepX
                        && Mathf.Abs(c.z - cz) < b.size.z * RingKeepZ
                        && c.y > b.min.y + b.size.y * RingFloor;
                    if (!base_ || placa)
                    { keep.Add(t[i]); keep.Add(t[i + 1]); keep.Add(t[i + 2]); }
                }
                m.SetTriangles(keep, sm);
            }
            return ringOnly = m;
        }

        // Repinta un modelo ya colgado con el glow teñido de Glowing
        // (máscara = glifo).
        public static void Reglow(Transform model, string id, Color tint, float glow)
        {
            var e = Get(id);
            var mr = model != null ? model.GetComponent<MeshRenderer>() : null;
            if (e != null && mr != null) mr.sharedMaterial = Glowing(id, e, tint, glow);
        }

        // Losa de barrio: el modelo se tiende como una losa fina en la base del
        // disco, con el color del disco (o la tinta que se le pase) y su glow.
        public static Transform Pad(GameObject disc, string id, float glow = 0.9f, Color? tint = null)
        {
            if (disc == null || !Ready(id)) return null;
            var r = disc.GetComponent<Renderer>();
            // An explicit tint wins. Otherwise the disc's _BaseColor is used, and white when that
            // is unavailable.
            var col = tint ?? (r != null && r.sharedMaterial != null && r.sharedMaterial.HasProperty("_BaseColor")
                ? r.sharedMaterial.GetColor("_BaseColor") : Color.white);
            // Targets 0.3 world units of thickness by dividing by the disc's y scale. Example: y
            // scale 2 gives 0.15 local. The divisor is clamped to 0.01 to avoid dividing by zero.
            float grosor = 0.3f / Mathf.Max(0.01f, Mathf.Abs(disc.transform.lossyScale.y));
            var t = PutGlow(disc.transform, id, Fit.Stretch,
                new Bounds(new Vector3(0f, -1f + grosor * 0.5f, 0f), new Vector3(1.04f, grosor, 1.04f)),
                col, glow);
            // Sin losa no hay ropaje: se queda el disco completo
            if (t != null) Hide(disc);
            return t;
        }

        public static void Retint(Transform model, string id, Color tint)
        {
            var e = Get(id);
            var mr = model != null ? model.GetComponent<MeshRenderer>() : null;
            if (e != null && mr != null) mr.sharedMaterial = Tinted(id, e, tint);
        }

        static Bounds Rotated(Bounds b, Quaternion q)
        {
            Vector3 c = b.center, e = b.extents;
            // Starts from the rotated centre with zero size. The eight corners, picked by the
            // three low bits of i, then grow it.
            var rb = new Bounds(q * c, Vector3.zero);
            for (int i = 0; i < 8; i++)
                rb.Encapsulate(q * (c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return rb;
        }
    }
}
