using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MecaBestias
{
    /// <summary>
    /// Los dos propulsores de la bestia: una llama de luz al ras de la tobera que
    /// crece con la velocidad y parpadea sin descanso. Toda la forma son dos conos
    /// (chorro y núcleo blanco) que comparten la misma malla.
    ///
    /// Hay dos materiales aditivos: uno más ancho y azulado envolviendo uno más
    /// estrecho y casi blanco, los dos desvaneciéndose hacia la punta.
    ///
    /// Cuando la bestia cae, los motores se apagan y también el fuego.
    /// </summary>
    public class JetGlow : MonoBehaviour
    {
        static Mesh cone;
        static Material outerMat, coreMat;
        static Texture2D ramp;

        Transform outer, core;
        Renderer[] rends;
        BeastController beast;
        bool buscado;
        float now = 0.35f;          // fuerza actual, siguiendo al empuje del motor
        float radius, length, seed;

        // Cono de radio 1 y altura 1: la base está en el origen y la punta en z = 1.
        static Mesh Cone()
        {
            if (cone != null) return cone;

            const int seg = 14;
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var idx = new List<int>();

            // Por cada corte: un vértice en el aro de la base, otro en un aro medio
            // más estrecho y otro en la punta.
            for (int j = 0; j <= seg; j++)
            {
                float a = j / (float)seg * Mathf.PI * 2f;
                float c = Mathf.Cos(a), s = Mathf.Sin(a);
                v.Add(new Vector3(c, s, 0));                   uv.Add(new Vector2(j / (float)seg, 0));
                v.Add(new Vector3(c * 0.5f, s * 0.5f, 0.55f)); uv.Add(new Vector2(j / (float)seg, 0.55f));
                v.Add(new Vector3(0, 0, 1));                   uv.Add(new Vector2(j / (float)seg, 1f));
            }
            for (int j = 0; j < seg; j++)
            {
                int j0 = j * 3, j1 = (j + 1) * 3;
                // Per slice: two triangles join base ring to middle ring, one joins middle ring to
                // tip.
                idx.Add(j0);     idx.Add(j1);     idx.Add(j0 + 1);
                idx.Add(j1);     idx.Add(j1 + 1); idx.Add(j0 + 1);
                idx.Add(j0 + 1); idx.Add(j1 + 1); idx.Add(j0 + 2);
            }

            cone = new Mesh { name = "MB_ChorroPropulsor" };
            cone.SetVertices(v);
            cone.SetUVs(0, uv);
            cone.SetTriangles(idx, 0);
            cone.RecalculateNormals();
            cone.RecalculateBounds();
            return cone;
        }

        // Degradado de 2 x 64 píxeles: opaco en la base y desvaneciéndose hacia la punta.
        static Texture2D Ramp()
        {
            if (ramp != null) return ramp;

            const int alt = 64;
            ramp = new Texture2D(2, alt, TextureFormat.RGBA32, false)
            { name = "MB_ChorroDegradado", wrapMode = TextureWrapMode.Clamp };
            for (int a = 0; a < alt; a++)
            {
                // Row 0 gives alpha 1 and row 63 gives 0; the middle row is about 0.33.
                float alpha = Mathf.Pow(1f - a / (alt - 1f), 1.6f);
                var col = new Color(1f, 1f, 1f, alpha);
                ramp.SetPixel(0, a, col);
                ramp.SetPixel(1, a, col);
            }
            // Frees the CPU copy, so the pixels must all be set before this call.
            ramp.Apply(false, true);
            return ramp;
        }

        /// Crea el propulsor como hijo de la tobera.
        public static JetGlow Make(Transform parent, Vector3 localPos, Quaternion localRot, float localRadius, float localLength)
        {
            // Shared by every jet, so changing one material changes them all.
            if (outerMat == null) outerMat = Mats.Additive(new Color(0.25f, 0.85f, 1.0f, 0.55f), Ramp());
            if (coreMat  == null) coreMat  = Mats.Additive(new Color(0.80f, 1.00f, 1.0f, 0.90f), Ramp());

            var go = new GameObject("Propulsor");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;

            var g = go.AddComponent<JetGlow>();
            g.radius = localRadius;
            g.length = localLength;
            // The seed keeps the two jets from flickering in step.
            g.seed = Random.value * 20f;
            g.outer = Piece(go.transform, "Chorro", outerMat);
            g.core  = Piece(go.transform, "Nucleo", coreMat);
            g.rends = go.GetComponentsInChildren<Renderer>();
            g.Size(0.35f, 1f);
            return g;
        }

        static Transform Piece(Transform parent, string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Cone();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        void Size(float fuerza, float parpadeo)
        {
            // Strength 0.3 gives 1.11 × length and strength 1 gives 2.65 × length.
            float largo = length * (0.45f + 2.2f * fuerza) * parpadeo;
            outer.localScale = new Vector3(radius, radius, largo);
            // Half as wide and 0.6 as long, so the core stays inside the jet.
            core.localScale  = new Vector3(radius * 0.5f, radius * 0.5f, largo * 0.6f);
        }

        void Update()
        {
            // Searched only once. Without a BeastController the jet idles and never hides.
            if (!buscado)
            {
                buscado = true;
                beast = GetComponentInParent<BeastController>();
            }

            float objetivo = 0.3f;          // ralentí: el motor siempre empuja un poco
            bool vivo = true;
            if (beast != null)
            {
                vivo = beast.IsAlive;
                // Speed 1.5 or below idles at 0.3 and 30 or above gives 1. Reversing counts too;
                // at 15.75 the target is 0.65.
                objetivo = Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(1.5f, 30f, Mathf.Abs(beast.Speed)));
            }
            foreach (Renderer r in rends)
                if (r != null && r.enabled != vivo) r.enabled = vivo;
            // When dead, strength and scale stay frozen until the beast lives again.
            if (!vivo) return;

            // Sigue al objetivo con una velocidad de cambio limitada.
            now = Mathf.MoveTowards(now, objetivo, Time.deltaTime * 1.8f);

            // The sum stays near 0.88 to 1.04, so the flame only trembles a little.
            float parpadeo = 0.92f + 0.08f * Mathf.PerlinNoise(Time.time * 14f, seed)
                           + 0.04f * Mathf.Sin(Time.time * 37f + seed);
            Size(now, parpadeo);
        }
    }
}
