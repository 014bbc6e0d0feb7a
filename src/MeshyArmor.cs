using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MecaBestias
{
    /// <summary>
    /// Armadura EXACTA para Meshy: cada categoría protege una parte concreta del
    /// cuerpo (lomo, costado y pecho del torso, casco de la cabeza, una pieza por pata).
    /// Procedimiento:
    ///
    ///   1. De la malla del animal se extraen las subpartes por hueso del rig
    ///      (torso / cuello / cabeza / cola / miembro) y se mide el volumen
    ///      del animal a lo largo de cada una con una rejilla
    ///      altura × ángulo alrededor del eje central, tomando el percentil 0.8
    ///      para ignorar las máscaras, cuernos y crestas.
    ///   2. La pieza se reparte a lo largo del eje sobre su tramo de la subparte
    ///      y su silueta sigue el contorno de la rejilla (interpolando entre
    ///      celdas contiguas).
    ///   3. Se pinta la malla: las piezas del torso copian los pesos del punto de
    ///      la piel más próximo; el casco y las patas se atan a un único hueso.
    ///
    /// Los rigs que contienen el hueso de cuerpo del BeastRig se clasifican con él;
    /// los demás, por el nombre de cada hueso.
    /// </summary>
    public static class MeshyArmor
    {
        private class Piece { public Vector3[] v; public Vector2[] uv; public int[] tris; public Texture2D tex; }

        private static readonly Dictionary<string, Piece> pieces = new Dictionary<string, Piece>();
        private static readonly Dictionary<string, List<Baked>> baked = new Dictionary<string, List<Baked>>();
        private static readonly Dictionary<Texture2D, Material> mats = new Dictionary<Texture2D, Material>();

        /// <summary>
        /// Clears the caches when play starts, including when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            pieces.Clear(); baked.Clear(); mats.Clear();
        }

        private enum Cat { Torso, Head, Neck, Tail, LegUpper, LegOther, Other }
        private enum Axes { Same, Chest, Leg }
        private class Frame
        {
            public Vector3 o, a, u;     // origen, eje a lo largo (el lateral = u × a), altura
            public float len;
            public Vector3 R { get { return Vector3.Cross(u, a); } }
        }

        private class Baked { public Mesh mesh; public Texture2D tex; public string name; }
        private class Body
        {
            public Vector3[] pts;
            public BoneWeight[] w;
            public Matrix4x4[] mats;
            public Cat[] cat;
            public Transform[] bones;
            public Matrix4x4[] bind;
        }

        // Rejilla del volumen envuelto: anillos a lo largo del eje central y
        // sectores alrededor de él.
        private const int NZ = 14, NT = 24;

        private static Piece Load(string id)
        {
            Piece p;
            if (pieces.TryGetValue(id, out p)) return p;
            p = null;
            GameObject prefab = Resources.Load<GameObject>("Meshy/" + id + "/" + id);
            if (prefab != null) {
                List<Vector3> v = new List<Vector3>();
                List<Vector2> uv = new List<Vector2>();
                List<int> tris = new List<int>();
                foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>()) {
                    Mesh m = mf.sharedMesh;
                    // Non-readable meshes are skipped because their vertices cannot be read on the
                    // CPU.
                    if (m == null || !m.isReadable) continue;
                    Matrix4x4 lm = mf.transform.localToWorldMatrix;
                    int baseV = v.Count;
                    Vector3[] pv = m.vertices; Vector2[] uvs = m.uv;
                    foreach (Vector3 q in pv) v.Add(lm.MultiplyPoint3x4(q));
                    // Missing UVs are padded with zero so uv stays parallel to v.
                    for (int k = 0; k < m.vertexCount; k++) uv.Add(k < uvs.Length ? uvs[k] : Vector2.zero);
                    foreach (int t in m.triangles) tris.Add(baseV + t);
                }
                if (v.Count > 0) p = new Piece {
                    v = v.ToArray(), uv = uv.ToArray(), tris = tris.ToArray(),
                    tex = Resources.Load<Texture2D>("Meshy/" + id + "/" + id + "_color")
                };
            }
            // A missing prefab is cached as null, so later calls do not reload it.
            pieces[id] = p;
            return p;
        }

        public static bool Has(string visualId)
        {
            // Only the "lomo" piece is checked; the other pieces may still be absent and are then
            // skipped.
            return MeshyBeasts.Enabled && Load("arm_" + visualId + "_lomo") != null;
        }

        /// Lleva puestas las piezas de la categoría sobre la malla del animal.
        public static bool Dress(SpeciesDef sp, BeastRig rig, ArmorDef armor)
        {
            if (armor == null || rig == null || rig.meshy == null || rig.model == null) return false;
            string visual = armor.VisualId;
            if (visual == "std" || !Has(visual)) return false;
            SkinnedMeshRenderer animal = rig.meshy.GetComponentInChildren<SkinnedMeshRenderer>();
            if (animal == null || animal.sharedMesh == null || !animal.sharedMesh.isReadable) return false;

            // The cache key has no pose and no rig instance, so every animal sharing the prefab
            // name, mesh name, vertex count and armour reuses the first bake.
            string key = rig.meshy.name + "|" + animal.sharedMesh.name + "|" + animal.sharedMesh.vertexCount
                + "|" + visual;
            List<Baked> pieces;
            if (!baked.TryGetValue(key, out pieces)) {
                pieces = Bake(sp, rig, animal, visual);
                // A null or empty result is cached too, so a failed bake is not retried for this
                // key.
                baked[key] = pieces;
            }
            if (pieces == null || pieces.Count == 0) return false;

            foreach (Baked pc in pieces) {
                GameObject go = new GameObject("Meshy_" + pc.name);
                // Same parent and local transform as the animal, so the shared bones and bindposes
                // place the piece exactly.
                go.transform.SetParent(animal.transform.parent, false);
                go.transform.localPosition = animal.transform.localPosition;
                go.transform.localRotation = animal.transform.localRotation;
                go.transform.localScale = animal.transform.localScale;
                SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = pc.mesh;
                smr.bones = animal.bones;
                smr.rootBone = animal.rootBone;
                // Bounds are copied from the animal, so culling follows the body.
                smr.localBounds = animal.localBounds;
                smr.updateWhenOffscreen = animal.updateWhenOffscreen;
                smr.shadowCastingMode = ShadowCastingMode.On;
                Material m;
                if (pc.tex == null) m = Mats.Solid(new Color(0.25f, 0.27f, 0.30f), 0.6f, 0.5f);
                else if (!mats.TryGetValue(pc.tex, out m) || m == null)
                    mats[pc.tex] = m = Mats.TexturedLit(pc.tex,
                        pc.name.EndsWith("_patas") ? new Color(0.60f, 0.64f, 0.70f) : Color.white, 0.45f, 0.45f);
                smr.sharedMaterial = m;
            }
            return true;
        }

        private static List<Baked> Bake(SpeciesDef sp, BeastRig rig, SkinnedMeshRenderer smr, string armor)
        {
            Mesh src = smr.sharedMesh;
            Transform[] bones = smr.bones;
            Body bd = new Body { w = src.boneWeights, bones = bones, bind = src.bindposes };
            Vector3[] verts = src.vertices;
            // Every vertex needs a weight and every bone a bindpose.
            if (bd.w.Length < verts.Length || bones.Length == 0 || bd.bind.Length < bones.Length) return null;
            Matrix4x4 worldToModel = rig.model.worldToLocalMatrix;
            bd.mats = new Matrix4x4[bones.Length];
            for (int k = 0; k < bones.Length; k++)
                bd.mats[k] = bones[k] != null ? worldToModel * bones[k].localToWorldMatrix * bd.bind[k] : Matrix4x4.identity;

            bd.pts = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) {
                BoneWeight bw = bd.w[i];
                Vector3 p = verts[i];
                // Linear blend skinning: the vertex as posed now, in model space. The bake
                // therefore follows the pose at the first call for a cache key.
                bd.pts[i] = bd.mats[bw.boneIndex0].MultiplyPoint3x4(p) * bw.weight0
                    + bd.mats[bw.boneIndex1].MultiplyPoint3x4(p) * bw.weight1
                    + bd.mats[bw.boneIndex2].MultiplyPoint3x4(p) * bw.weight2
                    + bd.mats[bw.boneIndex3].MultiplyPoint3x4(p) * bw.weight3;
            }

            // --- Categoría de cada hueso del animal ---
            bd.cat = new Cat[bones.Length];
            // When the skin uses the rig's body bone, categories come from the BeastRig
            // references; otherwise they come from bone names.
            bool rigSkinned = Array.IndexOf(bones, rig.body) >= 0;
            for (int k = 0; k < bones.Length; k++) {
                Transform b = bones[k];
                if (b == null) { bd.cat[k] = Cat.Other; continue; }
                if (rigSkinned) {
                    bd.cat[k] = b == rig.body ? Cat.Torso : b == rig.head ? Cat.Head
                        : rig.tail.Contains(b) ? Cat.Tail : Cat.Other;
                    foreach (Leg lg in rig.legs) {
                        // Only hip and knee get leg categories here; other limb bones stay Other
                        // and get no piece.
                        if (b == lg.hip) bd.cat[k] = Cat.LegUpper;
                        else if (b == lg.knee) bd.cat[k] = Cat.LegOther;
                    }
                } else {
                    string n = b.name.ToLowerInvariant();
                    bool limb = n.Contains("front") || n.Contains("rear") || n.Contains("leg") || n.Contains("foot")
                              || n.Contains("toe") || n.Contains("lwr") || n.Contains("upr") || n.Contains("thigh")
                              || n.Contains("shin") || n.Contains("calf") || n.Contains("horselink") || n.Contains("hand")
                              || n.Contains("arm");
                    bool upper = n.Contains("upr") || n.Contains("thigh") || n.Contains("upperarm") || n.Contains("upleg")
                              || (n.Contains("leg") && !n.Contains("lwr") && !n.Contains("lower"));
                    // The order of tests decides overlaps: "rear" contains "ear" and "forearm"
                    // contains "arm", so limbs are tested before the head; "tail" and "wing" win
                    // over every other match.
                    bd.cat[k] = n.Contains("tail") ? Cat.Tail
                        : n.Contains("wing") ? Cat.Other        // nunca se cubren
                        : limb ? (upper ? Cat.LegUpper : Cat.LegOther)
                        : n.Contains("head") || n.Contains("jaw") || n.Contains("ear") || n.Contains("horn") ? Cat.Head
                        : n.Contains("neck") ? Cat.Neck : Cat.Torso;
                }
            }
            if (Application.isEditor && !Application.isPlaying) {
                System.Text.StringBuilder log = new System.Text.StringBuilder(
                    "[MeshyArmor] huesos de " + rig.meshy.name + ": ");
                for (int k = 0; k < bones.Length; k++)
                    if (bones[k] != null) log.Append(bones[k].name).Append('=')
                        .Append(bd.cat[k].ToString()[0]).Append(bd.cat[k].ToString()[1]).Append(' ');
                Debug.Log(log.ToString());
            }

            List<Baked> outList = new List<Baked>();
            string prefix = "arm_" + armor + "_";

            // --- TORSO: lomo, costados y pecho sobre el tronco ---
            List<int> torso = Subset(bd, b => bd.cat[b] == Cat.Torso);
            // Fewer than 30 torso vertices gives no armour at all, and that result is cached.
            if (torso.Count < 30) return null;
            float z0 = float.MaxValue, z1 = float.MinValue;
            foreach (int i in torso) { z0 = Mathf.Min(z0, bd.pts[i].z); z1 = Mathf.Max(z1, bd.pts[i].z); }
            float len = z1 - z0;
            // The torso frame runs along model +Z from the minimum z, on the X = 0 plane.
            Frame fr = new Frame { o = new Vector3(0f, 0f, z0), a = Vector3.forward, u = Vector3.up, len = len };
            // The t ranges overrun both ends slightly (-0.03, 1.03); rigidBone -1 selects skinning
            // by proximity.
            AddPiece(outList, bd, torso, torso, fr, Load(prefix + "lomo"), Axes.Same, -0.03f, 0.36f, 0.85f, -1, 1f, 1f, "arm_" + armor + "_lomo");
            AddPiece(outList, bd, torso, torso, fr, Load(prefix + "costado"), Axes.Same, 0.36f, 0.68f, 0.05f, -1, 1f, 1f, "arm_" + armor + "_costado");
            AddPiece(outList, bd, torso, torso, fr, Load(prefix + "pecho"), Axes.Chest, 0.68f, 1.03f, 0f, -1, 1f, 0.6f, "arm_" + armor + "_pecho");

            // --- CABEZA: casco sobre ella, calculado como la cabezada ---
            List<int> head = Subset(bd, b => bd.cat[b] == Cat.Head);
            bool withHead = head.Count >= 20;
            // Without enough head vertices the neck is added, and the helmet then spans 0.42..0.95
            // instead of 0..0.86.
            if (!withHead) head = Subset(bd, b => bd.cat[b] == Cat.Head || bd.cat[b] == Cat.Neck);
            Piece helm = Load(prefix + "casco");
            if (head.Count >= 20 && helm != null) {
                float h0 = float.MaxValue, h1 = float.MinValue;
                foreach (int i in head) { h0 = Mathf.Min(h0, bd.pts[i].z); h1 = Mathf.Max(h1, bd.pts[i].z); }
                // separar por extremos en vez de mitad a mitad: en cuadrúpedos el
                // cuello baja por delante y la mitad superior se lleva sus vértices
                Vector3 frontC = Vector3.zero, rearC = Vector3.zero; int nF = 0, nR = 0;
                foreach (int i in head) {
                    // The front cluster is the lowest 35 % of the head's z range; the rear cluster
                    // is the top 35 %.
                    float t = (bd.pts[i].z - h0) / Mathf.Max(1e-4f, h1 - h0);
                    if (t < 0.35f) { frontC += bd.pts[i]; nF++; }
                    else if (t > 0.65f) { rearC += bd.pts[i]; nR++; }
                }
                if (nF > 0 && nR > 0) {
                    frontC /= nF; rearC /= nR;
                    // el eje de la cabeza queda en el plano medio del animal (X = 0)
                    frontC.x = 0; rearC.x = 0;
                    Vector3 dir = (rearC - frontC).normalized;
                    Vector3 up = (Vector3.up - dir * Vector3.Dot(Vector3.up, dir)).normalized;
                    float d0 = float.MaxValue, d1 = float.MinValue;
                    foreach (int i in head) {
                        float d = Vector3.Dot(bd.pts[i] - frontC, dir);
                        d0 = Mathf.Min(d0, d); d1 = Mathf.Max(d1, d);
                    }
                    Frame fh = new Frame { o = frontC + dir * d0, a = dir, u = up, len = d1 - d0 };
                    // The helmet follows only the bone that is first influence for most head
                    // vertices.
                    int fromBone = Dominant(bd, head);
                    AddPiece(outList, bd, head, null, fh, helm, Axes.Same, withHead ? 0f : 0.42f, withHead ? 0.86f : 0.95f,
                        0.12f, fromBone, 0.6f, 1f, "arm_" + armor + "_casco");
                }
            }

            // --- PATAS: una pieza por cada miembro, unidas después en una sola malla ---
            Piece legMesh = Load(prefix + "pata");
            if (legMesh != null) {
                List<Baked> legs = new List<Baked>();
                for (int k = 0; k < bones.Length; k++) {
                if (bd.cat[k] != Cat.LegUpper || bones[k] == null) continue;
                int bone = k;
                List<int> sub = Subset(bd, b => b == bone);
                if (sub.Count < 12) continue;
                // eje del hueso, de la articulación a la rodilla o al primer hijo
                Vector3 hip = rig.model.InverseTransformPoint(bones[k].position);
                // Used when no knee is found: one unit straight down in model space.
                Vector3 knee = hip + Vector3.down;
                Transform kneeT = null;
                if (rigSkinned) {
                    foreach (Leg lg in rig.legs) if (lg.hip == bones[k]) kneeT = lg.knee;
                }
                else if (bones[k].childCount > 0)
                    kneeT = bones[k].GetChild(0);
                if (kneeT != null)
                    knee = rig.model.InverseTransformPoint(kneeT.position);
                Vector3 a = (knee - hip).normalized;
                // A normalized vector is either unit length or zero, so this skips only a knee at
                // the same spot as the hip.
                if (a.sqrMagnitude < 0.5f) continue;
                Vector3 mid = Vector3.zero;
                foreach (int i in sub) mid += bd.pts[i];
                mid /= sub.Count;
                // la anchura va solo a lo ancho (X): el resto queda dentro de la pierna
                Vector3 axis = new Vector3(mid.x >= 0 ? 1f : -1f, 0, 0);
                Vector3 u = axis - a * Vector3.Dot(axis, a);
                // Skipped when the leg lies within about 13° of the X axis (sin² < 0.05).
                if (u.sqrMagnitude < 0.05f) continue;
                u.Normalize();
                float d0 = float.MaxValue, d1 = float.MinValue;
                foreach (int i in sub) {
                    float d = Vector3.Dot(bd.pts[i] - hip, a);
                    d0 = Mathf.Min(d0, d); d1 = Mathf.Max(d1, d);
                }
                // Slides the centroid along the leg to the hip's plane, so the piece's axis runs
                // through the centroid and parallel to the bone.
                Vector3 c = mid - a * Vector3.Dot(mid - hip, a);
                Frame fl = new Frame { o = c + a * d0, a = a, u = u, len = d1 - d0 };
                        AddPiece(legs, bd, sub, null, fl, legMesh, Axes.Leg,
                            0.02f, 0.98f, 0f, k, 0f, 1f, "pata");
                    }
                if (legs.Count > 0) {
                    List<Vector3> lv = new List<Vector3>(); List<Vector2> lu = new List<Vector2>();
                    List<int> lt = new List<int>(); List<BoneWeight> lw = new List<BoneWeight>();
                    foreach (Baked pb in legs) {
                        int b0 = lv.Count;
                        // Every leg was bound with the same bindposes, so the bone weights can be
                        // concatenated as they are.
                        lv.AddRange(pb.mesh.vertices); lu.AddRange(pb.mesh.uv); lw.AddRange(pb.mesh.boneWeights);
                        foreach (int t in pb.mesh.triangles) lt.Add(b0 + t);
                        // The per-leg meshes are temporary; only the merged mesh is kept.
                        UnityEngine.Object.DestroyImmediate(pb.mesh);
                    }
                    // 32-bit indices allow more than 65,535 vertices.
                    Mesh lm = new Mesh { name = "arm_" + armor + "_patas", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                    lm.SetVertices(lv); lm.SetUVs(0, lu); lm.SetTriangles(lt, 0);
                    lm.RecalculateNormals(); lm.RecalculateBounds(); lm.boneWeights = lw.ToArray(); lm.bindposes = bd.bind;
                    outList.Add(new Baked { mesh = lm, tex = legMesh.tex, name = "arm_" + armor + "_patas" });
                }
            }
            if (Application.isEditor && !Application.isPlaying)
                Debug.Log("[MeshyArmor] " + rig.meshy.name + " + " + armor + ": " + outList.Count
                    + " piezas (torso " + torso.Count + " pts, cabeza " + head.Count + ")");
            return outList;
        }

        /// <summary>
        /// A vertex belongs to the bone of its first influence only.
        /// </summary>
        private static List<int> Subset(Body bd, Predicate<int> bone)
        {
            List<int> res = new List<int>();
            for (int i = 0; i < bd.pts.Length; i++)
                if (bone(bd.w[i].boneIndex0)) res.Add(i);
            return res;
        }

        private static int Dominant(Body bd, List<int> sub)
        {
            Dictionary<int, int> count = new Dictionary<int, int>();
            foreach (int i in sub) {
                int k = bd.w[i].boneIndex0;
                int c; count.TryGetValue(k, out c);
                count[k] = c + 1;
            }
            int bestK = 0, best = -1;
            foreach (KeyValuePair<int, int> kv in count)
                if (kv.Value > best) { best = kv.Value; bestK = kv.Key; }
            return bestK;
        }

        private static void AddPiece(List<Baked> outList, Body bd, List<int> shape, List<int> skin, Frame f,
            Piece pc, Axes axes, float t0, float t1, float axisDown, int rigidBone, float conform, float reliefK, string name)
        {
            // At least 8 shape vertices and a non-zero length are required.
            if (pc == null || shape.Count < 8 || f.len < 1e-4f) return;
            Vector3 R = f.R;
            // --- 1) volumen del animal a lo largo del eje: rejilla altura × ángulo ---
            // Anillos (alturas) a lo largo de todo el eje y sectores (ángulos); cada
            // celda guarda los radios del animal en ella. Se toma el percentil 0.8:
            // el tórax y los cuartos traseros sobresalen y ocultaban la cresta si se
            // usaba el máximo. Luego la rejilla se rellena de los anillos vecinos y se
            // suaviza en ambos ejes, así que la silueta sigue el contorno real del
            // animal con curvas menudas en vez de escalones.
            float[] cMin = new float[NZ], cMax = new float[NZ];
            for (int k = 0; k < NZ; k++) { cMin[k] = float.MaxValue; cMax[k] = float.MinValue; }
            float[] axis = new float[NZ], center = new float[NZ];
            int[] axCount = new int[NZ];
            foreach (int i in shape) {
                Vector3 p = bd.pts[i] - f.o;
                // Ring index from the fraction along the axis. Half the length gives ring 7.
                // Points beyond either end are clamped into the end rings.
                int r = Mathf.Clamp((int)(Vector3.Dot(p, f.a) / f.len * NZ), 0, NZ - 1);
                float v = Vector3.Dot(p, f.u);
                cMin[r] = Mathf.Min(cMin[r], v); cMax[r] = Mathf.Max(cMax[r], v);
                center[r] += Vector3.Dot(p, R); axCount[r]++;
            }
            for (int k = 0; k < NZ; k++) {
                // The axis height is the middle of the ring's extent, and the centre is the mean
                // lateral offset; empty rings stay NaN until FillLine.
                axis[k] = axCount[k] > 0 ? (cMin[k] + cMax[k]) * 0.5f : float.NaN;
                center[k] = axCount[k] > 0 ? center[k] / axCount[k] : float.NaN;
            }
            FillLine(axis); FillLine(center);
            SmoothLine(axis); SmoothLine(center);
            List<float>[] bins = new List<float>[NZ * NT];
            foreach (int i in shape) {
                Vector3 p = bd.pts[i] - f.o;
                int r = Mathf.Clamp((int)(Vector3.Dot(p, f.a) / f.len * NZ), 0, NZ - 1);
                float rr = Vector3.Dot(p, R) - center[r], rv = Vector3.Dot(p, f.u) - axis[r];
                // Sector 0 points along u; adding 1 before % NT wraps negative angles. A point
                // straight to the +R side gives atan2 = π/2, (0.25 + 1) × 24 = 30, and 30 % 24 =
                // 6.
                int s = ((int)((Mathf.Atan2(rr, rv) / (2 * Mathf.PI) + 1f) * NT)) % NT;
                (bins[r * NT + s] ?? (bins[r * NT + s] = new List<float>())).Add(Mathf.Sqrt(rr * rr + rv * rv));
            }
            float[] g = new float[NZ * NT];
            float sumRad = 0f; int nonEmpty = 0;
            for (int k = 0; k < g.Length; k++) {
                if (bins[k] == null) { g[k] = float.NaN; continue; }
                bins[k].Sort();
                // The 0.8 percentile: with 10 radii this takes index 8; a single radius gives
                // index 0.
                g[k] = bins[k][Mathf.Clamp(Mathf.FloorToInt(bins[k].Count * 0.8f), 0, bins[k].Count - 1)];
                sumRad += g[k]; nonEmpty++;
            }
            if (nonEmpty == 0) return;
            float meanRad = sumRad / nonEmpty;
            // NaN cells are filled first, because a NaN would spread through the smoothing.
            FillGrid(g); SmoothGrid(g, true); SmoothGrid(g, false);

            // --- 2) repartir la pieza unitaria sobre su tramo del volumen ---
            int vn = pc.v.Length;
            Vector3[] n = new Vector3[vn];
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int k = 0; k < vn; k++) {
                Vector3 p = pc.v[k];
                // Remaps the piece so that in every case n.z runs along the axis, n.y is height
                // and n.x is lateral. Leg sends (x, y, z) to (x, z, -y), Chest to (x, -z, y).
                n[k] = (axes == Axes.Leg) ? new Vector3(p.x, p.z, -p.y)
                     : (axes == Axes.Chest ? new Vector3(p.x, -p.z, p.y) : p);
                lo = Vector3.Min(lo, n[k]); hi = Vector3.Max(hi, n[k]);
            }
            Vector3 ext = hi - lo, mid = (lo + hi) * 0.5f;
            // Height of the piece's own axis: its middle moved down by axisDown times its height.
            // For example, with axisDown 0.85 and a height of 2, the axis sits 1.7 below the
            // middle.
            float dy = mid.y - axisDown * ext.y;
            // --- 3) proyección de cada vértice de la pieza en su propia rejilla ---
            float[] grid = new float[NZ * NT];
            for (int k = 0; k < grid.Length; k++) grid[k] = float.NaN;
            float[] V = new float[vn], T = new float[vn], Rd = new float[vn];
            float sumRad2 = 0f; int inRange = 0;
            for (int k = 0; k < vn; k++) {
                float dx = n[k].x - mid.x, ddy = n[k].y - dy;
                // Maps the piece's z span onto rings t0..t1. For lomo, z = lo gives -0.03 × 14 =
                // -0.42 and z = hi gives 0.36 × 14 = 5.04.
                V[k] = (t0 + (n[k].z - lo.z) / Mathf.Max(1e-5f, ext.z) * (t1 - t0)) * NZ;
                // Same angle convention as the animal grid, atan2(lateral, height) with 0 straight
                // up, so the sectors of both grids line up.
                T[k] = (((Mathf.Atan2(dx, ddy) / (2 * Mathf.PI)) + 1f) % 1f) * NT;
                Rd[k] = Mathf.Sqrt(dx * dx + ddy * ddy);
                int ri = Mathf.Clamp((int)V[k], 0, NZ - 1), si = ((int)T[k]) % NT;
                // Cada celda recibe el radio más bajo de los vértices que caen en ella:
                // el armazón interior de la pieza es la base de su relieve.
                if (float.IsNaN(grid[ri * NT + si]) || Rd[k] < grid[ri * NT + si]) grid[ri * NT + si] = Rd[k];
            }
            for (int k = 0; k < grid.Length; k++) if (!float.IsNaN(grid[k])) { sumRad2 += grid[k]; inRange++; }
            if (inRange == 0) return;
            float meanRad2 = sumRad2 / inRange;
            FillGrid(grid); SmoothGrid(grid, false);
            // Radio de referencia: media del volumen del animal en el tramo que cubre la pieza.
            float refRad = 0f; int refN = 0;
            for (int ri = Mathf.Clamp((int)(t0 * NZ), 0, NZ - 1); ri <= Mathf.Clamp((int)(t1 * NZ), 0, NZ - 1); ri++)
                for (int si = 0; si < NT; si++) { refRad += g[ri * NT + si]; refN++; }
            refRad = refN > 0 ? refRad / refN : meanRad;
            // Scales the piece's radii to the animal: the mean animal radius over the covered
            // rings, divided by the mean inner radius of the piece.
            float relief = refRad / Mathf.Max(1e-5f, meanRad2);
            // La cáscara no se abomba sobre un relieve: se conforma casi por completo
            // al contorno del animal, con solo una holgura del 3 % del radio por encima.
            float standOff = refRad * 0.03f;
            // Inflado del relieve que entra bajo la cáscara, con techo suave
            // (tanh): una gibosidad muy acusada no abomba la cáscara sin medida.
            Vector3[] placed = new Vector3[vn];
            for (int k = 0; k < vn; k++) {
                float vv = Mathf.Clamp(V[k], 0f, NZ - 0.001f);
                float gCyl = Sample(g, vv, T[k]);
                float lift = Mathf.Max(0f, Rd[k] - Sample(grid, vv, T[k])) * relief * reliefK;
                float lift0 = refRad * 0.45f;
                // Soft cap: small lifts pass almost unchanged, and large ones tend to lift0 = 0.45
                // × refRad.
                lift = lift0 * (float)Math.Tanh(lift / lift0);
                // cáscara: contorno del animal (con la holgura) más el
                // relieve que entra por debajo
                float rad = Mathf.Lerp(Rd[k] * relief * 1.1f, gCyl + standOff + lift, conform);
                float ang = (T[k] / NT * 2f * Mathf.PI);
                // The -0.5 puts samples at ring centres; the upper clamp keeps k0 + 1 at most NZ -
                // 1.
                float kf = Mathf.Clamp(V[k] - 0.5f, 0f, NZ - 1.001f);
                int k0 = (int)kf; float fk = kf - k0;
                float axisH = Mathf.Lerp(axis[k0], axis[k0 + 1], fk), axisLat = Mathf.Lerp(center[k0], center[k0 + 1], fk);
                placed[k] = f.o + f.a * (V[k] / NZ * f.len) + R * (axisLat + Mathf.Sin(ang) * rad) + f.u * (axisH + Mathf.Cos(ang) * rad);
            }
            // --- 4) pintura: hueso rígido o skinning automático por proximidad ---
            Vector3[] verts2 = new Vector3[vn];
            BoneWeight[] bw2 = new BoneWeight[vn];
            // A rigid vertex is stored in the bind space of its bone, through the inverse of that
            // bone's current skin matrix, so skinning in the pose read at bake time puts it back
            // at placed.
            Matrix4x4 fixInv = rigidBone >= 0 ? bd.mats[rigidBone].inverse : Matrix4x4.identity;
            List<int>[] near = null;
            if (rigidBone < 0) {
                near = new List<int>[NZ * 2];
                foreach (int i in skin) {
                    int r = Mathf.Clamp((int)(Vector3.Dot(bd.pts[i] - f.o, f.a) / f.len * NZ * 2), 0, NZ * 2 - 1);
                    (near[r] ?? (near[r] = new List<int>())).Add(i);
                }
            }
            for (int k = 0; k < vn; k++) {
                if (rigidBone >= 0) {
                    bw2[k] = new BoneWeight { boneIndex0 = rigidBone, weight0 = 1f };
                    verts2[k] = fixInv.MultiplyPoint3x4(placed[k]);
                    continue;
                }
                // Cada vértice copia los pesos del punto de la piel más cercano,
                // buscándolo en bandas cada vez más anchas a lo largo del eje.
                int r = Mathf.Clamp((int)(Vector3.Dot(placed[k] - f.o, f.a) / f.len * NZ * 2), 0, NZ * 2 - 1);
                int best = -1; float bd2 = float.MaxValue;
                // The first band width that holds any skin point ends the search, so the match is
                // the nearest point within that band.
                for (int band = 1; band <= NZ * 2 && best < 0; band++)
                    for (int rr = Mathf.Max(0, r - band); rr <= Mathf.Min(NZ * 2 - 1, r + band); rr++)
                        if (near[rr] != null)
                            foreach (int i in near[rr]) {
                                float d2 = (bd.pts[i] - placed[k]).sqrMagnitude;
                                if (d2 < bd2) { bd2 = d2; best = i; }
                            }
                // Torso pieces reach here with at least 30 skin points, so skin[0] exists.
                if (best < 0) best = skin[0];
                bw2[k] = bd.w[best];
                Matrix4x4 skm = Add(Add(Mul(bd.mats[bw2[k].boneIndex0], bw2[k].weight0),
                                        Mul(bd.mats[bw2[k].boneIndex1], bw2[k].weight1)),
                                    Add(Mul(bd.mats[bw2[k].boneIndex2], bw2[k].weight2),
                                        Mul(bd.mats[bw2[k].boneIndex3], bw2[k].weight3)));
                // The blended m33 equals the sum of the four weights; forcing it to 1 keeps the
                // matrix affine before inverting, even if the weights do not add up exactly to 1.
                skm.m33 = 1f;
                // The inverse of the vertex's own blended skin matrix gives the bind-space
                // position that skins back to placed in the pose used for the bake.
                verts2[k] = skm.inverse.MultiplyPoint3x4(placed[k]);
            }

            Mesh mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = verts2; mesh.uv = pc.uv; mesh.triangles = pc.tris;
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            mesh.boneWeights = bw2;
            // The animal's bindposes, so the bone indices match the shared bones array set in
            // Dress.
            mesh.bindposes = bd.bind;
            outList.Add(new Baked { mesh = mesh, tex = pc.tex, name = name });
        }

        /// <summary>
        /// Matrix4x4 is a struct, so the parameter is a copy and the caller's matrix is left
        /// unchanged.
        /// </summary>
        private static Matrix4x4 Mul(Matrix4x4 m, float k) { for (int c = 0; c < 16; c++) m[c] *= k; return m; }
        private static Matrix4x4 Add(Matrix4x4 a, Matrix4x4 b) { for (int c = 0; c < 16; c++) a[c] += b[c]; return a; }

        // ------------------------ rejilla del volumen del animal -----------------

        private static void FillLine(float[] a)
        {
            // Updates happen in place, so values spread along a pass. For [NaN, 2, NaN, NaN, 6]
            // one pass gives [2, 2, 2, 4, 6]. If every entry is NaN, the result is all zeros.
            for (int pass = 0; pass < a.Length; pass++) {
                bool any = false;
                for (int k = 0; k < a.Length; k++) {
                    if (!float.IsNaN(a[k])) continue;
                    float lo = k > 0 ? a[k - 1] : float.NaN, hi = k < a.Length - 1 ? a[k + 1] : float.NaN;
                    if (!float.IsNaN(lo) && !float.IsNaN(hi)) a[k] = (lo + hi) * 0.5f;
                    else if (!float.IsNaN(lo)) a[k] = lo;
                    else if (!float.IsNaN(hi)) a[k] = hi;
                    else any = true;
                }
                if (!any) break;
            }
            for (int k = 0; k < a.Length; k++) if (float.IsNaN(a[k])) a[k] = 0f;
        }

        private static void SmoothLine(float[] a)
        {
            float[] c = (float[])a.Clone();
            for (int k = 0; k < a.Length; k++)
                a[k] = (c[Mathf.Max(0, k - 1)] + c[k] * 2f + c[Mathf.Min(a.Length - 1, k + 1)]) * 0.25f;
        }

        // Celdas sin vértices (extremidades, ángulos bajos) se rellenan con la media
        // de las vecinas y después se suaviza en ambos ejes: toda la curva a lo largo
        // del eje del animal sale de aquí, sin tabla de perfil ni alturas a mano.
        private static void FillGrid(float[] g)
        {
            for (int pass = 0; pass < NZ + NT; pass++) {
                bool any = false;
                // Reads from a copy, so each pass grows the filled area by one cell; NZ + NT
                // passes reach every cell.
                float[] c = (float[])g.Clone();
                for (int r = 0; r < NZ; r++)
                    for (int s = 0; s < NT; s++) {
                        if (!float.IsNaN(c[r * NT + s])) continue;
                        float sum = 0; int n = 0;
                        for (int dr = -1; dr <= 1; dr++)
                            for (int ds = -1; ds <= 1; ds++) {
                                int rr = r + dr; if (rr < 0 || rr >= NZ) continue;
                                float v = c[rr * NT + ((s + ds + NT) % NT)];
                                if (!float.IsNaN(v)) { sum += v; n++; }
                            }
                        if (n > 0) g[r * NT + s] = sum / n; else any = true;
                    }
                if (!any) break;
            }
            for (int k = 0; k < g.Length; k++) if (float.IsNaN(g[k])) g[k] = 0f;
        }

        private static void SmoothGrid(float[] g, bool grow)
        {
            float[] c = (float[])g.Clone();
            for (int r = 0; r < NZ; r++)
                for (int s = 0; s < NT; s++) {
                    float sum = 0, ww = 0;
                    for (int dr = -1; dr <= 1; dr++)
                        for (int ds = -1; ds <= 1; ds++) {
                            int rr = Mathf.Clamp(r + dr, 0, NZ - 1);
                            // Kernel weights are 4 for the centre, 2 for the sides and 1 for the
                            // corners, 16 in all. Rings clamp at the ends and sectors wrap.
                            float wgt = (dr == 0 ? 2f : 1f) * (ds == 0 ? 2f : 1f);
                            sum += c[rr * NT + ((s + ds + NT) % NT)] * wgt; ww += wgt;
                        }
                    float avg = sum / ww;
                    // Suavizar hunde la malla: con grow cada celda conserva al menos
                    // su propio valor en vez de bajar al promedio de las vecinas.
                    g[r * NT + s] = grow ? Mathf.Max(avg, c[r * NT + s]) : avg;
                }
        }

        // Radio de la rejilla en una altura y un ángulo cualesquiera (interpolado).
        private static float Sample(float[] g, float z, float t)
        {
            // El radio se interpola entre los centros de las celdas vecinas,
            // en altura y en ángulo.
            float fz = Mathf.Clamp(z - 0.5f, 0f, NZ - 1f);
            int a0 = Mathf.Min((int)fz, NZ - 1), a1 = Mathf.Min(a0 + 1, NZ - 1);
            float fk = fz - a0;
            float ft = t - 0.5f; if (ft < 0) ft += NT;
            // The angle wraps between sector NT - 1 and sector 0, while height is clamped.
            int b0 = (int)ft % NT, b1 = (b0 + 1) % NT; float fj = ft - (int)ft;
            float lo = Mathf.Lerp(g[a0 * NT + b0], g[a0 * NT + b1], fj);
            float hi = Mathf.Lerp(g[a1 * NT + b0], g[a1 * NT + b1], fj);
            return Mathf.Lerp(lo, hi, fk);
        }
    }
}
