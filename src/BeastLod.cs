using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MecaBestias
{
    /// <summary>
    /// LOD de silueta para las bestias.
    ///
    /// De cerca una bestia son muchas mallas, cada una con su renderer. De
    /// lejos este script las combina todas en una sola malla, en el espacio
    /// local de la bestia, y la dibuja con un MeshRenderer normal que usa los
    /// mismos materiales, apagando los renderers originales.
    ///
    /// La distancia se mide a la cámara principal y crece con el tamaño de la
    /// bestia.
    /// </summary>
    public class BeastLod : MonoBehaviour
    {
        const float BaseDist = 50f;
        const float PerSize = 20f;
        const float CheckEvery = 0.3f;

        readonly List<Renderer> full = new List<Renderer>();
        MeshRenderer far;
        Mesh farMesh;
        Transform skip;
        float dist2;
        float nextCheck;
        bool showingFar;
        bool dirty;

        public void Init(float size, Transform exclude)
        {
            skip = exclude;
            float d = BaseDist + PerSize * size;
            // Squared so Update can compare against sqrMagnitude without a square root; size 2
            // gives 50 + 40 = 90, so 8100.
            dist2 = d * d;
            // Random offset in [0, CheckEvery) so beasts created on the same frame don't all check
            // on the same frame.
            nextCheck = Time.time + Random.value * CheckEvery;
            Build();
        }

        /// <summary>
        /// Algo de esta bestia ha cambiado. La silueta se rehace en la próxima
        /// comprobación, no ahora mismo, para que varios avisos seguidos no
        /// obliguen a rehacerla varias veces.
        /// </summary>
        public void MarkDirty() { dirty = true; }

        void Build()
        {
            // Se vuelve a enseñar la de cerca antes de rehacer la lista.
            SetFar(false);
            full.Clear();

            var byMat = new Dictionary<Material, List<CombineInstance>>();
            var world2local = transform.worldToLocalMatrix;

            foreach (var mf in GetComponentsInChildren<MeshFilter>())
            {
                if (skip != null && mf.transform.IsChildOf(skip)) continue;
                // El escudo no entra en la silueta.
                if (InShield(mf.transform)) continue;
                // Y el cuerpo de la silueta no se introduce a sí mismo.
                if (far != null && mf.transform == far.transform) continue;

                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null) continue;
                if (!mf.gameObject.activeInHierarchy) continue;
                if (mr.forceRenderingOff) continue;

                full.Add(mr);

                var mats = mr.sharedMaterials;
                // Only pairs present on both the mesh and the material array are used.
                for (int s = 0; s < mf.sharedMesh.subMeshCount && s < mats.Length; s++)
                {
                    var m = mats[s];
                    if (m == null) continue;
                    if (!byMat.TryGetValue(m, out var list)) byMat[m] = list = new List<CombineInstance>();
                    list.Add(new CombineInstance
                    {
                        mesh = mf.sharedMesh,
                        subMeshIndex = s,
                        transform = world2local * mf.transform.localToWorldMatrix
                    });
                }
            }

            if (byMat.Count == 0)
            {
                // Nothing to draw far away; the close renderers stay on because SetFar(false)
                // already ran.
                if (far != null) { Destroy(far.gameObject); far = null; }
                showingFar = false;
                dirty = false;
                return;
            }

            // Dos pasos: primero una malla por material, y luego se juntan
            // como submallas de una sola, una por material.
            var parts = new List<CombineInstance>();
            var mats2 = new List<Material>();
            var owned = new List<Mesh>();
            foreach (var kv in byMat)
            {
                // 32-bit indices because the merged parts can exceed 65535 vertices.
                var m = new Mesh { indexFormat = IndexFormat.UInt32 };
                m.CombineMeshes(kv.Value.ToArray(), true, true);
                owned.Add(m);
                parts.Add(new CombineInstance { mesh = m, transform = Matrix4x4.identity });
                mats2.Add(kv.Key);
            }

            if (farMesh != null) Destroy(farMesh);
            farMesh = new Mesh { name = "BestiaLejana", indexFormat = IndexFormat.UInt32 };
            // No submesh merge here, so submesh i keeps material mats2[i].
            farMesh.CombineMeshes(parts.ToArray(), false, true);

            // The per-material meshes were only inputs and are freed once copied into farMesh.
            foreach (var m in owned) Destroy(m);

            if (far == null)
            {
                var go = new GameObject("Lejos");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>();
                far = go.AddComponent<MeshRenderer>();
                // Sin sombra: de lejos no se nota.
                far.shadowCastingMode = ShadowCastingMode.Off;
            }
            far.GetComponent<MeshFilter>().sharedMesh = farMesh;
            far.sharedMaterials = mats2.ToArray();
            // Stays hidden until the next check picks a mode; showingFar is already false.
            far.enabled = false;
            dirty = false;
        }

        bool InShield(Transform t)
        {
            while (t != null && t != transform)
            {
                if (t.name == "Escudo") return true;
                t = t.parent;
            }
            return false;
        }

        void Update()
        {
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + CheckEvery;

            if (dirty) Build();

            var cam = Camera.main;
            if (cam == null || far == null) return;

            SetFar((cam.transform.position - transform.position).sqrMagnitude > dist2);
        }

        void SetFar(bool on)
        {
            // With no silhouette the flag is forced false, so a later Build never starts from a
            // stale "showing far" state.
            if (on == showingFar || far == null) { if (far == null) showingFar = false; return; }
            showingFar = on;

            far.enabled = on;
            // Skips renderers destroyed since the last Build.
            foreach (var r in full) if (r != null) r.enabled = !on;
        }

        void OnDestroy()
        {
            // farMesh is created here at runtime, so this component frees it.
            if (farMesh != null) Destroy(farMesh);
        }
    }
}
