using System;
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    // Mallas de las piezas del kit: se construyen UNA vez por clave y cualquier pieza
    // las pone como hijas suyas.
    public static class KitMesh
    {
        /// <summary>
        /// Keyed by kit name; meshes are shared by every attach, while materials are chosen per
        /// call.
        /// </summary>
        static readonly Dictionary<string, Kit.Built> cache = new Dictionary<string, Kit.Built>();

        // Los estáticos sobreviven entre sesiones de juego: al entrar a jugar hay que olvidarlos.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => cache.Clear();

        public static void Attach(Transform parent, string key, Func<MP, Material> mats, Action<Kit> draw)
        {
            // Rebuilds when the key is missing or both cached meshes compare null, as destroyed
            // Unity meshes do; a kit that bakes to no mesh is redrawn on every call.
            if (!cache.TryGetValue(key, out var m) || (m.main == null && m.glow == null))
            {
                var k = new Kit();
                draw(k);
                m = k.Bake(key);
                cache[key] = m;
            }
            if (m.main != null)
            {
                var go = new GameObject("Malla"); go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = m.main;
                // One material per submesh, in the order of m.parts.
                var mm = new Material[m.parts.Length];
                for (int i = 0; i < mm.Length; i++) mm[i] = mats(m.parts[i]);
                go.AddComponent<MeshRenderer>().sharedMaterials = mm;
            }
            if (m.glow != null)
            {
                var go = new GameObject("Luz"); go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = m.glow;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mats(MP.Glow);
                // Glow geometry casts no shadow.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
    }

    // Super-elipse en el plano local XY, centrada en c y girada por r: con p = 2 es una
    // elipse; cuanto mayor es p, más se acerca a un rectángulo de semiejes w y h.
    public struct Ring
    {
        public Vector3 c; public float w, h, p; public Quaternion r;
        public Ring(Vector3 c, float w, float h, float p = 3f, Quaternion? r = null)
        { this.c = c; this.w = w; this.h = h; this.p = p; this.r = r ?? Quaternion.identity; }
        public Vector3 At(float a)
        {
            // Sign and Abs keep Pow off negative bases, which would give NaN. Example: p = 3 gives
            // e ≈ 0.667; at a = π/4 sin and cos are 0.707, raised to 0.794, so the point sits
            // nearer the corner than on an ellipse.
            float s = Mathf.Sin(a), co = Mathf.Cos(a), e = 2f / p;
            return c + r * new Vector3(w * Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), e),
                                       h * Mathf.Sign(co) * Mathf.Pow(Mathf.Abs(co), e), 0);
        }
    }
}
