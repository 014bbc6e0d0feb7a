using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Physical squash: cuando la bestia es sujetada por un dash de captura o aplastada
    /// bajo una grúa, su modelo se aplana sin alterar la escala del rig ni el root, así
    /// no desplaza al jinete. Se libera solo (rebote elástico corto) o al soltar.
    /// </summary>
    public class BeastSquash : MonoBehaviour
    {
        public const float MinK = 0.3f;       // 30% de la altura mínimo

        private BeastController beast;
        private Transform model;
        private Vector3 baseScale;
        private float k = 1f, k0 = 1f;        // actual / el que tenía al soltar
        private float t;
        private bool held;
        private int heldFrame = -9;
        private float ceil = 99f;             // aplastado bajo una grúa
        private int ceilFrame = -9;

        /// <summary>
        /// Height of a fully flattened beast, never under 0.5: a beast 4 high gives max(0.5, 1.2) =
        /// 1.2.
        /// </summary>
        public static float FlatHeight(BeastController b) =>
            b != null ? Mathf.Max(0.5f, b.Height * MinK) : 0.5f;

        /// <summary>Sostiene a la bestia en una altura (la del carril o el dash) y
        /// devuelve true cuando entra a ese estado. gap = metros realmente libres.</summary>
        public static bool Hold(BeastController b, float gap)
        {
            if (b == null || !b.IsAlive || b.rig == null || b.rig.model == null) return false;
            var s = b.GetComponent<BeastSquash>();
            if (s == null)
            {
                s = b.gameObject.AddComponent<BeastSquash>();
                s.beast = b; s.model = b.rig.model; s.baseScale = s.model.localScale;
            }
            bool newlyHeld = !s.held;
            s.held = true; s.heldFrame = Time.frameCount;
            // While held, k only goes down, so the tightest gap of the hold wins. Height 4 with a
            // gap of 1 gives 0.25, which is clamped to 0.3.
            s.k = Mathf.Min(newlyHeld ? 1f : s.k,           // al entrar, desde su tamaño real
                            Mathf.Clamp(gap / Mathf.Max(0.1f, b.Height), MinK, 1f));
            b.stunT = Mathf.Max(b.stunT, 0.12f);            // no puede pelear mientras
            return newlyHeld;
        }

        /// <summary>Techo (la cabeza de la bestia en un carril, o una grúa que baja):
        /// la bestia se agacha si el espacio libre es menor que su altura.</summary>
        public static void Ceiling(BeastController b, float gap)
        {
            var s = b != null ? b.GetComponent<BeastSquash>() : null;
            if (s == null) return;
            // Only acts on a beast that already has the component, since Hold is what adds it.
            s.ceil = gap / Mathf.Max(0.1f, b.Height);
            s.ceilFrame = Time.frameCount;
            if (s.ceil < 0.6f) b.stunT = Mathf.Max(b.stunT, 0.12f);
        }

        void LateUpdate()
        {
            if (model == null || beast == null) { Destroy(this); return; }
            // Hold must be called every frame. One frame of slack keeps script order from
            // releasing the beast early.
            if (held && Time.frameCount > heldFrame + 1)     // soltada este frame
            {
                held = false; k0 = k; t = 0f;
            }
            if (!held)
            {
                if (Time.frameCount <= ceilFrame + 1 && ceil < 1f)
                {
                    k = Mathf.Clamp(ceil * 0.9f, MinK, 1f);   // agachada bajo el techo
                    k0 = k; t = 0f;
                }
                else
                {
                    t += Time.deltaTime;
                    // u is 0 at t = 0, so the spring starts exactly at k0 and settles towards 1.
                    float u = 1f - Mathf.Exp(-t * 6f) * Mathf.Cos(t * 15f);   // rebote elástico
                    k = Mathf.LerpUnclamped(k0, 1f, u);     // rebasa 1 un instante
                    // By 1.3 s, exp(-7.8) is about 0.0004, so snapping back to the base scale
                    // shows no jump.
                    if (t > 1.3f) { model.localScale = baseScale; Destroy(this); return; }
                }
            }
            // When squashed the sides widen, so k = 0.3 gives 1.315. When overshooting above 1,
            // the sides narrow by 1/√k instead.
            float xz = k < 1f ? 1f + (1f - k) * 0.45f : 1f / Mathf.Sqrt(k);   // y se abombó de lado
            model.localScale = Vector3.Scale(baseScale, new Vector3(xz, k, xz));
        }

        void OnDestroy()
        {
            if (model != null) model.localScale = baseScale;
        }
    }
}
